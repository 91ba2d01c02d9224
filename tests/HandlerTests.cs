/*
 * Checks the handler side of the networking layer. A NetworkWriter's bytes must read back in order
 * through a NetworkReader. An RPC named on the handler, sent to a peer and echoed back, must be
 * recognised by name. A quick match that asks for two opponents must stay in SettingUp until both
 * have joined, then pass one client's message on to the other.
 */
using System.Linq;
using UnityEngine;
using WelbeVel.Networking;
using Xunit;

public class HandlerTests
{
    [Fact]
    public void WriterAndReaderRoundTrip()
    {
        var writer = new NetworkWriter(32);
        writer.Write(99);
        // After Reset the reads below must start with the byte written next, so the 99 written
        // above must not be in the array.
        writer.Reset();
        writer.Write((byte)0);
        writer.Write("box");
        writer.Write(new Vector3(1, 2, 3));
        writer.Write(-5);
        writer.Write(1.5f);
        writer.Write(true);
        var reader = new NetworkReader(writer.ToArray());
        // Data is the raw byte array; reading Data[0] does not move the read position, so ReadByte
        // below still returns that same first byte.
        Assert.Equal(0, reader.Data[0]);
        Assert.Equal(0, reader.ReadByte());
        Assert.Equal("box", reader.ReadString());
        Assert.Equal(new Vector3(1, 2, 3), reader.ReadVector3());
        Assert.Equal(-5, reader.ReadInt());
        Assert.Equal(1.5f, reader.ReadFloat());
        Assert.True(reader.ReadBoolean());
    }

    [Fact]
    public void HandlerRpcIsResolvedByNameOnThePeer()
    {
        var (handler, peer) = Scenes.Match();
        Assert.Contains(handler.rpcList, r => r.MethodName == "Hit");
        // The peer is expected to get the handler's RPC under route byte 52; Run fails the test if
        // none arrives within 500 steps.
        handler.SendRPC("Hit");
        Scenes.Run(() => peer.Route(52).Any());
        var output = Scenes.Console();
        // At debug level 10 the handler is expected to log each message it gets, so "Message
        // from:1" shows the echo came back from the peer, whose id is 1.
        NetworkGameHandler.debug = 10;
        peer.Echo();
        Scenes.Run(() => output.ToString().Contains("Message from:1"));
        // The field is static, so it is set back here to keep the raised level out of later tests.
        NetworkGameHandler.debug = 6;
        // An "Unknown RPC id" line would mean the echoed RPC was not matched on receipt.
        Assert.DoesNotContain("Unknown RPC id", output.ToString());
        handler.CleanUp();
    }

    [Fact]
    public void QuickMatchWaitsForTheMinimumOfOpponents()
    {
        var handler = Scenes.Start(NetworkGameHandler.TransportType.UNet);
        // Two opponents are needed: after one peer has connected and five more frames have run,
        // the state must still be SettingUp.
        handler.CreateQuickGame(2);
        var first = new Peer();
        Scenes.Run(() => first.connected);
        Scenes.Run(5);
        Assert.Equal(NetworkGameHandler.GameState.SettingUp, handler.gameState);
        var second = new Peer();
        Scenes.Run(() => handler.gameState == NetworkGameHandler.GameState.Playing);
        // The host passes a client's message on to the other clients.
        first.transport.SendMessageToAll(true, new byte[] { 7 });
        // The second peer must see the relayed message with sender id "1", the first peer's, and
        // not the host's.
        Scenes.Run(() => second.received.Any(r => r.sender == "1"));
        handler.CleanUp();
    }
}
