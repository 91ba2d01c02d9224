using UnityEngine;
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Linq;

namespace WelbeVel.Networking
{
    public class NetworkGameHandler : MonoBehaviour, ITransportListener
    {
        public static NetworkGameHandler Instance;
	    public static Action<string,NetworkReader> OnMessageReceived;
	    public TransportType transportType;
        [HideInInspector]
	    public bool isConnected;
        private GameState gs;
        public static Action<GameState> OnStateChanged;

        public GameState gameState {
            get {
                return gs;
            }
            protected set {
                gs = value;
                if (OnStateChanged != null)
                    OnStateChanged(gs);
            }
        }

        private const int QuickGameOpponents = 1;
        private const int GameVariant = 0;
        private const int MinOpponents = 1;
        private const int MaxOpponents = 2;
        private NetworkEntity localPlayer;

        public static int debug = 6;

        private static GooglePlayGames.BasicApi.Multiplayer.Invitation lastReceivedInvitation;


        /// <summary>
        /// Instance must already be assigned in Awake; this throws if no handler exists in the
        /// scene.
        /// </summary>
        public static bool IsNetworkGame()
        {
            return !(Instance.gameState == GameState.None);
        }

        public void Awake()
        {
            Instance = this;
            // Every peer registers the same [RPCMethod] methods in the same order, so that their ids match.
            var self = typeof(RPCMethod).Assembly;
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == self || a.GetReferencedAssemblies().Any(n => n.Name == self.GetName().Name))
                .SelectMany(a => a.GetTypes()).OrderBy(t => t.FullName, StringComparer.Ordinal))
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(m => m.MetadataToken))
                    if (method.IsDefined(typeof(RPCMethod), false))
                        RegisterRPCMethod(type, method);
        }

		/// Event sent by Unity Engine once this class has awaken.
        protected void Start ()
        {
            // Reading the property makes the transport on first access; an unknown transportType
            // throws.
            multiplayerClient.Init(this);
        }

        private ITransport mpc;

        /// Creates an specific instance of the transport layer depending on the network transport
        /// set as a serialized field.
		private ITransport multiplayerClient
		{
			get
			{
                if(mpc == null)
                {
                    switch(transportType)
                    {
                        case TransportType.GooglePlayServices:
                            mpc = GooglePlayNetworkTransport.Realtime();
                            break;
                        case TransportType.UNet:
                            mpc = UnityNetworkTransport.Realtime(this);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
			    return mpc;
			}
		}
        
        /// Event sent by Unity Engine once this class is enabled.
        private void OnEnable()
        {
            NetworkEvents.OnInvitationReceived += NetworkEvents_OnInvitationReceived;
        }

        private void OnDisable()
        {
            NetworkEvents.OnInvitationReceived -= NetworkEvents_OnInvitationReceived;
        }

        private void NetworkEvents_OnInvitationReceived (GooglePlayGames.BasicApi.Multiplayer.Invitation inv)
        {
	        lastReceivedInvitation = inv;
        }

        /// <summary>
        /// Asks for minEnemies opponents at least, or QuickGameOpponents when it is left at -1.
        /// </summary>
        public void CreateQuickGame(int minEnemies = -1)
        {
	        // CleanUp runs first so any earlier room and its message handlers are torn down before
	        // a new match starts.
	        CleanUp();
	        gameState = GameState.SettingUp;
            multiplayerClient.CreateQuickGame(minEnemies == -1 ? QuickGameOpponents : minEnemies, MaxOpponents, GameVariant, Instance);
        }

        /// <summary>
        /// Unlike CreateQuickGame, this leaves gameState as CleanUp left it until OnRoomConnected
        /// sets it.
        /// </summary>
        public void CreateWithInvitationScreen()
        {
            CleanUp();
            multiplayerClient.CreateWithInvitationScreen(MinOpponents, MaxOpponents, GameVariant, Instance);
        }

        public void AcceptFromInbox()
        {
	        CleanUp();
            multiplayerClient.AcceptFromInbox(Instance);
        }

        public void AcceptInvitation()
        {
	        // Only the most recently received invitation can be accepted; earlier ones are
	        // overwritten.
	        if (lastReceivedInvitation == null) 
            {
		        Debug.LogError("No invitation has been set, aborting");
		        return;
	        }
	        CleanUp();
            multiplayerClient.AcceptInvitation(lastReceivedInvitation.InvitationId, Instance);
        }

        public virtual void OnLeftRoom() {
            isConnected = false;
        }

        /// Similar to OnPeersDisconnected, but where this participant is the one who left the game.
        /// Ideally we should merge this with OnPeersDisconnected in the future.
        public virtual void OnParticipantLeft(NetworkEntity participant) 
        {
	        Debug.Log("Participant left: "+participant.ParticipantId + " participant left: " + multiplayerClient.GetConnectedParticipants().Count);
	        IfLessThanTwoPlayersThenAllHaveLeft();
        }

        /// There has been an event in which one of the peers have left the game.
        /// This triggers all sorts of events like aborting the network game for the
        /// rest of the participants.
        public virtual void OnPeersDisconnected(string[] participantIds) {
	        IfLessThanTwoPlayersThenAllHaveLeft();
        }

        /// Event signaling that all peers where successfuly connected.
        public virtual void OnPeersConnected(string[] participantIds) 
        {
	        Debug.Log("Peers connected");
	        var index = 0;
            foreach(var p in participantIds)
            {
                Debug.Log("Player: "+index+" is: "+participantIds[index]);
                index++;         
            }
	        Debug.Log("My ID is: "+GetSelf().ParticipantId);
        }

        /// Sends a message to all participants.
        public static void SendMessageToAll(bool isReliable, byte[] data) 
        {
	        // Sending is skipped outside a network game, so SyncTransform calls before a match are
	        // dropped.
	        if (Instance.gameState == GameState.None) 
            {
		        return;
	        }
	        Instance.multiplayerClient.SendMessageToAll(isReliable,data);
        }

        /// Invoked when a message is received from the network.
        public virtual void OnRealTimeMessageReceived(bool isReliable, string senderId, NetworkReader data) {
	        if (debug > 9) {
		        Debug.Log("Message from:"+senderId + " message: "+System.BitConverter.ToString(data.Data));
	        }
            // The first byte picks the route: 52 (0x34) for handler RPCs, 102 for object RPCs and
            // 0 for transform sync. Any other value goes to OnMessageReceived.
            if(data.Data[0]==52)
            {
                InvokeRPC(senderId,data);
            }
            else if(data.Data[0]==102)
            {
                NetworkGameObjects.ObjectRPC(data);
            }
            else if(data.Data[0]==0)
            {
                //Sync objects
                NetworkGameObjects.SyncTransform(data);
            }
	        else
    		{
	    	    if (OnMessageReceived != null)
    	            OnMessageReceived(senderId,data);
	        }
        }

        public virtual void OnRoomConnected(bool success) {
            Debug.Log("Room connected!");
            if (success) {
                gameState = GameState.Playing;
                NetworkEvents.MatchStarted(multiplayerClient.GetSelf());
                isConnected = true;
            } else {
		        gameState = GameState.SetupFailed;
	        }
        }

        /// Room setup progress event.
        public virtual void OnRoomSetupProgress(float percent) {
	        Debug.Log("Room Setup progress: "+percent);
        }

        /// Clears all network related stuff.
        public void CleanUp()
        {
	        //This fixes the issue where the app WOULD NOT get the OnInvitationReceived event if
    	    //Cleanup was called once when the game was loaded
	        if (gameState != GameState.None)
            {
                Debug.Log("CLEAN UP");
		        NetworkGameObjects.Cleanup();
                multiplayerClient.LeaveRoom();
                // Removes every OnMessageReceived subscriber, so listeners must subscribe again
                // for each match.
                OnMessageReceived = null;
                gameState = GameState.Aborted;
            }
        }

        public void SignOut ()
        {
	        Debug.Log("Signing out...");
	        GooglePlayGames.PlayGamesPlatform.Instance.SignOut();
        }

        protected NetworkEntity GetSelf()
        {
            return multiplayerClient.GetSelf();
        }

        protected List<NetworkEntity> GetPlayers()
        {
    	    return multiplayerClient.GetConnectedParticipants();
        }

        /// This gets your unique identifier within the game session.
        /// It is also how other plaeryas will see you.
        public int GetSelfIndex()
        {
            // The index depends on participant list order; when the local player is missing it
            // falls back to 0, which clashes with the first player.
            int index = multiplayerClient.GetConnectedParticipants().IndexOf(GetSelf());
            if (index == -1) {
		        Debug.LogError("Can't find ourself in participants");
		        return 0;
	        }
	        return index;
        }

        /// Get entity object given a participant id.
        protected NetworkEntity GetParticipant(string participantId) 
        {
	        return multiplayerClient.GetParticipant(participantId);
	    }

        /// Gets the entity of the local participant.
        public NetworkEntity GetSelfEntity()
        {
            return multiplayerClient.GetSelf();
        }

        /// Gets the entity of a player given its participant id.
        public NetworkEntity GetPlayer(string participantId)
        {
            return multiplayerClient.GetParticipant(participantId);
        }

        public static bool IsConnected
        {
            get
	        {
                if (Instance == null)
                    return false;
                else
                    return Instance.isConnected;
            }
        }

        [Serializable]
        public class RPCInfo
        {
            public int ID;
            public string MethodName;
        }
        [HideInInspector]
        public List<RPCInfo> rpcList = new List<RPCInfo>();

        public void RegisterRPCMethod(Type t, MethodInfo method)
        {
            RPCInfo info = new RPCInfo();
            // IDs are assigned in registration order, so all peers must register the same methods
            // in the same order for the IDs to match.
            info.ID = rpcList.Count;
            info.MethodName = method.Name;
            rpcList.Add(info);
        }

        public delegate void RPCDelegate();

        public void SendRPC(string name)
        {
            NetworkWriter writer = new NetworkWriter(32);
            // An unregistered name gives null, and reading info.ID then throws.
            var info = rpcList.Find(x=>x.MethodName == name);
            writer.Write((byte)0x34);
            writer.Write(info.ID);

            multiplayerClient.SendMessageToAll(true,writer.ToArray());
        }

        private void InvokeRPC(string senderID,NetworkReader reader)
        {
            reader.ReadByte();
            int rpcID = reader.ReadInt();
            var info = rpcList.Find(x=>x.ID==rpcID);
            if (info == null)
            {
                Debug.LogWarning("Unknown RPC id " + rpcID + " from " + senderID);
                return;
            }
            switch(info.MethodName)
            {
                case "RPCTest":
                break;
            }
        }

        public enum GameState
        {
            None,
            SettingUp,
            Playing,
            Finished,
            SetupFailed,
            Aborted
        }

        public void Authorize(bool silent, Action<bool> callback) 
        {
	        multiplayerClient.Authorize(silent,callback);
        }

        /// <summary>
        /// Connected participants include the local player, so a count below two means no peers are
        /// left.
        /// </summary>
        private void IfLessThanTwoPlayersThenAllHaveLeft() 
        {
	        if (multiplayerClient.GetConnectedParticipants().Count < 2) 
            {
		        NetworkEvents.AllLeft();
	        }
        }

        public enum TransportType
        {
            GooglePlayServices,
            UNet
        }
    }

}
