/*
 * Tests the transports and the sign-in flow. The example program must play a match while signed
 * out, and LoginHandler must report sign-in events. A Google Play quick match needs authorization
 * and starts with the local player alone. Invitations are accepted only once one has been
 * received, and two UNet programs play one match until the host leaves. State abbreviates
 * NetworkGameHandler.GameState.
 */
using System.Linq;
using GooglePlayGames;
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using WelbeVel.Networking;
using Xunit;
using State = WelbeVel.Networking.NetworkGameHandler.GameState;

public class TransportTests
{
    [Fact]
    public void ExamplePlaysAMatchAfterClickingPlay()
    {
        Scenes.SignedOut();
        // Empties the scene that SignedOut built, so Program.Main builds its own while the
        // platform stays signed out.
        PlayerLoop.Clear();
        var output = Scenes.Console();
        Assert.Equal(0, Program.Main(new[] { "GooglePlayServices", "0.5" }));
        // The example is expected to log a failed sign-in and still set up the local player's
        // object under its predefined id.
        Assert.Contains("Auth failed!!", output.ToString());
        Assert.Contains("Setting predefined id:player_local", output.ToString());
    }

    [Fact]
    public void SignInFailsSilentlyUntilPlayIsClicked()
    {
        var handler = Scenes.SignedOut();
        int failed = 0, succeeded = 0;
        NetworkEvents.Event onFailed = () => failed++, onSuccess = () => succeeded++;
        NetworkEvents.OnLoginFailed += onFailed;
        NetworkEvents.OnLoginSuccess += onSuccess;
        var login = handler.gameObject.AddComponent<LoginHandler>();
        // After the first frame the test expects one silent sign-in failure, and one success once
        // Play is clicked.
        PlayerLoop.Step();
        Assert.Equal((1, 0), (failed, succeeded));
        login.OnPlayClicked();
        Assert.Equal((1, 1), (failed, succeeded));
        handler.SignOut();
        bool? silent = null;
        // No frame runs before the assert, so the silent attempt must report false to its callback
        // at once.
        handler.Authorize(true, ok => silent = ok);
        Assert.False(silent);
        // The events are static, so the handlers are removed to keep them from firing in later
        // tests.
        NetworkEvents.OnLoginFailed -= onFailed;
        NetworkEvents.OnLoginSuccess -= onSuccess;
    }

    [Fact]
    public void QuickMatchNeedsSignInAndStartsWithTheLocalPlayer()
    {
        var handler = Scenes.SignedOut();
        handler.CreateQuickGame();
        // Without Authorize the quick game must fail at once.
        Assert.Equal(State.SetupFailed, handler.gameState);
        handler.Authorize(false, ok => { });
        NetworkEntity started = null;
        NetworkEvents.GenericDelegate<NetworkEntity> onStarted = player => started = player;
        NetworkEvents.OnMatchStarted += onStarted;
        // The handler is removed straight after this call, so OnMatchStarted must fire inside
        // CreateQuickGame.
        handler.CreateQuickGame();
        NetworkEvents.OnMatchStarted -= onStarted;
        Assert.Equal(State.Playing, handler.gameState);
        Assert.True(started.IsOurself);
        Assert.Equal(0, handler.GetSelfIndex());
        Assert.True(handler.isConnected);
        handler.CleanUp();
        // CleanUp must leave the handler disconnected.
        Assert.False(handler.isConnected);
    }

    [Fact]
    public void InvitationsAreAcceptedOnceHandedIn()
    {
        var handler = Scenes.SignedOut();
        handler.Authorize(false, ok => { });
        var output = Scenes.Console();
        handler.AcceptInvitation();
        // With no invitation received, accepting only logs, and the state stays None.
        Assert.Contains("No invitation has been set", output.ToString());
        Assert.Equal(State.None, handler.gameState);
        PlayGamesPlatform.Instance.ReceiveInvitation(new Invitation("first"));
        handler.AcceptInvitation();
        Assert.Equal(State.Playing, handler.gameState);
        PlayGamesPlatform.Instance.ReceiveInvitation(new Invitation("second"));
        // A second invitation taken from the inbox while already playing leaves the state at
        // Playing.
        handler.AcceptFromInbox();
        Assert.Equal(State.Playing, handler.gameState);
        handler.CleanUp();
        // After CleanUp, the invitation screen must start a new match.
        handler.CreateWithInvitationScreen();
        Assert.Equal(State.Playing, handler.gameState);
    }

    [Fact]
    public void TwoUNetProgramsPlayOneMatchUntilOneLeaves()
    {
        var handler = Scenes.Start(NetworkGameHandler.TransportType.UNet);
        // The peer starts first and hosts as participant "0"; the handler joins as "1".
        var host = new Peer();
        handler.CreateQuickGame();
        Scenes.Run(() => handler.gameState == State.Playing && host.connected);
        Assert.Equal(new[] { "0", "1" }, host.transport.GetConnectedParticipants().Select(p => p.ParticipantId));
        Assert.Equal(1, handler.GetSelfIndex());
        Assert.False(handler.GetPlayer("0").IsOurself);

        string sender = null;
        // The callback is static; it records the sender id of the message that arrives.
        NetworkGameHandler.OnMessageReceived = (id, data) => sender = id;
        host.transport.SendMessageToAll(true, new byte[] { 7 });
        NetworkGameHandler.SendMessageToAll(false, new byte[] { 8 });
        // Both directions must work: the host's reliable 7 reaches the handler from "0", and the
        // handler's unreliable 8 reaches the host from "1".
        Scenes.Run(() => sender == "0" && host.received.Any(r => r.sender == "1" && r.data.Data[0] == 8));

        var allLeft = false;
        NetworkEvents.Event onAllLeft = () => allLeft = true;
        NetworkEvents.OnAllLeft += onAllLeft;
        // The host leaving must raise OnAllLeft on the handler's side.
        host.transport.LeaveRoom();
        Scenes.Run(() => allLeft);
        NetworkEvents.OnAllLeft -= onAllLeft;
        handler.CleanUp();
    }
}
