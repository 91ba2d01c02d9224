// Stand-in for Google Play Games: sign-in and a real-time multiplayer client that holds no other player.
using System;
using GooglePlayGames.BasicApi.Multiplayer;

namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        public static readonly PlayGamesPlatform Instance = new PlayGamesPlatform();
        public readonly RealTimeMultiplayerClient RealTime = new RealTimeMultiplayerClient();
        internal bool signedIn;
        private InvitationReceivedDelegate invitationDelegate;

        /// An interactive sign-in succeeds; a silent one only while the player is still signed in.
        public void Authenticate(Action<bool> callback, bool silent)
        {
            signedIn |= !silent;
            callback(signedIn);
        }

        public void SignOut()
        {
            signedIn = false;
        }

        public void RegisterInvitationDelegate(InvitationReceivedDelegate deleg)
        {
            invitationDelegate = deleg;
        }

        /// Hands in an invitation, as another player would send one.
        public void ReceiveInvitation(Invitation invitation)
        {
            RealTime.pending.Add(invitation);
            if (invitationDelegate != null) invitationDelegate(invitation, false);
        }
    }
}
