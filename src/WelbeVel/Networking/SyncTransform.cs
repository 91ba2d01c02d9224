/*
 * Keeps a transform matching across peers. The owning peer samples local position, Euler angles
 * and, when a Rigidbody is present, velocities, at most dataTransferRate times a second. It sends
 * them unreliably, tagged 0 with the object ID. ReceiveData on the other peers reads these values
 * back into targets, which Update or FixedUpdate then move toward. The syncType decides which
 * values a packet holds and in what order, so writer and reader stay in step only when both peers
 * use the same syncType.
 */
using UnityEngine;

namespace WelbeVel.Networking
{
    /// <summary>
    /// Synchronizes a given transform on a GameObject (e)
    /// </summary>
    public class SyncTransform : NetworkGameObject
    {
        //How many sync packages per second.
        [Header("Packages per second")]
        [SerializeField]
        [Range(1, 30)]
        private float dataTransferRate = 20.0F;

        /// <summary>
        /// Selects what the owner writes and what ReceiveData reads. Nothing in a packet records
        /// which type produced it, so all peers must use the same setting.
        /// </summary>
        [SerializeField]
        private SyncType syncType;

        /// <summary>
        /// At 0, position (and Rigidbody position and velocity) snaps to each received value. Above
        /// 0 it scales the blend speed: 1 reaches the target one send interval after arrival, and 2
        /// in half that time.
        /// </summary>
        [SerializeField]
        private float interpolateMovement = 1f;

        /// <summary>
        /// At 0, rotation snaps on receipt. Above 0, for Rigidbody3D copies, it scales the share of
        /// the remaining turn closed per physics step.
        /// </summary>
        [SerializeField]
        private float interpolateRotation = 1f;

        /// <summary>
        /// Seconds between sends, 1/dataTransferRate. Receivers also use their own value as the
        /// expected gap between packets.
        /// </summary>
        private float sendInterval;
        /// <summary>
        /// Time.time minus -1 is at least 1 second, so the first owner Update passes the throttle
        /// whenever dataTransferRate is at least 1.
        /// </summary>
        private float lastSendTime = -1;
        private float lastSyncTime;
        private float syncDelay;
        private float syncTime;

        //for sending data
        private bool reliable;
        private byte[] data;

        //syncing position
        private Vector3 targetSyncPosition = new Vector3();
        /// <summary>
        /// The target before the latest packet. InterpolateVelocity drives the body only while this
        /// differs from the current target.
        /// </summary>
        private Vector3 lastSyncPosition;
        private float positionSyncDifference;

        //syncing euler angle
        private Vector3 targetSyncRotation = new Vector3();
        private Quaternion targetSyncQuaternion;

        //syncing velocity
        private Vector3 targetSyncVelocity = new Vector3();
        private Vector3 targetSyncAngularVelocity = new Vector3();


        //private stuff
        private Transform _transform;
        /// <summary>
        /// On the owner, this is the last position sent, which PositionChanged compares against. On
        /// a remote copy, it is where InterpolatePosition blends from, reset on each received
        /// packet.
        /// </summary>
        private Vector3 lastPos = new Vector3();
        private Vector3 lastEuler = new Vector3();

        private Vector3 lastVelocity = new Vector3();
        private Vector3 lastAngularVelocity = new Vector3();

        private Vector3 curPos = new Vector3();
        private Vector3 curEuler = new Vector3();

        private Vector3 curVelocity = new Vector3();
        private Vector3 curAngularVelocity = new Vector3();

        /// <summary>
        /// Null when the object has no Rigidbody. Rigidbody3D sync reads and writes it without a
        /// check, so that type needs one.
        /// </summary>
        private Rigidbody rigidBody;
        private float fixedDeltaTime;

        //NetworkWriter
        private NetworkWriter writer;

        protected virtual void OnEnable()
        {
            if (NetworkGameHandler.IsNetworkGame())
            {
                _transform = transform;
                lastPos = _transform.localPosition;
                lastEuler = _transform.localEulerAngles;
                // Remote copies hold where they stand until the first packet arrives.
                targetSyncPosition = lastPos;
                targetSyncQuaternion = _transform.localRotation;
                // At the default 20 packets per second this is 0.05 s.
                sendInterval = (1.0F/dataTransferRate);
                writer = new NetworkWriter(32);
            }
        }

        public override void Start()
        {
            // base.Start, which begins NetworkGameObject's predefined-id registration, also runs
            // only in a network game.
            if (NetworkGameHandler.IsNetworkGame())
            {
                base.Start();
                rigidBody = GetComponent<Rigidbody>();
                // Negative values are treated as 0, the snap mode used by the Read methods.
                if (interpolateMovement<0) interpolateMovement = 0;
                if (interpolateRotation<0) interpolateRotation = 0;
                fixedDeltaTime = Time.fixedDeltaTime;
            }
        }

