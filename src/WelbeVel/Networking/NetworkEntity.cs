/*
 * Transports reuse one instance per participant id, so code may compare entities by reference.
 */
namespace WelbeVel.Networking
{
    /// One participant of a match.
    public class NetworkEntity
    {
        public string ParticipantId;
        public bool IsOurself;

        public NetworkEntity(string participantId, bool isOurself)
        {
            ParticipantId = participantId;
            IsOurself = isOurself;
        }
    }
}
