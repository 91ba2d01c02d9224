/*
 * Implemented over Google Play Games and over UNet. Each room call takes the listener that will
 * hear that room's events, and Authorize reports success through its callback instead of a return
 * value.
 */
using System;
using System.Collections.Generic;

namespace WelbeVel.Networking
{
    /// The network layer under NetworkGameHandler: sign-in, rooms, messages and participants.
    public interface ITransport
    {
        void Init(ITransportListener listener);
        void Authorize(bool silent, Action<bool> callback);
        void CreateQuickGame(int minOpponents, int maxOpponents, int variant, ITransportListener listener);
        void CreateWithInvitationScreen(int minOpponents, int maxOpponents, int variant, ITransportListener listener);
        void AcceptFromInbox(ITransportListener listener);
        void AcceptInvitation(string invitationId, ITransportListener listener);
        void LeaveRoom();
        void SendMessageToAll(bool isReliable, byte[] data);
        List<NetworkEntity> GetConnectedParticipants();
        NetworkEntity GetSelf();
        NetworkEntity GetParticipant(string participantId);
    }
}
