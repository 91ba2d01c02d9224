using WelbeVel.Networking;

/// Network object representing a player, synchronized through its transform.
public class NetworkPlayerObject : SyncTransform
{
}
