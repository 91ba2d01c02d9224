/*
 * Shared test scaffolding. Start builds a fresh scene on a new port, with a handler and a
 * NetworkGameObjects component. Match pairs that scene with a Peer over UNet. Run steps the player
 * loop until a condition holds. Spawn adds a network object with a Target script, and Console
 * captures log output. Tests run one at a time because the scene, the player loop, the network
 * events and the console are all static and shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using WelbeVel.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// A script with an RPC method, counting what reaches it.
public class Target : MonoBehaviour
{
    /// <summary>
    /// Each entry holds Hit's arguments in order; a null entry means NotMarked ran.
    /// </summary>
    public List<object[]> hits = new List<object[]>();
    public int awakened, destroyed;

    [RPCMethod]
    void Hit(int i, float f, bool b, string s, Vector3 v) { hits.Add(new object[] { i, f, b, s, v }); }

    void NotMarked() { hits.Add(null); }

    /// <summary>
    /// Counted once per call; Spawn waits until this reaches 1.
    /// </summary>
    void NetworkAwake() { awakened++; }

    void OnDestroy() { destroyed++; }
}

/// Another program's player: a UNet transport alone, keeping what it is told.
public class Peer : ITransportListener
{
    /// <summary>
    /// Its GameObject joins the current scene, so the next PlayerLoop.Clear in Start removes it
    /// too.
    /// </summary>
    public readonly UnityNetworkTransport transport = UnityNetworkTransport.Realtime(new GameObject("Peer").AddComponent<MonoBehaviour>());
    public readonly List<(string sender, NetworkReader data)> received = new List<(string, NetworkReader)>();
    public bool connected;

    /// <summary>
    /// Joins a quick game as soon as it is made, with itself as listener; the tests expect
    /// whichever side starts first to host.
    /// </summary>
    public Peer() { transport.CreateQuickGame(1, 2, 0, this); }

    /// <summary>
    /// Picks the received messages whose first byte is the given route.
    /// </summary>
    public List<NetworkReader> Route(byte route) { return received.Select(r => r.data).Where(r => r.Data[0] == route).ToList(); }

    /// Sends back the last message that reached it, as the other copy's program would send it.
    public void Echo() { transport.SendMessageToAll(true, received.Last().data.Data); }

    public void OnRoomConnected(bool success) { connected = success; }
    public void OnRealTimeMessageReceived(bool isReliable, string senderId, NetworkReader data) { received.Add((senderId, data)); }
    public void OnPeersDisconnected(string[] participantIds) { }
    public void OnRoomSetupProgress(float percent) { }
    public void OnLeftRoom() { }
    public void OnParticipantLeft(NetworkEntity participant) { }
    public void OnPeersConnected(string[] participantIds) { }
}

public static class Scenes
{
    /// <summary>
    /// Each scene takes the next port, so no scene binds a port that an earlier one bound.
    /// </summary>
    private static int port = 7900;

    public static NetworkGameHandler Start(NetworkGameHandler.TransportType type)
    {
        // Drops the previous test's objects and coroutines without running OnDestroy.
        PlayerLoop.Clear();
        UnityNetworkTransport.Port = port++;
        var scene = new GameObject("Network");
        var handler = scene.AddComponent<NetworkGameHandler>();
        handler.transportType = type;
        scene.AddComponent<NetworkGameObjects>();
        // One step runs Start on both components before the test uses the handler.
        PlayerLoop.Step();
        return handler;
    }

    public static NetworkGameHandler SignedOut()
    {
        // Signing out first makes every such test begin without a signed-in player.
        GooglePlayGames.PlayGamesPlatform.Instance.SignOut();
        return Start(NetworkGameHandler.TransportType.GooglePlayServices);
    }

    /// A UNet match between this scene's handler, hosting, and a peer.
    public static (NetworkGameHandler, Peer) Match()
    {
        var handler = Start(NetworkGameHandler.TransportType.UNet);
        handler.CreateQuickGame();
        var peer = new Peer();
        // Both sides must be ready: the handler playing and the peer told its room connected.
        Run(() => handler.gameState == NetworkGameHandler.GameState.Playing && peer.connected);
        return (handler, peer);
    }

    public static void Run(Func<bool> until)
    {
        // At most 500 steps, or 10 s of game time at 0.02 s a step; the 1 ms sleep gives UDP
        // datagrams time to arrive, and the assert after the loop fails the test if the condition
        // never held.
        for (var i = 0; i < 500 && !until(); i++)
        {
            PlayerLoop.Step();
            Thread.Sleep(1);
        }
        Assert.True(until());
    }

    public static void Run(int frames)
    {
        // With time at 1.0 and five frames, end is 1.099, reached after the fifth step at 1.1; the
        // 0.001 margin keeps float rounding from needing a sixth.
        var end = Time.time + frames * Time.fixedDeltaTime - 0.001f;
        Run(() => Time.time >= end);
    }

    /// A network object with a Target script, registered under id.
    public static (T, Target) Spawn<T>(string id, NetworkEntity owner, SyncType syncType = SyncType.None) where T : NetworkGameObject, new()
    {
        var gameObject = new GameObject(id);
        // The Rigidbody goes on first, so it is already on the object when the SyncTransform is
        // added and woken.
        if (syncType == SyncType.Rigidbody3D) gameObject.AddComponent<Rigidbody>();
        var target = gameObject.AddComponent<Target>();
        var obj = gameObject.AddComponent<T>();
        // The field is private, so it is set by reflection, after the component's Awake and
        // OnEnable have run.
        if (obj is SyncTransform sync) typeof(SyncTransform).GetField("syncType", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sync, syncType);
        // The id and the owner are set after AddComponent, and the object only registers later,
        // which is why Run waits for NetworkAwake.
        obj.predefinedId = id;
        obj.Owner = owner;
        Run(() => target.awakened == 1);
        return (obj, target);
    }

    public static StringWriter Console()
    {
        // From here on, everything Debug.Log writes goes into the returned writer, which tests
        // search for expected lines.
        var output = new StringWriter();
        System.Console.SetOut(output);
        return output;
    }
}
