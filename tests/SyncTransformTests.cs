/*
 * Checks how a SyncTransform copy owned by a remote player follows state fed straight into the
 * handler's OnRealTimeMessageReceived, with no socket involved. A Rigidbody copy must stay within
 * 0.3 m of an owner moving 1000 m from the origin. A position-and-euler copy must hold still
 * before any data arrives, then reach the sent position over several frames rather than at once.
 */
using System;
using UnityEngine;
using WelbeVel.Networking;
using Xunit;

public class SyncTransformTests
{
    [Fact]
    public void RigidbodyCopyFollowsItsOwnerFarFromTheOrigin()
    {
        // Authorizing before CreateQuickGame gives a match that is already playing with the local
        // player alone, so remote messages are accepted.
        var handler = Scenes.SignedOut();
        handler.Authorize(false, ok => { });
        handler.CreateQuickGame();
        var (copy, _) = Scenes.Spawn<SyncTransform>("far", new NetworkEntity("owner", false), SyncType.Rigidbody3D);
        // The owner moves at 2 m/s from x = 1000 and sends its state 20 times a second.
        var writer = new NetworkWriter(32);
        float start = Time.time, lastSend = -1, worst = 0;
        while (Time.time < start + 3)
        {
            // The owner's true position; at 1.5 s after the start it is at x = 1003.
            var owner = new Vector3(1000 + 2 * (Time.time - start), 0, 0);
            if (Time.time - lastSend >= 0.0499f)
            {
                lastSend = Time.time;
                writer.Reset();
                // Route 0, the id, the owner's position, a zero vector, its velocity of 2 m/s
                // along x and another zero vector.
                writer.Write((byte)0);
                writer.Write("far");
                writer.Write(owner);
                writer.Write(new Vector3());
                writer.Write(new Vector3(2, 0, 0));
                writer.Write(new Vector3());
                // The sender id must match the id of the entity given as the copy's owner.
                handler.OnRealTimeMessageReceived(false, "owner", new NetworkReader(writer.ToArray()));
            }
            PlayerLoop.Step();
            // The error is only measured after the first second, giving the copy time to catch up.
            if (Time.time > start + 1) worst = Math.Max(worst, Math.Abs(copy.transform.position.x - owner.x));
        }
        Assert.True(worst < 0.3f, "the copy ran " + worst + " m off");
        handler.CleanUp();
    }

    [Fact]
    public void RemoteCopyHoldsStillUntilDataThenGlidesToIt()
    {
        var handler = Scenes.SignedOut();
        handler.Authorize(false, ok => { });
        handler.CreateQuickGame();
        var (copy, _) = Scenes.Spawn<SyncTransform>("glide", new NetworkEntity("owner", false), SyncType.PositionAndEuler);
        // Three frames with no data must leave the rotation at identity.
        Scenes.Run(3);
        Assert.Equal(Quaternion.identity, copy.transform.rotation);
        var writer = new NetworkWriter(32);
        writer.Write((byte)0);
        writer.Write("glide");
        writer.Write(new Vector3(1, 0, 0));
        writer.Write(new Vector3(0, 90, 0));
        handler.OnRealTimeMessageReceived(false, "owner", new NetworkReader(writer.ToArray()));
        PlayerLoop.Step();
        // One step after the data arrives, x must lie strictly between 0.1 and 0.9: the copy has
        // moved but not jumped.
        Assert.InRange(copy.transform.position.x, 0.1f, 0.9f);
        Scenes.Run(3);
        // After three more frames, x must equal 1 to three decimal places.
        Assert.Equal(1, copy.transform.position.x, 3);
        handler.CleanUp();
    }
}
