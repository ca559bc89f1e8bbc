/*
 * Start binds a UdpClient and starts a background thread that blocks in Receive and raises
 * UdpDataReceived with each datagram and its sender. Stop clears the running flag and closes the
 * socket, which makes the blocked Receive throw and ends the loop. Send uses the same socket, so
 * it needs Start to have run first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace forever.Networking.UdpServer
{
    /// <summary>A UDP socket bound to one local address/port; a background loop raises UdpDataReceived per datagram.</summary>
    public class UdpServer
    {
        private readonly IPEndPoint localEndPoint;
        private UdpClient socket;
        /// <summary>
        /// Written by Start and Stop on caller threads and read by the receive thread.
        /// </summary>
        private volatile bool running;

        public event EventHandler<DataReceivedEventArgs> UdpDataReceived;

        public UdpServer(IPAddress bindAddress, int port)
        {
            localEndPoint = new IPEndPoint(bindAddress, port);
        }

        public void Start()
        {
            socket = new UdpClient(localEndPoint);
            running = true;
            // A background thread does not keep the process alive.
            new Thread(ReceiveLoop) { IsBackground = true, Name = "UdpServer receive" }.Start();
        }

        public void Stop()
        {
            running = false;
            socket?.Close();
        }

        public void Send(byte[] data, IPEndPoint target)
        {
            socket.Send(data, data.Length, target);
        }

        private void ReceiveLoop()
        {
            // The loop keeps the socket it started with, even if a later Start replaces the field.
            var s = socket;
            while (running)
            {
                // ConnectionReset is ignored only while running. Any other exception ends the
                // loop, including the one Receive raises after Stop closes the socket and any
                // exception thrown by a handler.
                try
                {
                    // A placeholder of the bound address family; Receive overwrites it with the
                    // sender's endpoint.
                    var remote = new IPEndPoint(localEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    var data = s.Receive(ref remote);
                    // Handlers run on the receive thread, so a slow handler delays the next
                    // Receive.
                    UdpDataReceived?.Invoke(this, new DataReceivedEventArgs(data, remote));
                }
                // An ICMP "port unreachable" from an earlier send surfaces as ConnectionReset; the socket stays usable.
                catch (SocketException e) when (running && e.SocketErrorCode == SocketError.ConnectionReset) { }
                catch (Exception) { return; }
            }
        }
    }
}
