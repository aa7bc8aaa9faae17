/*
 * Strips the video from an Ogg file that interleaves a Theora stream with a Vorbis stream, leaving
 * only the Vorbis pages. PageAt walks pages from offset 0: it checks each capture pattern and sums
 * the page's lacing table to get the page length. FindStreams uses the same walk to take the
 * Vorbis serial from the first identification packet and to note whether any Theora one appears.
 * LooksMuxed answers that question from a file's first 64 KiB, and VorbisOnly copies out the pages
 * whose serial matches.
 */
namespace CustomSong;

/// <summary>
/// Keeps only the Vorbis stream of an Ogg file that also carries a Theora video stream.
/// </summary>
internal static class OggDemux
{
    private const int PageHeader = 27;
    private const int InspectBytes = 65536;

    internal static bool LooksMuxed(string path)
    {
        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // At most 64 KiB is read, so a Theora header placed further in is not seen; a short
            // read trims the array so the page walk sees only bytes actually read.
            int wanted = (int)Math.Min(stream.Length, InspectBytes);
            byte[] head = new byte[wanted];
            int read = stream.Read(head, 0, wanted);
            if (read < wanted)
            {
                Array.Resize(ref head, read);
            }
            return LooksMuxed(head);
        }
        catch (Exception)
        {
            // Any I/O failure, such as a missing or locked file, reports the file as not muxed.
            return false;
        }
    }

    internal static byte[]? VorbisOnly(byte[] bytes, out string? reason)
    {
        reason = null;
        if (!IsOgg(bytes)) return bytes;
        if (!FindStreams(bytes, out uint vorbisSerial, out bool theora)) return bytes;
        // Anything that is not a Vorbis-plus-Theora file comes back as the same array, untouched;
        // a Vorbis serial of zero counts as none found.
        if (!theora || vorbisSerial == 0) return bytes;

        using MemoryStream kept = new MemoryStream(bytes.Length);
        int at = 0;
        // The walk stops at the first page that is truncated or lacks the capture pattern, so any
        // bytes after it are dropped.
        while (PageAt(bytes, at, out int length, out uint serial))
        {
            if (serial == vorbisSerial)
            {
                kept.Write(bytes, at, length);
            }
            at += length;
        }

        if (kept.Length == 0)
        {
            reason = "OggDemux found no Vorbis pages to keep";
            return null;
        }
        return kept.ToArray();
    }

    private static bool LooksMuxed(byte[] bytes)
    {
        if (!IsOgg(bytes)) return false;
        return FindStreams(bytes, out uint vorbisSerial, out bool theora) && vorbisSerial != 0 && theora;
    }

    private static bool FindStreams(byte[] bytes, out uint vorbisSerial, out bool theora)
    {
        vorbisSerial = 0;
        theora = false;
        int at = 0;
        while (PageAt(bytes, at, out int length, out uint serial))
        {
            int payload = PayloadAt(bytes, at);
            // At least 7 payload bytes are needed: one packet-type byte plus the six letters of
            // the codec name.
            if (length - (payload - at) >= 7)
            {
                // Only the first Vorbis identification packet sets the serial, so pages of any
                // second Vorbis stream are not kept.
                if (bytes[payload] == 0x01 && Match(bytes, payload + 1, "vorbis") && vorbisSerial == 0)
                {
                    vorbisSerial = serial;
                }
                else if (bytes[payload] == 0x80 && Match(bytes, payload + 1, "theora"))
                {
                    theora = true;
                }
            }
            at += length;
        }
        return vorbisSerial != 0;
    }

    private static bool Match(byte[] bytes, int at, string text)
    {
        if (at + text.Length > bytes.Length) return false;
        for (int i = 0; i < text.Length; i++)
        {
            if (bytes[at + i] != text[i]) return false;
        }
        return true;
    }

    private static bool IsOgg(byte[] bytes)
    {
        return bytes != null && bytes.Length >= PageHeader
            && bytes[0] == (byte)'O' && bytes[1] == (byte)'g' && bytes[2] == (byte)'g' && bytes[3] == (byte)'S';
    }

    private static bool PageAt(byte[] bytes, int at, out int length, out uint serial)
    {
        length = 0;
        serial = 0;
        if (bytes == null || at < 0 || at + PageHeader > bytes.Length) return false;
        if (bytes[at] != (byte)'O' || bytes[at + 1] != (byte)'g' || bytes[at + 2] != (byte)'g' || bytes[at + 3] != (byte)'S')
        {
            return false;
        }

        // The serial is read little-endian from header bytes 14 to 17, and byte 26 holds the count
        // of lacing values.
        serial = bytes[at + 14] | (uint)bytes[at + 15] << 8 | (uint)bytes[at + 16] << 16 | (uint)bytes[at + 17] << 24;
        int segments = bytes[at + 26];
        if (at + PageHeader + segments > bytes.Length) return false;

        int body = 0;
        for (int i = 0; i < segments; i++)
        {
            body += bytes[at + PageHeader + i];
        }
        // For example, 2 segments of 255 and 10 bytes give 27 + 2 + 265 = 294 bytes.
        length = PageHeader + segments + body;
        return at + length <= bytes.Length;
    }

    private static int PayloadAt(byte[] bytes, int at)
    {
        // Assumes PageAt has already checked that this page's header and segment table lie inside
        // the buffer.
        int segments = bytes[at + 26];
        return at + PageHeader + segments;
    }
}
