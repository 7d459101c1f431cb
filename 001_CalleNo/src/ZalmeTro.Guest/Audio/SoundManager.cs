/*
 * Plays three UI sounds: a click loaded from a WAV file beside the executable, and two short
 * chimes synthesized in memory as 16-bit mono PCM WAV data. Initialize builds the players once
 * under _lock, and the connect and disconnect methods call it on demand; each play is handed to
 * the thread pool so the caller does not wait on audio. Shutdown disposes every player and backing
 * stream and clears _initialized, after which Initialize can build them again. GenerateWav writes
 * the RIFF header from a precomputed sample count and then writes the samples, so its two passes
 * over the segments must agree.
 */
using System;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Audio
{
    /// <summary>
    /// Manages sound effects for the application
    /// </summary>
    public static class SoundManager
    {
        private static SoundPlayer? _clickPlayer;
        private static SoundPlayer? _connectedPlayer;
        private static SoundPlayer? _disconnectedPlayer;
        /// <summary>
        /// Each MemoryStream is kept next to the player built from it and disposed together with
        /// that player in Shutdown.
        /// </summary>
        private static MemoryStream? _connectedStream;
        private static MemoryStream? _disconnectedStream;
        /// <summary>
        /// Set only after the event players exist; the Play methods read it without the lock as a
        /// quick check before calling Initialize.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Guards creation, disposal and the chime methods' reads of the player fields.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Initializes the sound system and preloads the click sound
        /// </summary>
        public static void Initialize()
        {
            // The check and the set both happen inside the lock, so concurrent first calls from
            // PlayConnected and PlayDisconnected build the players only once.
            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                try
                {
                    // Resolved against the app base directory, not the working directory, so the
                    // lookup does not depend on where the process was started from.
                    var clickSoundPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "click.wav");
                    if (File.Exists(clickSoundPath))
                    {
                        _clickPlayer = new SoundPlayer(clickSoundPath);
                        // Load reads the file now, so a file that cannot be read fails here and is
                        // handled by the catch below instead of on the first click.
                        _clickPlayer.Load(); // Preload for faster playback
                        Console.WriteLine($"[SoundManager] Click sound loaded: {clickSoundPath}");
                    }
                    else
                    {
                        // A missing click file is not an error: the click player stays null,
                        // PlayClick does nothing, and the chimes are still created.
                        Log.Warning($"[SoundManager] Click sound not found: {clickSoundPath}");
                    }

                    EnsureEventPlayers();

                    _initialized = true;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[SoundManager] Failed to load click sound: {ex.Message}");

                    // Still create the in-memory tones so the app has event sounds
                    // available even when the optional click resource is absent.
                    try
                    {
                        EnsureEventPlayers();
                        // If this second attempt also throws, _initialized stays false and the
                        // next PlayConnected or PlayDisconnected calls Initialize again.
                        _initialized = true;
                    }
                    catch
                    {
                        // Event sounds are non-critical.
                    }
                }
            }
        }

        /// <summary>
        /// Plays the click sound asynchronously
        /// </summary>
        public static void PlayClick()
        {
            // Returns quietly before Initialize, after Shutdown, or when no click file was found.
            if (!_initialized || _clickPlayer == null)
            {
                return;
            }

            try
            {
                // Play in background to avoid blocking the UI thread
                Task.Run(() =>
                {
                    _clickPlayer.Play();
                });
            }
            catch
            {
                // Ignore playback errors - sound is not critical
            }
        }

        /// <summary>
        /// Plays the rising three-tone chime for connection successes.
        /// </summary>
        public static void PlayConnected()
        {
            // Unlike PlayClick, the chime methods initialize on demand, so they work even if
            // Initialize was never called.
            if (!_initialized)
            {
                Initialize();
            }

            SoundPlayer? player;
            // Only the reference is taken under the lock; playback is started outside it, so the
            // lock is not held while the task is scheduled.
            lock (_lock)
            {
                player = _connectedPlayer;
            }

            if (player == null)
            {
                return;
            }

            try
            {
                // The captured local is played, so a later Shutdown that clears the field cannot
                // turn this into a null dereference.
                Task.Run(() => player.Play());
            }
            catch
            {
                // Sound is non-critical; never interrupt the UI transition.
            }
        }

        /// <summary>
        /// Plays the falling three-tone chime for disconnects.
        /// </summary>
        public static void PlayDisconnected()
        {
            // Same flow as PlayConnected, using the falling chime.
            if (!_initialized)
            {
                Initialize();
            }

            SoundPlayer? player;
            lock (_lock)
            {
                player = _disconnectedPlayer;
            }

            if (player == null)
            {
                return;
            }

            try
            {
                Task.Run(() => player.Play());
            }
            catch
            {
                // Sound is non-critical; never interrupt the UI transition.
            }
        }

        /// <summary>
        /// Disposes sound resources
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                _clickPlayer?.Dispose();
                _clickPlayer = null;
                _connectedPlayer?.Dispose();
                _connectedPlayer = null;
                _connectedStream?.Dispose();
                _connectedStream = null;
                _disconnectedPlayer?.Dispose();
                _disconnectedPlayer = null;
                _disconnectedStream?.Dispose();
                _disconnectedStream = null;
                // Resetting the flag lets a later Initialize or chime call rebuild everything from
                // scratch.
                _initialized = false;
                Console.WriteLine("[SoundManager] Shutdown complete");
            }
        }

        private static void EnsureEventPlayers()
        {
            // Each player is built only if it is missing, so a repeated call after a partial
            // failure creates just the absent one.
            if (_connectedPlayer == null)
            {
                // Rising chime of 2000, 2500 and 3000 Hz tones, each 0.18 s, with 0.02 s gaps. At
                // 44100 Hz that is 3 × 7938 + 2 × 882 = 25578 samples, or 51156 data bytes, about
                // 0.58 s. Amplitude 0.02 gives a peak near 655 of 32767.
                _connectedStream = new MemoryStream(GenerateWav(
                    sampleRate: 44100,
                    amplitude: 0.02f,
                    segments: new[]
                    {
                        (hz: 2000.0, seconds: 0.18),
                        (hz: 0.0, seconds: 0.02),
                        (hz: 2500.0, seconds: 0.18),
                        (hz: 0.0, seconds: 0.02),
                        (hz: 3000.0, seconds: 0.18)
                    }),
                    writable: false);
                _connectedPlayer = new SoundPlayer(_connectedStream);
                _connectedPlayer.Load();
            }

            if (_disconnectedPlayer == null)
            {
                // The same five segments in reverse order, so the disconnect chime falls from 3000
                // to 2000 Hz with the same length and loudness.
                _disconnectedStream = new MemoryStream(GenerateWav(
                    sampleRate: 44100,
                    amplitude: 0.02f,
                    segments: new[]
                    {
                        (hz: 3000.0, seconds: 0.18),
                        (hz: 0.0, seconds: 0.02),
                        (hz: 2500.0, seconds: 0.18),
                        (hz: 0.0, seconds: 0.02),
                        (hz: 2000.0, seconds: 0.18)
                    }),
                    writable: false);
                _disconnectedPlayer = new SoundPlayer(_disconnectedStream);
                _disconnectedPlayer.Load();
            }
        }

        /// <summary>
        /// Builds a complete in-memory WAV file: a 44-byte header followed by one 16-bit sample per
        /// tick, with the tone segments joined end to end.
        /// </summary>
        private static byte[] GenerateWav(
            int sampleRate,
            float amplitude,
            (double hz, double seconds)[] segments)
        {
            if (sampleRate <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            }
            if (segments == null || segments.Length == 0)
            {
                throw new ArgumentException("No segments", nameof(segments));
            }

            var bitsPerSample = 16;
            var channels = 1;
            var byteRate = sampleRate * channels * (bitsPerSample / 8);

            // The first pass only counts samples, so the header sizes can be written before any
            // sample. Segments of zero or negative length are skipped here and in the second pass
            // with the same rounding, which keeps the header and data lengths equal.
            var totalSamples = 0;
            foreach (var (_, seconds) in segments)
            {
                if (seconds <= 0)
                {
                    continue;
                }

                totalSamples += (int)Math.Round(seconds * sampleRate);
            }

            var totalBytes = totalSamples * channels * (bitsPerSample / 8);
            // The RIFF size counts everything after its own 8-byte header: 4 bytes of "WAVE", a
            // 24-byte fmt chunk and the 8-byte data chunk header make 36, plus the sample bytes.
            var riffChunkSize = 36 + totalBytes;

            using var ms = new MemoryStream(capacity: 44 + totalBytes);
            using var bw = new BinaryWriter(ms);

            bw.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            bw.Write(riffChunkSize);
            bw.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            bw.Write(new[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            // The fmt chunk body is 16 bytes: format 1 (PCM), channel count, sample rate, byte
            // rate (88200 for 44100 Hz mono 16-bit), block align 2, and bits per sample.
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)channels);
            bw.Write(sampleRate);
            bw.Write(byteRate);
            bw.Write((short)(channels * (bitsPerSample / 8)));
            bw.Write((short)bitsPerSample);
            bw.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            bw.Write(totalBytes);

            double phase = 0;
            double twoPi = Math.PI * 2;
            // Amplitude is clamped to 0–0.9 of full scale, so no argument can drive the samples to
            // clipping.
            var safeAmp = Math.Clamp(amplitude, 0f, 0.9f);

            foreach (var (hz, seconds) in segments)
            {
                if (seconds <= 0)
                {
                    continue;
                }

                var segmentSamples = (int)Math.Round(seconds * sampleRate);
                if (segmentSamples <= 0)
                {
                    continue;
                }

                // A frequency of zero or less writes digital silence; phase does not advance
                // through it, so the next tone resumes from where the last one stopped.
                if (hz <= 0)
                {
                    for (var i = 0; i < segmentSamples; i++)
                    {
                        bw.Write((short)0);
                    }

                    continue;
                }

                // hz is already positive here, so the 1 Hz floor only lifts values between 0 and
                // 1.
                var frequencyHz = Math.Max(1.0, hz);
                var phaseStep = twoPi * frequencyHz / sampleRate;
                // A 5 ms fade in and out is 220 samples at 44100 Hz, capped at half the segment so
                // the two ramps of a short segment never overlap. For 0.18 s segments the cap does
                // not apply.
                var fadeSamples = (int)(sampleRate * 0.005);
                fadeSamples = Math.Min(fadeSamples, segmentSamples / 2);

                for (var i = 0; i < segmentSamples; i++)
                {
                    float env = 1f;
                    if (fadeSamples > 0)
                    {
                        if (i < fadeSamples)
                        {
                            // The ramp starts at 0 on the first sample, and the tail formula
                            // reaches exactly 0 on the last. Example with 220 fade samples in a
                            // 7938-sample segment: i = 110 gives 0.5, and i = 7937 gives 0.
                            env = i / (float)fadeSamples;
                        }
                        else if (i >= segmentSamples - fadeSamples)
                        {
                            env = (segmentSamples - i - 1) / (float)fadeSamples;
                        }
                    }

                    // Scaled to the 16-bit range and clamped before the cast, so float rounding
                    // can never wrap past the limits of short.
                    short sample = (short)Math.Clamp((float)(Math.Sin(phase) * safeAmp * env) * short.MaxValue, short.MinValue, short.MaxValue);
                    bw.Write(sample);

                    // Phase carries across tone segments instead of resetting, and wrapping by 2π
                    // keeps the value small so Math.Sin stays precise over long buffers.
                    phase += phaseStep;
                    if (phase > twoPi)
                    {
                        phase -= twoPi;
                    }
                }
            }

            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Produces the same WAV layout as GenerateWav, but for a single tone whose frequency moves
        /// linearly from startHz to endHz over the duration.
        /// </summary>
        private static byte[] GenerateWavLinearSweep(
            int sampleRate,
            float amplitude,
            double startHz,
            double endHz,
            double seconds)
        {
            if (sampleRate <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            }
            if (seconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds));
            }

            var bitsPerSample = 16;
            var channels = 1;
            var byteRate = sampleRate * channels * (bitsPerSample / 8);

            var totalSamples = (int)Math.Round(seconds * sampleRate);
            var totalBytes = totalSamples * channels * (bitsPerSample / 8);
            var riffChunkSize = 36 + totalBytes;

            using var ms = new MemoryStream(capacity: 44 + totalBytes);
            using var bw = new BinaryWriter(ms);

            bw.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            bw.Write(riffChunkSize);
            bw.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            bw.Write(new[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)channels);
            bw.Write(sampleRate);
            bw.Write(byteRate);
            bw.Write((short)(channels * (bitsPerSample / 8)));
            bw.Write((short)bitsPerSample);
            bw.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            bw.Write(totalBytes);

            var amp = Math.Clamp(amplitude, 0f, 0.9f);
            var twoPi = Math.PI * 2;
            // Example: 1000 to 2000 Hz over 0.5 s gives k = 2000 Hz per second.
            var k = (endHz - startHz) / seconds; // Hz per second
            var fadeSamples = (int)(sampleRate * 0.005);
            fadeSamples = Math.Min(fadeSamples, totalSamples / 2);

            for (var i = 0; i < totalSamples; i++)
            {
                // Phase is computed from each sample's time instead of being accumulated, so
                // rounding error does not build up over the sweep.
                var t = i / (double)sampleRate;
                float env = 1f;
                if (fadeSamples > 0)
                {
                    if (i < fadeSamples)
                    {
                        env = i / (float)fadeSamples;
                    }
                    else if (i >= totalSamples - fadeSamples)
                    {
                        env = (totalSamples - i - 1) / (float)fadeSamples;
                    }
                }

                // Instantaneous frequency f(t)=start + k*t => phase=2π*(start*t + 0.5*k*t^2)
                var phase = twoPi * (startHz * t + 0.5 * k * t * t);
                short sample = (short)Math.Clamp((float)(Math.Sin(phase) * amp * env) * short.MaxValue, short.MinValue, short.MaxValue);
                bw.Write(sample);
            }

            bw.Flush();
            return ms.ToArray();
        }
    }
}
