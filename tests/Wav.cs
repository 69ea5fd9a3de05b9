/*
 * Builds in-memory RIFF/WAVE files for the tests. Format and Data each produce a chunk through
 * Chunk, Riff wraps any chunks in the RIFF header, and Write saves a one-format, one-data file to
 * disk. Integers are written with BitConverter, so the fields follow the machine's byte order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RedactedLootBug.Tests
{
    // Builds RIFF/WAVE bytes from chunks, so each test states only the part it is about.
    internal static class Wav
    {
        public static byte[] Riff(params byte[][] chunks)
        {
            byte[] body = Concat(chunks);
            // The RIFF size counts the four WAVE bytes plus all chunks, but not the eight-byte
            // RIFF id and size field.
            return Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes(4 + body.Length), Encoding.ASCII.GetBytes("WAVE"), body);
        }

        // The declared size is the payload's unless given; an odd size gets its pad byte.
        public static byte[] Chunk(string id, byte[] payload, int? declaredSize = null)
        {
            // The pad depends only on the payload length, never on declaredSize, and is not
            // counted in the declared size: a three-byte payload gets one pad byte, a four-byte
            // one gets none.
            byte[] pad = new byte[payload.Length & 1];
            return Concat(Encoding.ASCII.GetBytes(id), BitConverter.GetBytes(declaredSize ?? payload.Length), payload, pad);
        }

        public static byte[] Format(int channels, int rate, short bits = 16)
        {
            // Bytes per frame: two channels at 16 bits give 4, so the byte rate at 8000 Hz is
            // 32000.
            short blockAlign = (short)(channels * bits / 8);
            // The leading 1 is the WAVE format tag for integer PCM.
            return Chunk("fmt ", Concat(BitConverter.GetBytes((short)1), BitConverter.GetBytes((short)channels), BitConverter.GetBytes(rate),
                BitConverter.GetBytes(rate * blockAlign), BitConverter.GetBytes(blockAlign), BitConverter.GetBytes(bits)));
        }

        public static byte[] Data(params short[] samples)
        {
            // Each short becomes two bytes in the order given, so callers pass samples already
            // interleaved by channel.
            return Chunk("data", samples.SelectMany(BitConverter.GetBytes).ToArray());
        }

        public static void Write(string path, int channels, int rate, params short[] samples)
        {
            File.WriteAllBytes(path, Riff(Format(channels, rate), Data(samples)));
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
