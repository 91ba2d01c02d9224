/*
 * Runs rooms over UNet's NetworkTransport as a star. The host numbers the participants, relays
 * data between clients and sends each client the whole participant list whenever its list is set.
 * Host or Join opens a UNet host and calls Begin, which resets the room and starts Poll on the
 * given MonoBehaviour. Poll turns connect, disconnect and data events into SetParticipants calls
 * or listener messages. Each packet starts with a kind byte and a participant number byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace WelbeVel.Networking
{
    /// Transport over Unity's low-level UNet API: the first program hosts on Port, later ones join it.
    /// Participant ids are numbers: the host is 0 and each client is its connection id on the host.
    public class UnityNetworkTransport : ITransport
    {
        // Where the programs meet.
        public static string Address = "127.0.0.1";
        public static int Port = 7777;

        // The first byte of a packet: the participants (for whom, then all of them), or data (sender, then the message).
        private const byte ParticipantsPacket = 0;
        private const byte DataPacket = 1;

        private readonly MonoBehaviour mono;
        /// <summary>
        /// Every program builds the same config in the same order, so channel ids agree at both
        /// ends and Poll can tell reliable data by its channel.
        /// </summary>
        private readonly ConnectionConfig config = new ConnectionConfig();
        private readonly byte reliableChannel, unreliableChannel;
        /// <summary>
        /// Reused for each received event, which is why message payloads are copied out before
        /// being handed on.
        /// </summary>
        private readonly byte[] buffer = new byte[65536];
        private ITransportListener listener;
        private int hostId = -1;
        /// <summary>
        /// -1 while we host; otherwise it is the connection to the host. Several methods branch on
        /// this.
        /// </summary>
        private int hostConnection = -1;
        private int minOpponents;
        private bool roomConnected;
        private NetworkEntity self;
        private List<NetworkEntity> participants = new List<NetworkEntity>();

        private UnityNetworkTransport(MonoBehaviour mono)
        {
            this.mono = mono;
            reliableChannel = config.AddChannel(QosType.Reliable);
            unreliableChannel = config.AddChannel(QosType.Unreliable);
        }

        public static UnityNetworkTransport Realtime(MonoBehaviour mono)
        {
            return new UnityNetworkTransport(mono);
        }

        public void Init(ITransportListener listener)
        {
            NetworkTransport.Init();
        }

        /// UNet play has no accounts.
        public void Authorize(bool silent, Action<bool> callback)
        {
            callback(true);
        }

        public void CreateQuickGame(int minOpponents, int maxOpponents, int variant, ITransportListener listener)
        {
            // AddHost returns a negative id on failure, as when another program already holds
            // Port, and this program then joins that host instead.
            if (!Host(minOpponents, maxOpponents, listener)) Join(listener);
        }

        public void CreateWithInvitationScreen(int minOpponents, int maxOpponents, int variant, ITransportListener listener)
        {
            if (!Host(minOpponents, maxOpponents, listener)) listener.OnRoomConnected(false);
        }

        /// UNet has no invitations: accepting one joins the host.
        public void AcceptFromInbox(ITransportListener listener)
        {
            Join(listener);
        }

        public void AcceptInvitation(string invitationId, ITransportListener listener)
        {
            Join(listener);
        }

        private bool Host(int minOpponents, int maxOpponents, ITransportListener listener)
        {
            hostId = NetworkTransport.AddHost(new HostTopology(config, maxOpponents), Port);
            if (hostId < 0) return false;
            Begin(-1, minOpponents, listener);
            SetParticipants(new byte[] { 0 }, 0);
            return true;
        }

        private void Join(ITransportListener listener)
        {
            hostId = NetworkTransport.AddHost(new HostTopology(config, 1), 0);
            byte error;
            // A client passes minOpponents 0, so its room connects with the first participants
            // list from the host.
            Begin(NetworkTransport.Connect(hostId, Address, Port, 0, out error), 0, listener);
        }

        private void Begin(int hostConnection, int minOpponents, ITransportListener listener)
        {
            this.hostConnection = hostConnection;
            this.minOpponents = minOpponents;
            this.listener = listener;
            roomConnected = false;
            participants = new List<NetworkEntity>();
            listener.OnRoomSetupProgress(0);
            // The coroutine is tied to this host id, so an older Poll stops once the id changes.
            mono.StartCoroutine(Poll(hostId));
        }

        private IEnumerator Poll(int host)
        {
            while (hostId == host)
            {
                int connection, channel, size;
                byte error;
                // Only Nothing yields, so all events already queued are handled in the same frame.
                var type = NetworkTransport.ReceiveFromHost(hostId, out connection, out channel, buffer, buffer.Length, out size, out error);
                // A host numbers each new client by its connection id, while a client ignores
                // ConnectEvent and waits for the host's list. On a disconnect a host drops that
                // connection, and a client that lost its host keeps only itself. A participants
                // packet carries the receiver's own number at byte 1 and the list from byte 2 on.
                if (type == NetworkEventType.Nothing) yield return null;
                else if (type == NetworkEventType.ConnectEvent && hostConnection < 0)
                    SetParticipants(Numbers().Append((byte)connection), 0);
                else if (type == NetworkEventType.DisconnectEvent)
                    SetParticipants(hostConnection < 0 ? Numbers().Where(n => n != connection) : new[] { Number(self) }, Number(self));
                else if (type == NetworkEventType.DataEvent && buffer[0] == ParticipantsPacket)
                    SetParticipants(buffer.Skip(2).Take(size - 2), buffer[1]);
                else if (type == NetworkEventType.DataEvent)
                {
                    // The host relays the packet unchanged, sender byte included, on the same
                    // channel to every client but the sender; data from client 1 goes on to client
                    // 2.
                    if (hostConnection < 0) Send(Numbers().Where(n => n != 0 && n != connection), channel, buffer, size);
                    // The sender id is byte 1 as text, such as "2"; the payload is copied from
                    // byte 2 on.
                    listener.OnRealTimeMessageReceived(channel == reliableChannel, buffer[1].ToString(), new NetworkReader(buffer.Skip(2).Take(size - 2).ToArray()));
                }
            }
        }

        /// Takes the participants in their order everywhere, tells who came and went, and on the host passes the list on.
        private void SetParticipants(IEnumerable<byte> numbers, byte selfNumber)
        {
            var before = participants;
            // Entities already known are kept by id, so references stay the same; a new one is
            // ourself when its number equals selfNumber.
            participants = numbers.Select(n => before.Find(p => p.ParticipantId == n.ToString()) ?? new NetworkEntity(n.ToString(), n == selfNumber)).ToList();
            self = participants.Find(p => p.IsOurself);
            // On each call the host sends every client the whole list, with that client's own
            // number first: for numbers 0, 1, 2, client 1 gets 0, 1, 0, 1, 2.
            if (hostConnection < 0)
            {
                var all = Numbers();
                foreach (var client in all.Where(n => n != 0))
                    Send(new[] { client }, reliableChannel, new[] { ParticipantsPacket, client }.Concat(all).ToArray(), all.Count + 2);
            }
            // Except compares by reference, which works because unchanged participants keep their
            // entity; self is left out of the arrivals.
            var came = participants.Except(before).Where(p => p != self).Select(p => p.ParticipantId).ToArray();
            var left = before.Except(participants).Select(p => p.ParticipantId).ToArray();
            if (came.Length > 0) listener.OnPeersConnected(came);
            if (left.Length > 0) listener.OnPeersDisconnected(left);
            if (!roomConnected)
            {
                // A host with minOpponents 2 and one client reports 50. Math.Max keeps a client,
                // whose minOpponents is 0, from dividing by zero. Once the room is connected,
                // progress is no longer reported.
                listener.OnRoomSetupProgress(100f * (participants.Count - 1) / Math.Max(minOpponents, 1));
                roomConnected = participants.Count > minOpponents;
                if (roomConnected) listener.OnRoomConnected(true);
            }
        }

        public void SendMessageToAll(bool isReliable, byte[] data)
        {
            var packet = new[] { DataPacket, Number(self) }.Concat(data).ToArray();
            // A client sends once, to its host, which relays the packet to the rest; a host sends
            // to each client directly.
            Send(Numbers().Where(n => n != Number(self)), isReliable ? reliableChannel : unreliableChannel, packet, packet.Length);
        }

        private void Send(IEnumerable<byte> numbers, int channel, byte[] packet, int size)
        {
            byte error;
            foreach (var connection in Connections(numbers))
                NetworkTransport.Send(hostId, connection, channel, packet, size, out error);
        }

        /// The connections that reach these participants: a client reaches everyone through its host.
        private List<int> Connections(IEnumerable<byte> numbers)
        {
            return hostConnection < 0 ? numbers.Select(n => (int)n).ToList() : new List<int> { hostConnection };
        }

        public void LeaveRoom()
        {
            if (hostId < 0) return;
            byte error;
            // A host disconnects each client; a client disconnects only its host connection.
            foreach (var connection in Connections(Numbers().Where(n => n != 0)))
                NetworkTransport.Disconnect(hostId, connection, out error);
            NetworkTransport.RemoveHost(hostId);
            hostId = -1;
            participants = new List<NetworkEntity>();
            listener.OnLeftRoom();
        }

        /// <summary>
        /// Changes replace the list instead of editing it, so a list handed out here never changes
        /// afterwards.
        /// </summary>
        public List<NetworkEntity> GetConnectedParticipants() { return participants; }

        public NetworkEntity GetSelf() { return self; }

        public NetworkEntity GetParticipant(string participantId) { return participants.Find(p => p.ParticipantId == participantId); }

        private List<byte> Numbers() { return participants.Select(Number).ToList(); }

        private static byte Number(NetworkEntity participant) { return byte.Parse(participant.ParticipantId); }
    }
}
