/*
 * Checks PcmWaveReader.Read against RIFF/WAVE bytes built with the Wav helper. One well-formed
 * stereo file with an unknown chunk before the data must decode to the expected format and scaled
 * samples. Each malformed case must throw InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RedactedLootBug.Tests
{
    public class PcmWaveReaderTests
    {
        [Fact]
        public void ReadsInterleavedSamplesPastAnOddSizedUnknownChunk()
        {
            // The three-byte LIST chunk carries a pad byte, so the reader must skip four bytes,
            // not three, to find the data chunk holding two stereo frames.
            byte[] bytes = Wav.Riff(Wav.Format(2, 8000), Wav.Chunk("LIST", new byte[] { 1, 2, 3 }), Wav.Data(0, 16384, -32768, 32767));

            PcmWaveData wave = PcmWaveReader.Read(bytes);

            Assert.Equal(2, wave.Channels);
            Assert.Equal(8000, wave.SampleRate);
            Assert.Equal(2, wave.Frames);
            // Samples scale by 1/32768: 16384 gives 0.5, -32768 gives -1, and 32767 stays just
            // under 1.
            Assert.Equal(new[] { 0f, 0.5f, -1f, 32767f / 32768f }, wave.Samples);
        }

        public static IEnumerable<object[]> Malformed()
        {
            byte[] notWave = Wav.Riff(Wav.Format(1, 8000), Wav.Data(1));
            // Offset 8 is the first byte of the WAVE form type, after RIFF and its four-byte size.
            notWave[8] = (byte)'A';
            yield return new object[] { "not RIFF/WAVE", notWave };
            yield return new object[] { "8-bit PCM", Wav.Riff(Wav.Format(1, 8000, bits: 8), Wav.Data(1)) };
            // The data chunk declares eight bytes but holds four, so it claims to run past the
            // RIFF end.
            yield return new object[] { "chunk past the RIFF end", Wav.Riff(Wav.Format(1, 8000), Wav.Chunk("data", new byte[4], 8)) };
            // Three 16-bit samples over two channels leave half a frame.
            yield return new object[] { "partial frame", Wav.Riff(Wav.Format(2, 8000), Wav.Data(1, 2, 3)) };
            yield return new object[] { "no data chunk", Wav.Riff(Wav.Format(1, 8000)) };
        }

        [Theory]
        [MemberData(nameof(Malformed))]
        public void RejectsMalformedInput(string problem, byte[] bytes)
        {
            // The name only labels the case in the test report.
            _ = problem;
            Assert.Throws<InvalidDataException>(() => PcmWaveReader.Read(bytes));
        }
    }
}
