/*
 * Adapts the Google Play Games real-time multiplayer client to ITransport. Each room request
 * stores the given listener and hands this object to the client as its listener. The client's room
 * callbacks are then forwarded to that stored listener, with Participants turned into
 * NetworkEntity objects and message bytes wrapped in a NetworkReader. Entities are cached per
 * participant id, so the same id always maps to the same object and lists can be compared by
 * reference. Sign-in is passed straight to the platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GooglePlayGames;
using GooglePlayGames.BasicApi.Multiplayer;

namespace WelbeVel.Networking
{
    /// Transport over Google Play Games sign-in and real-time multiplayer.
    public class GooglePlayNetworkTransport : ITransport, RealTimeMultiplayerListener
    {
        /// <summary>
        /// Replaced by each room request before the client is called, so callbacks go to the
        /// listener of the latest request.
        /// </summary>
        private ITransportListener listener;
        /// <summary>
        /// Never cleared: an entity outlives the room it was first seen in, and so does the
        /// IsOurself value fixed when it was made.
        /// </summary>
        private readonly Dictionary<string, NetworkEntity> entities = new Dictionary<string, NetworkEntity>();

        private static RealTimeMultiplayerClient RealTime { get { return PlayGamesPlatform.Instance.RealTime; } }

        public static GooglePlayNetworkTransport Realtime()
        {
            return new GooglePlayNetworkTransport();
        }

        public void Init(ITransportListener listener)
        {
            // Invitations go to NetworkEvents, not to any transport listener.
            PlayGamesPlatform.Instance.RegisterInvitationDelegate(NetworkEvents.InvitationReceived);
        }

        public void Authorize(bool silent, Action<bool> callback)
        {
            PlayGamesPlatform.Instance.Authenticate(callback, silent);
        }

        public void CreateQuickGame(int minOpponents, int maxOpponents, int variant, ITransportListener listener)
        {
            this.listener = listener;
            // The casts are unchecked, so a negative count such as -1 reaches the client as
            // 4294967295.
            RealTime.CreateQuickGame((uint)minOpponents, (uint)maxOpponents, (uint)variant, this);
        }

        public void CreateWithInvitationScreen(int minOpponents, int maxOpponents, int variant, ITransportListener listener)
        {
            this.listener = listener;
            RealTime.CreateWithInvitationScreen((uint)minOpponents, (uint)maxOpponents, (uint)variant, this);
        }

        public void AcceptFromInbox(ITransportListener listener)
        {
            this.listener = listener;
            RealTime.AcceptFromInbox(this);
        }

        public void AcceptInvitation(string invitationId, ITransportListener listener)
        {
            this.listener = listener;
            RealTime.AcceptInvitation(invitationId, this);
        }

        public void LeaveRoom() { RealTime.LeaveRoom(); }

        public void SendMessageToAll(bool isReliable, byte[] data) { RealTime.SendMessageToAll(isReliable, data); }

        public List<NetworkEntity> GetConnectedParticipants() { return RealTime.GetConnectedParticipants().Select(Entity).ToList(); }

        public NetworkEntity GetSelf() { return Entity(RealTime.GetSelf()); }

        public NetworkEntity GetParticipant(string participantId) { return Entity(RealTime.GetParticipant(participantId)); }

        /// One entity for each participant, so that lists of them can be searched.
        private NetworkEntity Entity(Participant participant)
        {
            if (participant == null) return null;
            NetworkEntity entity;
            if (!entities.TryGetValue(participant.ParticipantId, out entity))
            {
                // Whether the entity is ourself is decided once, by comparing with the client's
                // current self id.
                entity = new NetworkEntity(participant.ParticipantId, participant.ParticipantId == RealTime.GetSelf().ParticipantId);
                entities[participant.ParticipantId] = entity;
            }
            return entity;
        }

        public void OnRoomSetupProgress(float percent) { listener.OnRoomSetupProgress(percent); }
        public void OnRoomConnected(bool success) { listener.OnRoomConnected(success); }
        public void OnLeftRoom() { listener.OnLeftRoom(); }
        public void OnParticipantLeft(Participant participant) { listener.OnParticipantLeft(Entity(participant)); }
        public void OnPeersConnected(string[] participantIds) { listener.OnPeersConnected(participantIds); }
        public void OnPeersDisconnected(string[] participantIds) { listener.OnPeersDisconnected(participantIds); }

        public void OnRealTimeMessageReceived(bool isReliable, string senderId, byte[] data)
        {
            // Each message gets its own reader, positioned at the first byte of the data.
            listener.OnRealTimeMessageReceived(isReliable, senderId, new NetworkReader(data));
        }
    }
}
