// The start: does Unity's part for a scene with the networking layer and plays one match.
// Usage: dotnet run --project example -- UNet|GooglePlayServices [seconds]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using WelbeVel.Networking;

/// The scene's NetworkGameHandler, letting the example see who plays.
public class ExampleGameHandler : NetworkGameHandler
{
    public List<NetworkEntity> Players() { return GetPlayers(); }
}

public static class Program
{
    public static int Main(string[] args)
    {
        var seconds = args.Length > 1 ? float.Parse(args[1]) : 20f;
        var scene = new GameObject("Network");
        var handler = scene.AddComponent<ExampleGameHandler>();
        // Enum.Parse matches the name case-sensitively and throws for text that is not a
        // TransportType name.
        handler.transportType = Enum.Parse<NetworkGameHandler.TransportType>(args[0]);
        scene.AddComponent<NetworkGameObjects>();
        var login = scene.AddComponent<LoginHandler>();

        var players = new List<NetworkPlayerObject>();
        // Declared first so the lambda can unsubscribe itself. Only the first failed login
        // triggers a play click, and unsubscribing comes before the click so a failure raised
        // during it is not handled again.
        NetworkEvents.Event play = null;
        play = () => { NetworkEvents.OnLoginFailed -= play; login.OnPlayClicked(); };
        NetworkEvents.Event quickGame = () => handler.CreateQuickGame();
        // Ignores its argument and spawns an object for every player the handler lists.
        NetworkEvents.GenericDelegate<NetworkEntity> spawn = self => players.AddRange(handler.Players().Select(Spawn));
        NetworkEvents.Event allLeft = () => Debug.Log("All other players have left");
        NetworkEvents.OnLoginFailed += play;
        NetworkEvents.OnLoginSuccess += quickGame;
        NetworkEvents.OnMatchStarted += spawn;
        NetworkEvents.OnAllLeft += allLeft;

        // Paces the loop: each pass ends by sleeping until the stopwatch's real seconds catch up
        // with Time.time.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Time.time < seconds)
        {
            PlayerLoop.Step();
            // Only our own objects move, circling at radius 3 and one radian per second while
            // turning 30 degrees per second; at Time.time 2 that is about (-1.25, 0, 2.73) with
            // yaw 60.
            foreach (var mine in players.Where(p => p.Owner.IsOurself))
            {
                mine.transform.position = new Vector3((float)Math.Cos(Time.time), 0, (float)Math.Sin(Time.time)) * 3;
                mine.transform.localEulerAngles = new Vector3(0, Time.time * 30 % 360, 0);
            }
            // Logs on passes where Time.time divided by the fixed step, rounded down, is a
            // multiple of 50; with a 0.02 s step, Time.time 1.00 gives 50.
            if ((int)(Time.time / Time.fixedDeltaTime) % 50 == 0)
                foreach (var other in players.Where(p => !p.Owner.IsOurself))
                    Debug.Log(other.predefinedId + " stands at " + other.transform.position + ", turned " + other.transform.localEulerAngles);
            while (clock.Elapsed.TotalSeconds < Time.time) Thread.Sleep(1);
        }
        handler.CleanUp();
        NetworkEvents.OnLoginFailed -= play;
        NetworkEvents.OnLoginSuccess -= quickGame;
        NetworkEvents.OnMatchStarted -= spawn;
        NetworkEvents.OnAllLeft -= allLeft;
        // Exit code 0 only for the Aborted state.
        return handler.gameState == NetworkGameHandler.GameState.Aborted ? 0 : 1;
    }

    private static NetworkPlayerObject Spawn(NetworkEntity participant)
    {
        // The reflection below works because the player is a SyncTransform; if the private
        // syncType field were renamed, GetField would give null and the call would throw.
        var player = new GameObject("Player " + participant.ParticipantId).AddComponent<NetworkPlayerObject>();
        // As the inspector sets the serialized field.
        typeof(SyncTransform).GetField("syncType", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, SyncType.PositionAndEuler);
        player.predefinedId = "player_" + participant.ParticipantId;
        player.Owner = participant;
        return player;
    }
}
