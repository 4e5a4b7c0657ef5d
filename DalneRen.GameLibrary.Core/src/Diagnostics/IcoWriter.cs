namespace DalneRen.GameLibrary.Core.Diagnostics;

/// <summary>
/// Builds a multi-resolution Windows .ico from pre-encoded 32-bit frames,
/// embedded as given.
/// </summary>
public static class IcoWriter
{
    public static byte[] Build(IReadOnlyList<(int Size, byte[] BitmapData)> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        if (frames.Count == 0)
        {
            throw new ArgumentException("An .ico needs at least one frame.", nameof(frames));
        }

        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);

        // ICONDIR
        writer.Write((ushort)0);         // reserved
        writer.Write((ushort)1);         // type: 1 = icon
        // A count above 65535 wraps in this ushort field.
        writer.Write((ushort)frames.Count);

        // Every directory entry is 16 bytes, so image data starts right after them.
        const int dirEntrySize = 16;
        const int headerSize = 6;
        // The directory is a 6-byte header plus 16 bytes per frame. With 3 frames, the first image
        // starts at 6 + 48 = 54.
        int offset = headerSize + dirEntrySize * frames.Count;

        foreach ((int size, byte[] data) in frames)
        {
            // The size field is one byte, so 256 is written as 0. Any size above 255 also becomes
            // 0 and reads back as 256.
            byte dimension = (byte)(size >= 256 ? 0 : size);

            writer.Write(dimension);   // width  (0 means 256)
            writer.Write(dimension);   // height
            writer.Write((byte)0);     // color count
            writer.Write((byte)0);     // reserved
            writer.Write((ushort)1);   // color planes
            writer.Write((ushort)32);  // bits per pixel
            writer.Write(data.Length);
            writer.Write(offset);
            offset += data.Length;
        }

        // Image data must be written in the same order as the directory entries, or the stored
        // offsets point at the wrong frames.
        foreach ((_, byte[] data) in frames)
        {
            writer.Write(data);
        }

        writer.Flush();
        return stream.ToArray();
    }
}
