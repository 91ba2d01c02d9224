/*
 * Transports call these from their own callbacks or polling. Message data comes as a NetworkReader
 * over the payload alone, and the sender as an id string.
 */
namespace WelbeVel.Networking
{
    /// What a transport tells of its room.
    public interface ITransportListener
    {
        void OnRoomSetupProgress(float percent);
        void OnRoomConnected(bool success);
        void OnLeftRoom();
        void OnParticipantLeft(NetworkEntity participant);
        void OnPeersConnected(string[] participantIds);
        void OnPeersDisconnected(string[] participantIds);
        void OnRealTimeMessageReceived(bool isReliable, string senderId, NetworkReader data);
    }
}
