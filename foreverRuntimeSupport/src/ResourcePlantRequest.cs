using System;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport;

/// <summary>A request to plant a resource species at a world position; Id makes a resend idempotent.</summary>
public sealed class ResourcePlantRequest
{
    public Guid Id { get; set; }
    public string Species { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    /// <summary>Id (16 bytes), species (BinaryWriter string, UTF-8), X, Y, Z (float32), little-endian.</summary>
    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(Id.ToByteArray());
            writer.Write(Species ?? "");
            writer.Write(X); writer.Write(Y); writer.Write(Z);
        }
        return stream.ToArray();
    }
}
