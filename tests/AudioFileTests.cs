/*
 * Tests the WAV decoder against small files built byte by byte, covering each supported sample
 * format, odd chunk layouts and malformed headers. It also tests how scream files are found on
 * disk. Wav writes the fixtures and LoadWav reads them back. LoadFirst and round start search
 * folders for ogg, wav and mp3 files, using copies of prepared tones from the Data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace Taldatec.Tests
{
    public class AudioFileTests : WorldTest
    {
        /// <summary>
        /// This folder sits beside the test binaries and holds the tone.ogg and tone.mp3 fixtures
        /// used by the search tests.
        /// </summary>
        private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "Data");

        /// <summary>A RIFF/WAVE file: a fmt chunk, optional other chunk, then data.</summary>
        private static byte[] Wav(int format, int bits, byte[] data, byte[] otherChunk = null, uint? dataSize = null, int rate = 8000)
        {
            // The file is laid out as the 12-byte RIFF header, the fmt chunk, an optional extra
            // chunk, then the data chunk. For a plain fmt chunk this puts the data tag at offset
            // 36.
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is left as 0, so the loader must not depend on it.
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The extensible format needs a 40-byte fmt body, while the other formats use 16
            // bytes.
            w.Write(format == 0xFFFE ? 40 : 16);
            w.Write((ushort)format);
            w.Write((ushort)1);
            w.Write(rate);
            // For one channel, the byte rate is rate times bytes per sample. At 8000 Hz and 16
            // bits that is 16000.
            w.Write(rate * bits / 8);
            w.Write((ushort)(bits / 8));
            w.Write((ushort)bits);
            if (format == 0xFFFE)
            {
                // cbSize, valid bits, channel mask, then the sub-format GUID whose first two bytes are PCM's 1.
                w.Write((ushort)22);
                w.Write((ushort)bits);
                w.Write(4);
                w.Write(new Guid("00000001-0000-0010-8000-00aa00389b71").ToByteArray());
            }
            if (otherChunk != null) w.Write(otherChunk);
            w.Write(Encoding.ASCII.GetBytes("data"));
            // Passing 0xFFFFFFFF as the data size mimics a streamed file whose size was never
            // filled in. The loader must then read only the bytes that are actually present.
            w.Write(dataSize ?? (uint)data.Length);
            w.Write(data);
            return ms.ToArray();
        }

        [Theory]
        [InlineData("pcm8", 1, 8, new byte[] { 192, 64 })]
        [InlineData("pcm16", 1, 16, new byte[] { 0x00, 0x40, 0x00, 0xC0 })]
        [InlineData("pcm24", 1, 24, new byte[] { 0x00, 0x00, 0x40, 0x00, 0x00, 0xC0 })]
        [InlineData("pcm32", 1, 32, new byte[] { 0, 0, 0, 0x40, 0, 0, 0, 0xC0 })]
        [InlineData("float", 3, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0, 0xBF })]
        [InlineData("extensible", 0xFFFE, 16, new byte[] { 0x00, 0x40, 0x00, 0xC0 })]
        [InlineData("odd chunk", 1, 16, new byte[] { 0x00, 0x40, 0x00, 0xC0 })]
        [InlineData("ffmpeg size", 1, 16, new byte[] { 0x00, 0x40, 0x00, 0xC0 })]
        public void LoadWav_ReadsHalfScaleUpAndDown(string kind, int format, int bits, byte[] data)
        {
            // This LIST chunk declares 3 bytes and is followed by a pad byte. The loader has to
            // round odd sizes up to even to find the data chunk, skipping 8 + 3 + 1 = 12 bytes.
            byte[] odd = kind == "odd chunk" ? new byte[] { (byte)'L', (byte)'I', (byte)'S', (byte)'T', 3, 0, 0, 0, 1, 2, 3, 0 } : null;
            uint? size = kind == "ffmpeg size" ? 0xFFFFFFFF : (uint?)null;

            // The 40 extra zero bytes make the expected sample count depend on the bit depth.
            AudioClip clip = AudioLoader.LoadWav(Wav(format, bits, data.Concat(new byte[40]).ToArray(), odd, size), "w");

            float[] samples = new float[clip.samples];
            clip.GetData(samples, 0);
            Assert.Equal(8000, clip.frequency);
            // At 16 bits, 40 bytes hold 20 more samples, for 22 in all. At 24 bits, integer
            // division gives 13 more, for 15, so a partial trailing sample is not counted.
            Assert.Equal(2 + 40 * 8 / bits, clip.samples);
            // Each case encodes half scale up and then down. For 8 bits that is unsigned 192 and
            // 64 around 128, and for 16 bits it is 0x4000 over 32768.
            Assert.Equal(0.5f, samples[0]);
            Assert.Equal(-0.5f, samples[1]);
        }

        [Fact]
        public void LoadWav_RefusesWhatItCannotRead()
        {
            byte[] good = Wav(1, 16, new byte[40]);
            byte[] notWave = (byte[])good.Clone();
            // Offset 8 holds the WAVE tag.
            notWave[8] = (byte)'X';
            byte[] noData = (byte[])good.Clone();
            // Offset 36 is the data tag, at 12 + 8 + 16.
            noData[36] = (byte)'x';
            byte[] noFmt = (byte[])good.Clone();
            // Offset 12 is the fmt tag, so changing it leaves the file with no format chunk.
            noFmt[12] = (byte)'x';

            Assert.Throws<InvalidDataException>(() => AudioLoader.LoadWav(notWave, "w"));
            Assert.Throws<InvalidDataException>(() => AudioLoader.LoadWav(noData, "w"));
            Assert.Throws<InvalidDataException>(() => AudioLoader.LoadWav(noFmt, "w"));
            // Format 2 and 12-bit PCM must be refused rather than guessed at.
            Assert.Throws<InvalidDataException>(() => AudioLoader.LoadWav(Wav(2, 4, new byte[40]), "w"));
            Assert.Throws<InvalidDataException>(() => AudioLoader.LoadWav(Wav(1, 12, new byte[40]), "w"));
        }

        [Fact]
        public void Start_UsesAScreamInASubfolderOfThePluginFolder()
        {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "sounds");
            Directory.CreateDirectory(folder);
            // The name Scream.OGG checks that both the base name and the extension match without
            // regard to case.
            File.Copy(Path.Combine(Data, "tone.ogg"), Path.Combine(folder, "Scream.OGG"), true);
            try
            {
                StartRound();
            }
            finally
            {
                // The folder is removed in finally, so later rounds go back to the embedded scream
                // even if the start fails.
                Directory.Delete(folder, true);
            }

            Assert.Equal("Scream", TaldatecAssets.Scream.name);
            Assert.Equal(22050, TaldatecAssets.Scream.frequency);
            Assert.Single(TaldatecAssets.Voices);
        }

        [Fact]
        public void LoadFirst_TakesOggBeforeWavBeforeMp3AndFallsThroughABrokenFile()
        {
            StartRound();
            string dir = Directory.CreateTempSubdirectory("sounds").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "a"));
            File.Copy(Path.Combine(Data, "tone.mp3"), Path.Combine(dir, "scream.mp3"));
            // Only the MP3 exists at this point, so its 44100 Hz rate is returned.
            Assert.Equal(44100, AudioLoader.LoadFirst(dir, "scream").frequency);

            // A WAV in a subfolder, named in capitals, must be found and must win over the MP3.
            File.WriteAllBytes(Path.Combine(dir, "a", "SCREAM.wav"), Wav(1, 16, new byte[800]));
            Assert.Equal(8000, AudioLoader.LoadFirst(dir, "scream").frequency);

            File.Copy(Path.Combine(Data, "tone.ogg"), Path.Combine(dir, "scream.ogg"));
            Assert.Equal(22050, AudioLoader.LoadFirst(dir, "scream").frequency);

            // A broken OGG is still the first choice, but when it fails to load the search falls
            // back to the WAV rather than throwing.
            File.WriteAllText(Path.Combine(dir, "scream.ogg"), "not audio");
            Assert.Equal(8000, AudioLoader.LoadFirst(dir, "scream").frequency);
            // With no matching file at all, the result is null.
            Assert.Null(AudioLoader.LoadFirst(dir, "growl"));
        }
    }
}
