/*
 * A static event hub: networking code calls a raise method, and any listener that subscribed to
 * the matching static event gets the call. The events are static, so subscriptions last until the
 * subscriber removes them. They do not depend on any instance or scene.
 */
using GooglePlayGames.BasicApi.Multiplayer;
namespace WelbeVel.Networking {
    public class NetworkEvents
    {
        public delegate void Event();
        public delegate void GenericDelegate<T>(T item);
        public delegate void GenericDoubleDelegate<T,Y>(T item1, Y item2);
        public delegate T GenericReturn<T>();

        public static event Event OnLoginSuccess;
        public static event Event OnLoginFailed;
        public static event Event OnAllLeft;
        public static event GenericDelegate<Invitation> OnInvitationReceived;
        // Completed loading game data
        public static event GenericDelegate<NetworkEntity> OnMatchStarted;

        public static void LoginFailed()
        {
            // The null check matters because a C# event with no subscribers is null, and invoking
            // it would throw a NullReferenceException.
            if (OnLoginFailed != null) OnLoginFailed();
        }

        public static void LoginSuccess()
        {
            if (OnLoginSuccess != null) OnLoginSuccess();
        }

        public static void AllLeft()
        {
            if ( OnAllLeft != null) OnAllLeft();
        }

        public static void InvitationReceived(Invitation inv, bool shouldAccept = false)
        {
            if (OnInvitationReceived != null) OnInvitationReceived(inv);
        }

        public static void MatchStarted(NetworkEntity player)
        {
            // Logs only while NetworkGameHandler.debug is above 0. It starts at 6, so this logs
            // unless something lowers it.
            if ( NetworkGameHandler.debug > 0) UnityEngine.Debug.Log("Match started event");
            if (OnMatchStarted != null) OnMatchStarted(player);
        }
    }
}
