using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

namespace WelbeVel.Networking
{
	/// Holds a network identifier that allows syncronilezing operations and associating RPC methodsd.
	[ExecuteInEditMode]
	public class NetworkGameObject : MonoBehaviour
	{
		public string ID;
		public string predefinedId;
		
		private static int nextId = 1;
		
		private NetworkEntity owner;
		[HideInInspector]
		public bool destroying;
		[HideInInspector]
		public bool selfDestroying;

        private bool shouldDestroyOnNetworkCleanup = true;


        /// Property to get and set the current owner of a given network object.
		public NetworkEntity Owner
		{
			set
			{
				owner = value;
			}
			get
			{
				return owner;
			}
		}
		
		public bool IsOwner()
		{
			if (owner != null)
			{
				// Ownership follows the owner entity's IsOurself flag; objects without an owner
				// never send sync data.
				return owner.IsOurself;
			}
			else
			{
				if (NetworkGameHandler.Instance.gameState != NetworkGameHandler.GameState.None)
				{
					Debug.LogError("Owner is null for " + gameObject.name);
				}
				return false;
			}
		}

        /// Event fired up by Unity Engine once the object associated with this instance has
        // been instantiated on the game.
		public virtual void Start()
		{
			StartCoroutine(CheckRegister());
		}

        /// Registers objects to permit "predefined id" mode.
        /// This is basically adding a reference to the object on the network object
        /// that tracks network mappings. The corerect name is thus "register".
        /// If no predifined id has been selected or was not registered, it will simply
        /// aavert the case.
		private IEnumerator CheckRegister()
		{
			// Waits one frame so a spawner can assign ID first; only then is predefinedId used.
			yield return null;
			if (String.IsNullOrEmpty(ID) && String.IsNullOrEmpty(predefinedId))
			{
				Debug.Log("Both ids are null, something went wrong on Object:"+gameObject, gameObject);
			}
			if (String.IsNullOrEmpty(ID) && !String.IsNullOrEmpty(predefinedId))
			{
				Debug.Log("Setting predefined id:"+predefinedId);
				ID = predefinedId;
				NetworkGameObjects.RegisterObject(this);
			}
		}

		protected virtual void OnDestroy()
		{
			// Only the owner sends a network destroy, and only when the destroy was not triggered
			// by the network (destroying) and a connection exists.
			if (!destroying && NetworkGameHandler.Instance!=null && NetworkGameHandler.Instance.isConnected)
			{
				selfDestroying = true;
				if (!String.IsNullOrEmpty(ID) && IsOwner())
				{
					NetworkGameObjects.NetworkDestroy(gameObject);
				}
			}
            if ( NetworkGameObjects.Instance != null)
                NetworkGameObjects.UnregisterObjectOnDestroy(this);
		}


		/// RPC (Remote Procedure Call): The name is self explanatory as this is
		/// sending a pointer to the remote (RPC Method id) and the parameters of such is to
        /// call the associated RemoteBehavior method.
		public void RpcCall(string method, params object[] parameters)
		{
			// Passes through to NetworkGameObjects.SendRPC with this object's ID, so ID must be
			// set first.
			NetworkGameObjects.Instance.SendRPC(ID,method,parameters);
		}

        /// < Local UNITY3D Event:
		public virtual void OnNetworkAwake()
		{
			SendMessage("NetworkAwake",SendMessageOptions.DontRequireReceiver);
		}

        public bool ShouldDestroyOnCleanup
        {
            get { return shouldDestroyOnNetworkCleanup;}
            set { shouldDestroyOnNetworkCleanup = value;}
        }
	}
}
