/*
 * Tests network objects in a scene with a Target script. A predefined id registers an object and
 * calls NetworkAwake once. An owner's transform reaches a copy for each sync type. RpcCall runs
 * only methods marked [RPCMethod], and destroying an owned object destroys its copy once. CleanUp
 * destroys only the flagged objects and sends nothing. The peer stands in for the other program: a
 * message it caught under route 0 or 102 is echoed back, so this scene receives it as a remote
 * player's.
 */
using System.Linq;
using UnityEngine;
using WelbeVel.Networking;
using Xunit;

public class NetworkGameObjectsTests
{
    [Fact]
    public void PredefinedIdRegistersAndWakesTheObject()
    {
        Scenes.Start(NetworkGameHandler.TransportType.GooglePlayServices);
        // No owner and a GooglePlayServices transport; Spawn has already waited for NetworkAwake,
        // so this checks that the id is kept and that the call came exactly once.
        var (obj, target) = Scenes.Spawn<NetworkGameObject>("box", null);
        Assert.Equal("box", obj.ID);
        Assert.Equal(1, target.awakened);
    }

    [Theory]
    [InlineData(SyncType.LocalPosition)]
    [InlineData(SyncType.LocalEuler)]
    [InlineData(SyncType.PositionAndEuler)]
    [InlineData(SyncType.Rigidbody3D)]
    public void OwnersMovesReachTheCopy(SyncType syncType)
    {
        var (handler, peer) = Scenes.Match();
        // Rigidbody3D also puts a Rigidbody on the object; the sync type is set by reflection
        // inside Spawn.
        var (obj, target) = Scenes.Spawn<SyncTransform>("box", handler.GetSelfEntity(), syncType);
        var position = new Vector3(1, 2, 3);
        var euler = new Vector3(0, 90, 0);
        obj.transform.position = position;
        obj.transform.localEulerAngles = euler;
        // Waits until the owner has sent a route-0 message longer than five bytes, then lets five
        // more frames run.
        Scenes.Run(() => peer.Route(0).Any(r => r.Data.Length > 5));
        Scenes.Run(5);
        // The same object now stands for the peer's copy, and gets back what its owner sent.
        obj.Owner = handler.GetPlayer("1");
        // Zeroed, so any position or turn seen after this can only come from the echoed message.
        obj.transform.position = new Vector3();
        obj.transform.rotation = Quaternion.identity;
        // Keeps only route-0 messages, so Echo, which resends the last one received, sends back
        // transform state.
        peer.received.RemoveAll(r => r.data.Data[0] != 0);
        peer.Echo();
        // LocalEuler carries no position, and rotation is only checked for LocalEuler and
        // PositionAndEuler, so each case waits only for what its type is expected to carry.
        var movesPosition = syncType != SyncType.LocalEuler;
        var turns = syncType == SyncType.LocalEuler || syncType == SyncType.PositionAndEuler;
        // A sqrMagnitude under 1e-4 means the copy is within 0.01 of the target on each checked
        // value.
        Scenes.Run(() => (!movesPosition || (obj.transform.position - position).sqrMagnitude < 1e-4f)
            && (!turns || (obj.transform.localEulerAngles - euler).sqrMagnitude < 1e-4f));
        handler.CleanUp();
    }

    [Fact]
    public void RpcCallRunsTheMarkedMethodOnTheCopy()
    {
        var (handler, peer) = Scenes.Match();
        var (obj, target) = Scenes.Spawn<NetworkGameObject>("box", handler.GetSelfEntity());
        // One argument of each kind Hit takes, in its parameter order; object messages are
        // expected under route 102.
        obj.RpcCall("Hit", 7, 1.5f, true, "x", new Vector3(1, 2, 3));
        Scenes.Run(() => peer.Route(102).Any());
        peer.Echo();
        Scenes.Run(() => target.hits.Count == 1);
        // Values and their types are compared in order, so 7 must come back as an int and 1.5f as
        // a float.
        Assert.Equal(new object[] { 7, 1.5f, true, "x", new Vector3(1, 2, 3) }, target.hits[0]);

        var output = Scenes.Console();
        // NotMarked exists on Target but has no [RPCMethod], so the copy must log it and not run
        // it.
        obj.RpcCall("NotMarked");
        // The count is 2 because the first RpcCall's message is still in the peer's list.
        Scenes.Run(() => peer.Route(102).Count == 2);
        peer.Echo();
        Scenes.Run(() => output.ToString().Contains("No [RPCMethod] NotMarked"));
        // NotMarked would add a null entry, so a single hit shows it did not run.
        Assert.Single(target.hits);
        handler.CleanUp();
    }

    [Fact]
    public void DestroyingTheOwnersObjectDestroysTheCopyOnce()
    {
        var (handler, peer) = Scenes.Match();
        var (owned, _) = Scenes.Spawn<NetworkGameObject>("box", handler.GetSelfEntity());
        // Destroying the owned object must send a route-102 message, which the peer catches.
        Object.Destroy(owned.gameObject);
        Scenes.Run(() => peer.Route(102).Any());
        // A fresh object with the same id, owned by player "1", stands for the copy that the
        // echoed message must destroy.
        var (copy, target) = Scenes.Spawn<NetworkGameObject>("box", handler.GetPlayer("1"));
        peer.Echo();
        Scenes.Run(() => target.destroyed == 1);
        Scenes.Run(5);
        // After five more frames the peer still has only one route-102 message, so destroying the
        // copy sent nothing back.
        Assert.Single(peer.Route(102));
        handler.CleanUp();
    }

    [Fact]
    public void CleanUpDestroysTheFlaggedObjectsWithoutMessages()
    {
        var (handler, peer) = Scenes.Match();
        var (_, flagged) = Scenes.Spawn<NetworkGameObject>("a", handler.GetSelfEntity());
        var (kept, keptTarget) = Scenes.Spawn<NetworkGameObject>("b", handler.GetSelfEntity());
        // Only "a" keeps its flag, so CleanUp must destroy it and leave "b".
        kept.ShouldDestroyOnCleanup = false;
        handler.CleanUp();
        Assert.Equal(1, flagged.destroyed);
        Assert.Equal(0, keptTarget.destroyed);
        Assert.Equal(NetworkGameHandler.GameState.Aborted, handler.gameState);
        Scenes.Run(5);
        // Five frames after CleanUp the peer has no route-102 message, so no destroy was
        // announced.
        Assert.Empty(peer.Route(102));
    }
}
