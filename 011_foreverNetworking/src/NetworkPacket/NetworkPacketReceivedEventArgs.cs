/*
 * Carries one received NetworkPacket to event handlers; the constructor sets it once and does not
 * reject null.
 */
using System;

namespace forever.Networking.NetworkPacket
{
    public class NetworkPacketReceivedEventArgs : EventArgs
    {
        public NetworkPacket Packet { get; }

        public NetworkPacketReceivedEventArgs(NetworkPacket packet) { Packet = packet; }
    }
}
