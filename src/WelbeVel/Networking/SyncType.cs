namespace WelbeVel.Networking
{
    /// What a SyncTransform sends of its transform.
    public enum SyncType
    {
        None,
        LocalPosition,
        LocalEuler,
        PositionAndEuler,
        Rigidbody3D
    }
}
