/*
 * Checks that starting a round loads the embedded model, textures and scream, and that the audio
 * helpers in AudioLoader behave as the rest of the game expects. Peak and Clip are small helpers
 * that the audio tests share. Clip builds a mono clip from raw samples, and Peak reads the largest
 * absolute sample of any clip. Together they let each test build a known signal, run it through
 * the loader, and compare levels.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Taldatec.Tests
{
    public class AssetTests : WorldTest
    {
        private static float Peak(AudioClip clip)
        {
            // GetData fills interleaved frames, so the buffer needs samples times channels
            // entries. Max throws on an empty clip.
            float[] data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            return data.Max(Math.Abs);
        }

        private static AudioClip Clip(float[] samples, int rate)
        {
            // One channel and no streaming, so each array entry is one frame and the clip is as
            // long as the array.
            AudioClip clip = AudioClip.Create("test", samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        [Fact]
        public void Load_ReadsTheEmbeddedAssetsAndSplitsTheAmplifiedScreamIntoVoices()
        {
            StartRound();

            Assert.Equal(new[] { "Skin", "Clothes", "Shoes" }, TaldatecAssets.Model.Materials);
            Assert.Equal(8, TaldatecAssets.SkinTex.width);
            Assert.Equal(8, TaldatecAssets.ShoesTex.height);
            byte[] wav;
            using (MemoryStream ms = new MemoryStream())
            {
                // The raw embedded WAV is decoded again here with no gain, to give the baseline
                // that the amplified scream is measured against.
                typeof(Plugin).Assembly.GetManifestResourceStream("Taldatec.scream.wav").CopyTo(ms);
                wav = ms.ToArray();
            }
            float raw = Peak(AudioLoader.LoadWav(wav, "raw"));
            // VoiceVolume 2 doubles the level, and the limiter keeps it under full scale.
            Assert.InRange(Peak(TaldatecAssets.Scream), raw + 0.05f, 1f);
            Assert.Equal(4, TaldatecAssets.Voices.Count);
            // LoudestVoice must be the voice with the highest peak, not merely any one of them.
            Assert.Equal(TaldatecAssets.Voices.Max(Peak), Peak(TaldatecAssets.LoudestVoice));
            Assert.True(TaldatecAssets.Crunches.Count >= 3);
        }

        [Fact]
        public void ModelLoader_RefusesAWrongMagicOrVersion()
        {
            // The first header has the wrong magic and the second has the right magic with version
            // 2. Both must throw before any more data is read.
            Assert.Throws<InvalidDataException>(() => ModelLoader.Load(new MemoryStream(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 1, 0, 0, 0 })));
            Assert.Throws<InvalidDataException>(() => ModelLoader.Load(new MemoryStream(new byte[] { (byte)'T', (byte)'L', (byte)'D', (byte)'M', 2, 0, 0, 0 })));
        }

        [Fact]
        public void SplitBySilence_DropsPiecesShorterThanTheMinimumAndKeepsOneRunningToTheEnd()
        {
            const int rate = 1000;
            // 0.5 s loud, 0.3 s quiet, 0.1 s loud, 0.3 s quiet, 0.5 s loud to the end.
            float[] samples = Enumerable.Range(0, 1700).Select(i =>
                i < 500 || (i >= 800 && i < 900) || i >= 1200 ? (i % 2 == 0 ? 0.8f : -0.8f) : 0f).ToArray();

            // The loud runs are 0–500, 800–900 and 1200–1700. The 0.1 s burst is shorter than
            // 0.35, so it is dropped even with its margins.
            var pieces = AudioLoader.SplitBySilence(Clip(samples, rate), 0.35f);

            Assert.Equal(2, pieces.Count);
            // One 50 ms window of margin each side, clamped at the clip's ends.
            Assert.Equal(550, pieces[0].samples);
            Assert.Equal(550, pieces[1].samples);
        }

        [Fact]
        public void Amplify_LeavesGainOneAloneAndLimitsBelowFullScale()
        {
            AudioClip clip = Clip(new[] { 0.5f, -0.3f }, 1000);
            // With a gain of 1 the data must stay as it is, so the peak remains exactly 0.5.
            AudioLoader.Amplify(clip, 1f);
            Assert.Equal(0.5f, Peak(clip));

            // A gain of 4 would give 2.0 and -1.2. The limiter must pull both inside full scale
            // while keeping their signs, and the louder sample lands closer to 1.
            AudioLoader.Amplify(clip, 4f);
            float[] data = new float[2];
            clip.GetData(data, 0);
            Assert.InRange(data[0], 0.99f, 0.99999f);
            Assert.InRange(data[1], -0.99999f, -0.9f);
        }
    }
}
