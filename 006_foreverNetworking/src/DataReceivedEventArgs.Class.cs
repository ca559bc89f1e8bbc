/*
 * Pairs received bytes with the sending IP endpoint for event handlers.
 */
using System;
using System.Net;

namespace forever.Networking
{
    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }
        public IPEndPoint EndPoint { get; private set; }

        public DataReceivedEventArgs(byte[] data, IPEndPoint endPoint)
        {
            // The array reference is kept, not copied.
            Data = data;
            EndPoint = endPoint;
        }
    }
}
