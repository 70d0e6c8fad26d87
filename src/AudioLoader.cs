/*
 * Loads, cuts, generates and rescales Unity AudioClips. LoadFirst lists a folder tree once, then
 * tries each supported extension in priority order: WAV bytes go to LoadWav's own RIFF parser, and
 * other types go to LoadWithUnity, which blocks the calling thread until a file-URI request
 * finishes. LoadFirst reports load failures through Plugin.Log and returns null instead of
 * throwing. SplitBySilence and Amplify work on clips already in memory: splitting builds new
 * clips, while Amplify rewrites the given clip's samples in place. CreateCrunch and CreateSilence
 * build mono 44.1 kHz clips from nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace Taldatec
{
    // Loads mod audio from a sounds folder and its subfolders. A sound is found by its base name
    // (case-insensitive) in any of the supported types, tried in the order .ogg, .wav, .mp3.
    // OGG / MP3 decode through Unity's audio loader; WAV is parsed here. Broken WAV data chunk
    // sizes (ffmpeg writes 0xFFFFFFFF) are clamped to the file length.
    internal static class AudioLoader
    {
        /// <summary>
        /// The order sets the priority: if both a .ogg and a .wav share the base name, the .wav is
        /// only tried when the .ogg fails to load or yields no clip.
        /// </summary>
        private static readonly string[] Extensions = { ".ogg", ".wav", ".mp3" };

        // The first usable clip whose base name (case-insensitive) matches, of any supported type.
        public static AudioClip LoadFirst(string dir, string baseName)
        {
            // A null, empty or missing folder returns null without logging.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return null;
            }

            string[] files;
            try
            {
                // The whole tree is listed once so every extension pass filters the same array;
                // one unreadable subfolder makes the whole search fail here.
                files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not search " + dir + " for sounds: " + e.Message);
                return null;
            }

            foreach (string ext in Extensions)
            {
                // When several subfolders hold the same name and type, whichever GetFiles lists
                // first is used and the rest are ignored.
                string file = files.FirstOrDefault(f =>
                    string.Equals(Path.GetFileNameWithoutExtension(f), baseName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase));
                if (file == null)
                {
                    continue;
                }

                try
                {
                    AudioClip clip = ext == ".wav"
                        ? LoadWav(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file))
                        : LoadWithUnity(file, ext == ".mp3" ? AudioType.MPEG : AudioType.OGGVORBIS);
                    // Unity's bool conversion also rejects destroyed clips; a null result or a
                    // logged exception moves on to the next extension.
                    if (clip)
                    {
                        return clip;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Failed to load sound " + file + ": " + e);
                }
            }

            return null;
        }

        private static AudioClip LoadWithUnity(string path, AudioType type)
        {
            // GetFullPath resolves relative paths against the current directory, and Uri turns the
            // result into the absolute file URI the request needs.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri, type))
            {
                var handler = (DownloadHandlerAudioClip)req.downloadHandler;
                handler.streamAudio = false; // whole clip, waited for below
                // Asks Unity for an uncompressed clip instead of one kept compressed in memory.
                handler.compressed = false;

                req.SendWebRequest();

                // The request is polled until it is done, giving up after 15 seconds.
                var sw = Stopwatch.StartNew();
                // This is a busy wait on the calling thread, so the caller stalls for the whole
                // load; the using block still disposes the request on the timeout path.
                while (!req.isDone)
                {
                    if (sw.ElapsedMilliseconds > 15000)
                    {
                        Plugin.Log.LogError("Timed out loading " + path);
                        return null;
                    }
                    System.Threading.Thread.Sleep(1);
                }

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogError("Failed to load " + path + ": " + req.error);
                    return null;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                // A zero-length clip counts as a failure, so LoadFirst falls through to the next
                // type.
                if (!clip || clip.length <= 0f)
                {
                    return null;
                }
                clip.name = Path.GetFileNameWithoutExtension(path);
                return clip;
            }
        }

        // Reads an uncompressed PCM (format 1) or float (format 3) WAV into a clip.
        public static AudioClip LoadWav(byte[] d, string name)
        {
            // 44 bytes is the smallest canonical header; only the two tags are checked and the
            // RIFF size field at offset 4 is ignored.
            if (d.Length < 44 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            {
                throw new InvalidDataException("not a RIFF/WAVE file");
            }

            int format = 0, channels = 0, sampleRate = 0, bits = 0;
            int dataOffset = -1;
            int dataLength = 0;

            // Chunks are walked from offset 12, right after the RIFF header, until fewer than 8
            // bytes remain for a chunk header.
            for (int pos = 12; pos + 8 <= d.Length;)
            {
                string id = Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;

                // Reads the format code, channel count, sample rate and bits per sample at offsets
                // 0, 2, 4 and 14; byte rate and block align are skipped.
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    sampleRate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    // In the extensible layout, the sub-format GUID starts at byte 24 of the chunk
                    // and its first two bytes carry the actual format code; the size check keeps
                    // that read inside the chunk.
                    if (format == 0xFFFE && size >= 26) // WAVE_FORMAT_EXTENSIBLE: the real format follows
                    {
                        format = BitConverter.ToUInt16(d, body + 24);
                    }
                }
                else if (id == "data")
                {
                    dataOffset = body;
                    // Reading the size unsigned keeps the oversized marker positive before
                    // clamping: data body at 44 in a 1044-byte file gives min(4294967295, 1000) =
                    // 1000.
                    dataLength = (int)Math.Min(BitConverter.ToUInt32(d, pos + 4), d.Length - body); // ffmpeg writes 0xFFFFFFFF here
                    // Chunks after data are never read, so a fmt chunk placed after data leaves
                    // channels at 0 and the file is rejected below.
                    break;
                }

                // Chunk bodies are padded to even length, so a 17-byte chunk advances by 8 + 18
                // bytes.
                pos = body + size + (size & 1);
            }

            if (dataOffset < 0 || channels <= 0 || sampleRate <= 0)
            {
                throw new InvalidDataException("missing fmt/data chunk");
            }

            int frameSize;
            int n;
            float[] samples;
            switch (format)
            {
                case 1: // integer PCM
                case 3: // IEEE float
                    // frameSize is bytes per single sample, and samples stays interleaved as
                    // SetData expects: 1000 bytes of 16-bit stereo give frameSize 2, n = 500
                    // values and 250 clip frames.
                    frameSize = bits / 8;
                    n = dataLength / frameSize;
                    samples = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        int o = dataOffset + i * frameSize;
                        switch (bits)
                        {
                            // 8-bit WAV is unsigned around 128, so 0 maps to -1 and 255 to about
                            // 0.992.
                            case 8: samples[i] = (d[o] - 128) / 128f; break;
                            case 16: samples[i] = BitConverter.ToInt16(d, o) / 32768f; break;
                            // Little-endian 24-bit; casting the top byte to sbyte carries the
                            // sign, so bytes FF FF 7F give 8388607, just under 1.0.
                            case 24: samples[i] = ((d[o] | (d[o + 1] << 8) | ((sbyte)d[o + 2] << 16)) / 8388608f); break;
                            // Float data is copied as is; 32-bit integers are scaled by 2^31.
                            case 32: samples[i] = format == 3 ? BitConverter.ToSingle(d, o) : BitConverter.ToInt32(d, o) / 2147483648f; break;
                            default: throw new InvalidDataException("unsupported bit depth " + bits);
                        }
                    }
                    break;

                default:
                    throw new InvalidDataException("unsupported WAV format " + format + " (use PCM, or convert to .ogg)");
            }

            AudioClip clip = AudioClip.Create(name, n / channels, channels, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // Splits a clip at its quiet gaps and returns the loud pieces that last at least minLength
        // seconds, each with a short fade at both ends.
        public static List<AudioClip> SplitBySilence(AudioClip clip, float minLength = 0.35f)
        {
            var result = new List<AudioClip>();
            if (!clip)
            {
                return result;
            }

            int channels = clip.channels;
            int rate = clip.frequency;
            int samples = clip.samples;
            // Holds every channel interleaved, so frame i of channel c sits at i * channels + c.
            var data = new float[samples * channels];
            if (!clip.GetData(data, 0))
            {
                return result;
            }

            // RMS envelope over 50ms windows, with a threshold relative to the loudest window
            int win = Mathf.Max(1, rate / 20);
            // At 44100 Hz a window is 2205 samples; a tail shorter than one window is left out of
            // both the envelope and the pieces.
            int frames = samples / win;
            var rms = new float[frames];
            float peak = 0f;
            for (int f = 0; f < frames; f++)
            {
                double sum = 0.0;
                for (int i = f * win; i < (f + 1) * win; i++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        float x = data[i * channels + c];
                        sum += x * x;
                    }
                }
                rms[f] = (float)Math.Sqrt(sum / (win * channels));
                peak = Mathf.Max(peak, rms[f]);
            }

            // 12% of the loudest window's RMS; a fully silent clip has peak 0, so no window is
            // strictly above it and the list comes back empty.
            float threshold = peak * 0.12f;
            int start = -1;
            // Running one step past the last window closes a loud run that reaches the end of the
            // clip.
            for (int f = 0; f <= frames; f++)
            {
                bool loud = f < frames && rms[f] > threshold;
                if (loud && start < 0)
                {
                    start = f;
                }
                else if (!loud && start >= 0)
                {
                    // At 44100 Hz and the default 0.35 s the bound is 15435 samples, so a run
                    // needs at least 7 windows of 2205.
                    if ((f - start) * win >= minLength * rate)
                    {
                        // One extra window is kept before and after the run, clamped to the
                        // envelope's range, so onsets and tails below the threshold survive.
                        int from = Mathf.Max(0, start - 1) * win;
                        int to = Mathf.Min(frames, f + 1) * win;
                        var piece = new float[(to - from) * channels];
                        Array.Copy(data, from * channels, piece, 0, piece.Length);

                        // soft fade at both ends against clicks
                        int fade = Mathf.Min(piece.Length / channels, rate / 50);
                        for (int i = 0; i < fade; i++)
                        {
                            for (int c = 0; c < channels; c++)
                            {
                                float g = (float)i / fade;
                                piece[i * channels + c] *= g;
                                piece[piece.Length - (i + 1) * channels + c] *= g;
                            }
                        }

                        // Pieces are named after the source clip plus their index in the result
                        // list.
                        AudioClip output = AudioClip.Create(clip.name + "_" + result.Count, to - from, channels, rate, false);
                        output.SetData(piece, 0);
                        result.Add(output);
                    }
                    start = -1;
                }
            }

            return result;
        }

        // A short impact burst made of filtered noise with a fast decay, crackle and a low thud.
        public static AudioClip CreateCrunch(int seed)
        {
            const int rate = 44100;
            // 14112 samples at 44100 Hz is 0.32 s.
            const int n = 14112;

            // A seeded generator lets a given seed rebuild the same burst.
            var rng = new System.Random(seed);
            var data = new float[n];
            float lp = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / rate;

                // sharp attack then quick decay
                float env = Mathf.Exp(-t * 11f);

                // low-pass filtered noise: the body of the crunch
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // A one-pole smoother: each step moves 35% of the way toward the new noise value,
                // which removes the harshest highs.
                lp += (noise - lp) * 0.35f;

                // occasional high-frequency crackle
                float crackle = rng.NextDouble() < 0.012 ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.9f : 0f;

                // short low thud underneath
                float thud = Mathf.Sin(439.823f * t) * Mathf.Exp(-t * 25f);

                data[i] = Mathf.Clamp((lp * 0.8f + crackle) * env + thud * 0.6f, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("TaldatecCrunch" + seed, n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Scales a clip's level, with a soft limiter so the boosted samples cannot clip.
        public static void Amplify(AudioClip clip, float gain)
        {
            // Returns at once for a missing clip or a gain close enough to 1.
            if (!clip || Mathf.Approximately(gain, 1f))
            {
                return;
            }
            // The clip is changed in place, so every holder of this clip hears the new level.
            var data = new float[clip.samples * clip.channels];
            if (!clip.GetData(data, 0))
            {
                return;
            }

            for (int i = 0; i < data.Length; i++)
            {
                float x = data[i] * gain;
                float mag = Math.Abs(x);
                // Below 0.75 the gain is linear; above it a tanh knee approaches 1 without
                // reaching it: gain 2 on 0.6 gives 1.2, which maps to 0.75 + 0.25 * tanh(1.8),
                // about 0.987.
                if (mag > 0.75f) // compress the top only
                {
                    x = Mathf.Sign(x) * (0.75f + 0.25f * (float)Math.Tanh((mag - 0.75f) / 0.25f));
                }
                data[i] = x;
            }
            clip.SetData(data, 0);
        }

        // A short clip of silence.
        public static AudioClip CreateSilence()
        {
            // 256 mono samples at 44100 Hz last about 5.8 ms; a new float array is all zeros.
            AudioClip clip = AudioClip.Create("TaldatecSilence", 256, 1, 44100, false);
            clip.SetData(new float[256], 0);
            return clip;
        }
    }
}