        ///  Receive message from the network
        public void ReceiveData(NetworkReader reader)
        {
            // Reads fields in the same order Update writes them for this syncType. Reading starts
            // at the payload, so the tag byte and ID must already be consumed from reader.
            switch (syncType)
            {
                case SyncType.None:
                    break;
                case SyncType.LocalPosition:
                    ReadPosition(reader);
                    break;
                case SyncType.LocalEuler:
                    ReadRotation(reader);
                    break;
                case SyncType.PositionAndEuler:
                    ReadPosition(reader);
                    ReadRotation(reader);
                    break;
                case SyncType.Rigidbody3D:
                    ReadPosition(reader);
                    ReadRotation(reader);
                    ReadVelocity(reader);
                    break;
            }
            //Calculate and update movement information
            syncDelay = Time.time - lastSyncTime;
            lastSyncTime = Time.time;
            syncTime = 0;
        }

        /// Event triggered when data is ready to be sent.
        protected virtual void DataReadyToSend(bool isReliable, byte[] data) {
            // Goes to every participant through NetworkGameHandler, which drops it when no network
            // game is on. Subclasses can override this to route the data differently.
            NetworkGameHandler.SendMessageToAll(isReliable, data);
        }

        protected virtual void Update()
        {
            if (NetworkGameHandler.IsNetworkGame())
            {
                // The owner sends and every other peer follows. IsOwner is false when no owner is
                // set, so such an object behaves as a remote copy.
                if (IsOwner())
                {
                    // At 20 per second, a frame 0.03 s after the last send returns here, and one
                    // 0.06 s after goes on.
                    if (Time.time - lastSendTime < sendInterval) return;

                    lastSendTime = Time.time;

                    curPos = _transform.localPosition;
                    curEuler = _transform.localEulerAngles;

                    if (rigidBody != null)
                    {
                        curVelocity = rigidBody.velocity;
                        curAngularVelocity = rigidBody.angularVelocity;
                    }

                    switch (syncType)
                    {
                        case SyncType.LocalPosition:
                            if (PositionChanged())
                            {
                                writer.Reset();
                                // Tag 0 is what NetworkGameHandler.OnRealTimeMessageReceived
                                // routes to transform sync. The object ID comes next, then the
                                // payload.
                                writer.Write((byte)0);
                                writer.Write(ID);

                                SyncPosition(writer);
                                // Sent unreliably. Each packet holds absolute values, so the next
                                // one covers any packet that is lost.
                                DataReadyToSend(false, writer.ToArray());
                            }
                            break;
                        case SyncType.LocalEuler:
                            if (EulerChanged())
                            {
                                writer.Reset();
                                writer.Write((byte)0);
                                writer.Write(ID);
                                SyncEulerRotation(writer);
                                DataReadyToSend(false, writer.ToArray());
                            }
                            break;
                        case SyncType.PositionAndEuler:
                            if (EulerChanged() || PositionChanged())
                            {
                                writer.Reset();
                                writer.Write((byte)0);
                                writer.Write(ID);
                                SyncPosition(writer);
                                SyncEulerRotation(writer);
                                DataReadyToSend(false, writer.ToArray());
                            }
                            break;
                        // Rigidbody3D skips the change checks and sends every interval: position,
                        // Euler angles, then velocity and angular velocity.
                        case SyncType.Rigidbody3D:
                            writer.Reset();
                            writer.Write((byte)0);
                            writer.Write(ID);

                            SyncPosition(writer);
                            SyncEulerRotation(writer);
                            SyncVelocity(writer);
                    
                            DataReadyToSend(false, writer.ToArray());
                            break;
                    }
                }
                else
                {
                    // Rigidbody3D has no case here; its copies are steered through physics
                    // velocity in FixedUpdate.
                    switch (syncType)
                    {
                        case SyncType.LocalPosition:
                            InterpolatePosition();
                            break;
                        case SyncType.LocalEuler:
                            InterpolateRotation();
                            break;
                        case SyncType.PositionAndEuler:
                            InterpolatePosition();
                            InterpolateRotation();
                            break;
                    }
                }
            }
        }

        protected virtual void FixedUpdate()
        {
            if (NetworkGameHandler.IsNetworkGame())
            {
                if (!IsOwner())
                {
                    switch (syncType)
                    {
                        case SyncType.Rigidbody3D:
                            InterpolateVelocity();
                            break;
                    }
                }
            }
        }

        /// Check that local position has changed since last check.
        private bool PositionChanged() {
            // An exact float comparison against the last sent value, so any change, however small,
            // causes a send.
            if (lastPos.x != curPos.x || lastPos.y != curPos.y || lastPos.z != curPos.z) 
            {
                return true;
            }
            return false;
        }

        /// Check that local rotation has changed since last check.
        private bool EulerChanged() {
            if (lastEuler.x != curEuler.x || lastEuler.y != curEuler.y || lastEuler.z != curEuler.z) 
            {
                return true;
            }
            return false;
        }

