// Stand-in for Google Play Games real-time multiplayer: a room holds only the local player.
using System.Collections.Generic;

namespace GooglePlayGames.BasicApi.Multiplayer
{
    public delegate void InvitationReceivedDelegate(Invitation invitation, bool shouldAutoAccept);

    public class Invitation
    {
        public Invitation(string invitationId) { InvitationId = invitationId; }
        public string InvitationId { get; private set; }
    }

    public class Participant
    {
        public Participant(string participantId) { ParticipantId = participantId; }
        public string ParticipantId { get; private set; }
    }

    public interface RealTimeMultiplayerListener
    {
        void OnRoomSetupProgress(float percent);
        void OnRoomConnected(bool success);
        void OnLeftRoom();
        void OnParticipantLeft(Participant participant);
        void OnPeersConnected(string[] participantIds);
        void OnPeersDisconnected(string[] participantIds);
        void OnRealTimeMessageReceived(bool isReliable, string senderId, byte[] data);
    }

    public class RealTimeMultiplayerClient
    {
        internal readonly List<Invitation> pending = new List<Invitation>();
        private readonly Participant self = new Participant("local");
        private List<Participant> room = new List<Participant>();
        private RealTimeMultiplayerListener listener;

        /// <summary>
        /// Opponent counts and variant are ignored here, and the room connects at once holding only
        /// the local player, whereas Google Play Games matches other players first.
        /// </summary>
        public void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener)
        {
            Connect(true, listener);
        }

        public void CreateWithInvitationScreen(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener)
        {
            Connect(true, listener);
        }

        public void AcceptFromInbox(RealTimeMultiplayerListener listener)
        {
            // Takes the oldest pending invitation instead of showing an inbox, as Google Play
            // Games does.
            Connect(pending.Count > 0 && pending.Remove(pending[0]), listener);
        }

        public void AcceptInvitation(string invitationId, RealTimeMultiplayerListener listener)
        {
            Connect(pending.RemoveAll(i => i.InvitationId == invitationId) > 0, listener);
        }

        private void Connect(bool allowed, RealTimeMultiplayerListener listener)
        {
            this.listener = listener;
            var success = allowed && PlayGamesPlatform.Instance.signedIn;
            room = success ? new List<Participant> { self } : new List<Participant>();
            listener.OnRoomConnected(success);
        }

        public void LeaveRoom()
        {
            room = new List<Participant>();
            if (listener != null) listener.OnLeftRoom();
        }

        /// The room holds no other player to reach.
        public void SendMessageToAll(bool reliable, byte[] data) { }

        public List<Participant> GetConnectedParticipants() { return room; }

        public Participant GetSelf() { return self; }

        public Participant GetParticipant(string participantId) { return room.Find(p => p.ParticipantId == participantId); }
    }
}
