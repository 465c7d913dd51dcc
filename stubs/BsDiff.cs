// Stand-in for the BsDiff NuGet package (not served here): applies BSDIFF40 patches, as made by
// bsdiff 4.x, with the one call PatchApplier makes. BZip2 comes from SharpZipLib.
using ICSharpCode.SharpZipLib.BZip2;

namespace BsDiff;

public static class BinaryPatch
{
    private const int HeaderSize = 32;

    /// <summary>
    /// Writes the new file to output from the old file in input (seekable) and a BSDIFF40 patch.
    /// openPatchStream is called once for each of the patch's three compressed blocks.
    /// </summary>
    public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
    {
        byte[] header = new byte[HeaderSize];
        using (Stream patch = openPatchStream())
        {
            ReadExactly(patch, header, HeaderSize);
        }
        if (System.Text.Encoding.ASCII.GetString(header, 0, 8) != "BSDIFF40")
            throw new InvalidDataException("Not a BSDIFF40 patch.");
        long controlLength = ReadOffset(header, 8);
        long diffLength = ReadOffset(header, 16);
        long newSize = ReadOffset(header, 24);
        if (controlLength < 0 || diffLength < 0 || newSize < 0)
            throw new InvalidDataException("Corrupt patch header.");

        using Stream control = OpenBlock(openPatchStream, HeaderSize);
        using Stream diff = OpenBlock(openPatchStream, HeaderSize + controlLength);
        using Stream extra = OpenBlock(openPatchStream, HeaderSize + controlLength + diffLength);

        byte[] triple = new byte[24];
        byte[] buffer = new byte[65536];
        byte[] oldBuffer = new byte[65536];
        long oldLength = input.Length;
        long oldPos = 0, newPos = 0;
        while (newPos < newSize)
        {
            // Each control triple: add x diff bytes to old bytes, copy y extra bytes, seek old by z.
            ReadExactly(control, triple, 24);
            long addLength = ReadOffset(triple, 0);
            long copyLength = ReadOffset(triple, 8);
            long seek = ReadOffset(triple, 16);
            if (addLength < 0 || copyLength < 0 || newPos + addLength + copyLength > newSize)
                throw new InvalidDataException("Corrupt patch control block.");

            for (long done = 0; done < addLength;)
            {
                int count = (int)Math.Min(buffer.Length, addLength - done);
                ReadExactly(diff, buffer, count);
                Array.Clear(oldBuffer, 0, count);
                // Old bytes outside the old file count as missing and add nothing.
                long from = Math.Max(oldPos, 0), to = Math.Min(oldPos + count, oldLength);
                if (from < to)
                {
                    input.Position = from;
                    ReadExactly(input, oldBuffer, (int)(to - from), (int)(from - oldPos));
                }
                for (int i = 0; i < count; i++)
                    buffer[i] += oldBuffer[i];
                output.Write(buffer, 0, count);
                done += count;
                oldPos += count;
            }
            newPos += addLength;

            for (long done = 0; done < copyLength;)
            {
                int count = (int)Math.Min(buffer.Length, copyLength - done);
                ReadExactly(extra, buffer, count);
                output.Write(buffer, 0, count);
                done += count;
            }
            newPos += copyLength;
            oldPos += seek;
        }
    }

    private static Stream OpenBlock(Func<Stream> openPatchStream, long offset)
    {
        Stream patch = openPatchStream();
        patch.Seek(offset, SeekOrigin.Begin);
        return new BZip2InputStream(patch);
    }

    // An 8-byte number: little-endian magnitude with the sign in the top bit of the last byte.
    private static long ReadOffset(byte[] bytes, int offset)
    {
        long value = bytes[offset + 7] & 0x7F;
        for (int i = 6; i >= 0; i--)
            value = (value << 8) | bytes[offset + i];
        return (bytes[offset + 7] & 0x80) != 0 ? -value : value;
    }

    private static void ReadExactly(Stream stream, byte[] buffer, int count, int offset = 0)
    {
        for (int read = 0; read < count;)
        {
            int n = stream.Read(buffer, offset + read, count - read);
            if (n <= 0)
                throw new EndOfStreamException("The patch ends early.");
            read += n;
        }
    }
}