        /// Check that local velocity has changed since last check.
        private bool VelocityChanged() {
            if (lastVelocity.x != curVelocity.x || lastVelocity.y != curVelocity.y || lastVelocity.z != curVelocity.z ||
                lastAngularVelocity.x != curAngularVelocity.x || lastAngularVelocity.y != curAngularVelocity.y ||
                lastAngularVelocity.z != curAngularVelocity.z) 
            {
                return true;
            }
            return false;
        }

        /// Write position to given stream.
        private void SyncPosition(NetworkWriter writer) {
            reliable = false;
            
            // curPos, captured in Update this frame, is written and becomes the new baseline.
            writer.Write(curPos);
            lastPos = curPos;
        }

        /// Write euler rotation to given stream.
        private void SyncEulerRotation(NetworkWriter writer) {
            reliable = false;
            writer.Write(_transform.localEulerAngles);
            lastEuler = _transform.localEulerAngles;
        }

        /// Write velocity data to given stream.
        private void SyncVelocity(NetworkWriter writer) {
            reliable = false;
            writer.Write(rigidBody.velocity);
            lastVelocity = rigidBody.velocity;
            writer.Write(rigidBody.angularVelocity);
            lastAngularVelocity = rigidBody.angularVelocity;
        }

        /// Read information sent over the network related to position.
        private void ReadPosition(NetworkReader reader)
        {
            lastSyncPosition = targetSyncPosition;
            targetSyncPosition = reader.ReadVector3();
            positionSyncDifference = (targetSyncPosition - lastSyncPosition).sqrMagnitude;
            if (interpolateMovement == 0) {
                _transform.localPosition = targetSyncPosition;
            }
            // InterpolatePosition moves from here to the new target.
            lastPos = _transform.localPosition;
        }

        /// Read information sent over the network related to rotation.
        private void ReadRotation(NetworkReader reader)
        {
            targetSyncRotation = reader.ReadVector3();
            targetSyncQuaternion = Quaternion.Euler(targetSyncRotation);
            if (interpolateRotation == 0) {
                _transform.localEulerAngles = targetSyncRotation;
            }
        }

        /// Read information sent over the network related to velocity.
        private void ReadVelocity(NetworkReader reader) {
            targetSyncVelocity = reader.ReadVector3();
            targetSyncAngularVelocity = reader.ReadVector3();

            if (interpolateMovement == 0) {
                rigidBody.position = targetSyncPosition;
                rigidBody.velocity = targetSyncVelocity;
            }

            targetSyncQuaternion = Quaternion.Euler(targetSyncRotation);
            
            if (interpolateRotation == 0) {
                rigidBody.rotation = targetSyncQuaternion;
                rigidBody.angularVelocity = targetSyncAngularVelocity;
            }
        }
            
        /// Interpolate all information related to the position of this object.
        private void InterpolatePosition() {
            // With interpolateMovement 1 the copy reaches the target one send interval after it
            // arrived; the fraction can be above 1, and Lerp clamps it.
            var t = (Time.time - lastSyncTime)*interpolateMovement/sendInterval;
            // At 20 packets per second and interpolateMovement 1, t is 0.5 at 0.025 s after a
            // packet, so the copy sits halfway from lastPos to the target.
            _transform.localPosition = Vector3.Lerp(lastPos, targetSyncPosition, t);
        }

        /// Interpolate all information related to the rotation of this object.
        private void InterpolateRotation() {
            // Applies the latest received rotation directly, with no blending; interpolateRotation
            // has no effect on this path.
            transform.localRotation = targetSyncQuaternion;
        }

        /// Interpolate all information related to the velocity of this object.
        private void InterpolateVelocity() {
            // Runs only while blending is on and the latest packet moved the target; otherwise the
            // body keeps its current velocity.
            if (interpolateMovement != 0 && lastSyncPosition != targetSyncPosition)
            {
                // At interpolateMovement 1 and 20 packets per second, a 1-unit gap gives 20 units
                // per second, which closes the gap in one interval.
                var velocity = (targetSyncPosition - rigidBody.position)*interpolateMovement/sendInterval;
                rigidBody.velocity = velocity;
                // Each step moves the target along the received velocity by a tenth of a step. For
                // example, 5 units per second with a 0.02 s step adds 0.01 units.
                var offset = targetSyncVelocity*Time.fixedDeltaTime*0.1f;
                targetSyncPosition += offset;
            }
            if (interpolateRotation != 0) {
                // Each step closes a fixed share, fixedDeltaTime × interpolateRotation, of the
                // remaining turn. For example, 0.02 × 1 closes 2 percent, so the approach slows
                // near the target.
                rigidBody.MoveRotation(Quaternion.Slerp(rigidBody.rotation, targetSyncQuaternion, fixedDeltaTime*interpolateRotation));
            }
        }
    }
}
