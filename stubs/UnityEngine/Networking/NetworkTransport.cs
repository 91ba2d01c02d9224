// Stand-in for Unity's low-level UNet API (UnityEngine.Networking): each host is a UDP socket on this machine,
// and a packet is its kind (connect, accept, data, disconnect), the channel and the bytes sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public enum QosType { Reliable, Unreliable }

    public enum NetworkEventType { DataEvent, ConnectEvent, DisconnectEvent, Nothing }

    public class ConnectionConfig
    {
        private byte channels;

        /// <summary>
        /// The QoS type is ignored: every channel goes out as a plain UDP datagram with no resend
        /// or ordering, unlike Unity, where a Reliable channel delivers its messages.
        /// </summary>
        public byte AddChannel(QosType value)
        {
            return channels++;
        }
    }

    public class HostTopology
    {
        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections) { }
    }

    public static class NetworkTransport
    {
        private const byte ConnectPacket = 0, AcceptPacket = 1, DataPacket = 2, DisconnectPacket = 3;

        // A host's connection id is its index in the list plus one; an ended connection leaves null.
        private static readonly Dictionary<int, (UdpClient socket, List<IPEndPoint> connections)> hosts = new Dictionary<int, (UdpClient, List<IPEndPoint>)>();
        private static int nextHostId;

        public static void Init() { }

        /// Binds the port (0 for any free one); -1 when it is taken.
        public static int AddHost(HostTopology topology, int port)
        {
            try
            {
                hosts[nextHostId] = (new UdpClient(new IPEndPoint(IPAddress.Any, port)), new List<IPEndPoint>());
            }
            catch (SocketException)
            {
                return -1;
            }
            return nextHostId++;
        }

        public static bool RemoveHost(int hostId)
        {
            hosts[hostId].socket.Dispose();
            return hosts.Remove(hostId);
        }

        public static int Connect(int hostId, string address, int port, int exceptionConnectionId, out byte error)
        {
            var endPoint = new IPEndPoint(Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork), port);
            hosts[hostId].connections.Add(endPoint);
            return Send(hostId, endPoint, ConnectPacket, 0, new byte[0], 0, out error) ? hosts[hostId].connections.Count : 0;
        }

        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            return Send(hostId, hosts[hostId].connections[connectionId - 1], DataPacket, channelId, buffer, size, out error);
        }

        public static bool Disconnect(int hostId, int connectionId, out byte error)
        {
            var connections = hosts[hostId].connections;
            var endPoint = connections[connectionId - 1];
            connections[connectionId - 1] = null;
            return Send(hostId, endPoint, DisconnectPacket, 0, new byte[0], 0, out error);
        }

        public static NetworkEventType ReceiveFromHost(int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            var host = hosts[hostId];
            channelId = receivedSize = error = 0;
            while (host.socket.Available > 0)
            {
                IPEndPoint from = null;
                var packet = host.socket.Receive(ref from);
                connectionId = host.connections.IndexOf(from) + 1;
                if (packet[0] == ConnectPacket && connectionId == 0)
                {
                    host.connections.Add(from);
                    connectionId = host.connections.Count;
                    Send(hostId, from, AcceptPacket, 0, new byte[0], 0, out error);
                    return NetworkEventType.ConnectEvent;
                }
                if (connectionId == 0) continue;
                if (packet[0] == AcceptPacket) return NetworkEventType.ConnectEvent;
                if (packet[0] == DisconnectPacket)
                {
                    host.connections[connectionId - 1] = null;
                    return NetworkEventType.DisconnectEvent;
                }
                channelId = packet[1];
                receivedSize = Math.Min(packet.Length - 2, bufferSize);
                Array.Copy(packet, 2, buffer, 0, receivedSize);
                return NetworkEventType.DataEvent;
            }
            connectionId = 0;
            return NetworkEventType.Nothing;
        }

        /// An ended connection gets nothing: error 2, as a wrong connection.
        private static bool Send(int hostId, IPEndPoint to, byte kind, int channelId, byte[] buffer, int size, out byte error)
        {
            error = 2;
            if (to == null) return false;
            var packet = new byte[size + 2];
            packet[0] = kind;
            packet[1] = (byte)channelId;
            Array.Copy(buffer, 0, packet, 2, size);
            hosts[hostId].socket.Send(packet, packet.Length, to);
            error = 0;
            return true;
        }
    }
}
