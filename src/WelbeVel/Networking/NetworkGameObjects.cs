/*
 * Keeps a scene-wide map from ID to NetworkGameObject behind the static Instance, filled as
 * objects register and emptied by Cleanup. SendRPC packs an object call into a message starting
 * with byte 102 and sends it reliably to all peers. On receipt, ObjectRPC and SyncTransform skip
 * the route byte and look the object up by ID, then destroy it, invoke its [RPCMethod] methods or
 * pass the rest of the reader to its SyncTransform. Awake must run before any static method is
 * used, since each one goes through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WelbeVel.Networking
{
    /// The scene's registry of network objects by ID: routes transform sync, object RPCs and network destroys.
    public class NetworkGameObjects : MonoBehaviour
    {
        public static NetworkGameObjects Instance;

        // The object RPC that tells the peers to destroy their copy.
        private const string DestroyMethod = "NetworkDestroy";

        private readonly Dictionary<string, NetworkGameObject> objects = new Dictionary<string, NetworkGameObject>();

        public void Awake()
        {
            Instance = this;
        }

        public static void RegisterObject(NetworkGameObject obj)
        {
            // A second object with the same ID replaces the first; OnNetworkAwake runs only after
            // the object can be found.
            Instance.objects[obj.ID] = obj;
            obj.OnNetworkAwake();
        }

        public static void UnregisterObjectOnDestroy(NetworkGameObject obj)
        {
            // Removes whatever entry holds this ID, even one registered by another object; an
            // empty or null ID is skipped.
            if (!String.IsNullOrEmpty(obj.ID)) Instance.objects.Remove(obj.ID);
        }

        /// Route 0: the object's ID, then what its owner's SyncTransform wrote.
        public static void SyncTransform(NetworkReader reader)
        {
            reader.ReadByte();
            var obj = Find(reader.ReadString());
            // An unknown ID leaves the rest of the message unread, so the update is dropped.
            if (obj != null) obj.GetComponent<SyncTransform>().ReceiveData(reader);
        }

        /// Route 102: the object's ID, the method, then each parameter as its type and value.
        public void SendRPC(string id, string method, object[] parameters)
        {
            var writer = new NetworkWriter(32);
            writer.Write((byte)102);
            writer.Write(id);
            writer.Write(method);
            writer.Write(parameters.Length);
            foreach (var parameter in parameters)
            {
                // A null or other-typed parameter matches no case and throws before anything is
                // sent. For example, id "a", method "Hit" and parameters {5} give 16 bytes: 102,
                // then 1 and 'a', then 3 and "Hit", then int 1, tag 0 and int 5.
                switch (parameter)
                {
                    case int value: writer.Write((byte)0); writer.Write(value); break;
                    case float value: writer.Write((byte)1); writer.Write(value); break;
                    case bool value: writer.Write((byte)2); writer.Write(value); break;
                    case string value: writer.Write((byte)3); writer.Write(value); break;
                    case Vector3 value: writer.Write((byte)4); writer.Write(value); break;
                    default: throw new ArgumentException("RPC parameters are int, float, bool, string or Vector3: " + parameter);
                }
            }
            NetworkGameHandler.SendMessageToAll(true, writer.ToArray());
        }

        public static void ObjectRPC(NetworkReader reader)
        {
            reader.ReadByte();
            var obj = Find(reader.ReadString());
            var method = reader.ReadString();
            var parameters = new object[reader.ReadInt()];
            for (int i = 0; i < parameters.Length; i++)
            {
                switch (reader.ReadByte())
                {
                    case 0: parameters[i] = reader.ReadInt(); break;
                    case 1: parameters[i] = reader.ReadFloat(); break;
                    case 2: parameters[i] = reader.ReadBoolean(); break;
                    case 3: parameters[i] = reader.ReadString(); break;
                    // Any tag other than 0 to 3 is read as a Vector3 of three floats.
                    default: parameters[i] = reader.ReadVector3(); break;
                }
            }
            // Parameters are read before this check, so a message for an unknown object is
            // consumed in full and then dropped.
            if (obj == null) return;
            // Handled before the method search, so a script method named NetworkDestroy is never
            // invoked through an RPC; the destroying flag is set as in Cleanup.
            if (method == DestroyMethod)
            {
                obj.destroying = true;
                Destroy(obj.gameObject);
                return;
            }
            var called = false;
            // Every script with a matching [RPCMethod] method runs, so two scripts may both handle
            // one call; overloads of the name make GetMethod throw AmbiguousMatchException.
            foreach (var script in obj.gameObject.GetComponents<MonoBehaviour>())
            {
                var info = script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (info != null && info.IsDefined(typeof(RPCMethod), true))
                {
                    info.Invoke(script, parameters);
                    called = true;
                }
            }
            if (!called) Debug.LogWarning("No [RPCMethod] " + method + " on network object " + obj.ID);
        }

        /// The owner's object is being destroyed: every peer destroys its copy.
        public static void NetworkDestroy(GameObject gameObject)
        {
            // Only sends: the local copy is not destroyed here, and the object must carry a
            // NetworkGameObject.
            Instance.SendRPC(gameObject.GetComponent<NetworkGameObject>().ID, DestroyMethod, new object[0]);
        }

        /// Destroys the objects flagged for it, as the network's destroy, and forgets them all.
        public static void Cleanup()
        {
            // Loops over a copy so that changes to the map while objects are destroyed cannot
            // break the enumeration.
            foreach (var obj in Instance.objects.Values.ToList())
            {
                if (obj.ShouldDestroyOnCleanup)
                {
                    obj.destroying = true;
                    Destroy(obj.gameObject);
                }
            }
            Instance.objects.Clear();
        }

        private static NetworkGameObject Find(string id)
        {
            NetworkGameObject obj;
            if (!Instance.objects.TryGetValue(id, out obj)) Debug.LogWarning("Unknown network object " + id);
            return obj;
        }
    }
}
