using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using forever.Goap.Protocol;

namespace forever.Goap.Hosting;

/// <summary>One connected goap-gateway/worker node with read and write threads.</summary>
public sealed class AgentChannel : IDisposable
{
    /// <summary>The maximum queued outbound frames per connection (overflow → disconnect).</summary>
    public const int MaxQueuedFrames = 512;

    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly BlockingCollection<(MessageType Type, byte[] Frame)> outgoing = new();
    private readonly Action<AgentChannel, AgentMessage> onMessage;
    private readonly Action<AgentChannel, Exception?> onClosed;
    private Thread? reader, writer;
    private int closed;
    /// <summary>
    /// Counters are written from the worker threads and read through Interlocked, so they can be
    /// read from any thread.
    /// </summary>
    private long sentFrames, receivedFrames, droppedFrames, sentBytes;

    /// <summary>Creates a channel around an accepted TCP connection.</summary>
    public AgentChannel(TcpClient client, Action<AgentChannel, AgentMessage> onMessage,
        Action<AgentChannel, Exception?> onClosed)
    {
        this.client = client;
        this.onMessage = onMessage;
        this.onClosed = onClosed;
        // Disables Nagle batching so small frames are sent without delay.
        client.NoDelay = true;
        stream = client.GetStream();
        Remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
    }

    /// <summary>Gets the remote endpoint description.</summary>
    public string Remote { get; }
    /// <summary>Gets the frames written by this channel.</summary>
    public long SentFrames => Interlocked.Read(ref sentFrames);
    /// <summary>Gets the frames read by this channel.</summary>
    public long ReceivedFrames => Interlocked.Read(ref receivedFrames);
    /// <summary>Gets the droppable best-effort frames discarded under backpressure.</summary>
    public long DroppedFrames => Interlocked.Read(ref droppedFrames);
    /// <summary>Gets the frame bytes written by this channel.</summary>
    public long SentBytes => Interlocked.Read(ref sentBytes);
    /// <summary>Gets the frames waiting in the outbound queue.</summary>
    public int QueuedFrames => outgoing.Count;
    /// <summary>Gets whether this channel has been closed.</summary>
    public bool IsClosed => Volatile.Read(ref closed) != 0;
    /// <summary>Gets or sets caller-defined state attached to this channel.</summary>
    public object? Tag { get; set; }

    /// <summary>Starts the dedicated read and write threads.</summary>
    public void Start(string name)
    {
        // Background threads do not keep the process alive after the host exits.
        reader = new Thread(ReadLoop) { IsBackground = true, Name = name + "-read" };
        writer = new Thread(WriteLoop) { IsBackground = true, Name = name + "-write" };
        reader.Start();
        writer.Start();
    }

    /// <summary>Queues one message; the write thread frames and transmits it.</summary>
    public void Send(AgentMessage message)
    {
        if (IsClosed) return;
        // Partition ticks are dropped once the queue is half full (256 of 512), so they never push
        // the queue toward the overflow close.
        if (message.Type == MessageType.PartitionTick && outgoing.Count >= MaxQueuedFrames / 2)
        {
            Interlocked.Increment(ref droppedFrames);
            return;
        }
        // Any other message arriving at the full limit closes the connection instead of being
        // dropped.
        if (outgoing.Count >= MaxQueuedFrames)
        {
            Close(new IOException("Agent channel send queue overflow."));
            return;
        }
        // Add throws InvalidOperationException once Close has completed the queue, so a send that
        // races a close is discarded.
        try
        {
            outgoing.Add((message.Type, AgentProtocol.Encode(message)));
        }
        catch (InvalidOperationException) { }
    }

    private void ReadLoop()
    {
        try
        {
            while (!IsClosed)
            {
                var message = AgentProtocol.Read(stream);
                // Null means the peer ended the stream, which is reported as a normal close.
                if (message is null) break;
                Interlocked.Increment(ref receivedFrames);
                // Handlers run on the read thread, so a slow handler stalls reading. A handler
                // exception closes the channel.
                onMessage(this, message);
            }
            Close(null);
        }
        catch (Exception ex)
        {
            Close(ex);
        }
    }

    private void WriteLoop()
    {
        try
        {
            // The loop ends once Close calls CompleteAdding and the queue drains. A write after
            // the socket closes throws and leads back into Close.
            foreach (var item in outgoing.GetConsumingEnumerable())
            {
                var frame = item.Frame;
                stream.Write(frame, 0, frame.Length);
                Interlocked.Increment(ref sentFrames);
                Interlocked.Add(ref sentBytes, frame.Length);
            }
        }
        catch (Exception ex)
        {
            Close(ex);
        }
    }

    /// <summary>Closes the socket and completes the outbound queue.</summary>
    public void Close(Exception? reason = null)
    {
        // Read, write and Send can all call Close; the exchange lets only the first call run
        // teardown and onClosed.
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        outgoing.CompleteAdding();
        try { client.Close(); } catch { }
        // End-of-stream and disposed-socket errors are reported as a normal close (null). Callback
        // exceptions are swallowed.
        try { onClosed(this, reason is EndOfStreamException or ObjectDisposedException ? null : reason); }
        catch { }
    }

    /// <summary>Closes this channel.</summary>
    public void Dispose() => Close();
}
