/*
 * Decodes incoming Opus audio packets to 16-bit PCM and plays them through NAudio. Initialize must
 * run first: it creates the decoder, a 200 ms BufferedWaveProvider and a WaveOutEvent bound to
 * that buffer. Until then, StartReceivingAsync and ProcessAudioPacket return without doing any
 * work, and Start does nothing. Each packet passed to ProcessAudioPacket is decoded and appended
 * to the shared buffer, which the output device drains while playing. Stop and Dispose clear that
 * buffer so queued audio is dropped, and Dispose nulls every component so later calls hit their
 * early returns.
 */
using System;
using System.Threading.Tasks;
using NAudio.Wave;
using Concentus.Structs;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Audio
{
    public class AudioPlayer : IDisposable
    {
        private IWavePlayer _waveOut;
        private BufferedWaveProvider _waveProvider;
        private OpusDecoder _decoder;
        private bool _isPlaying;
        /// <summary>
        /// The player uses 48 kHz stereo with 960-sample frames, so one frame is 20 ms and the
        /// decode buffer holds 960 × 2 = 1920 shorts.
        /// </summary>
        private readonly int _sampleRate = 48000;
        private readonly int _channels = 2;
        private readonly int _frameSize = 960;
        /// <summary>
        /// Counts packets since Initialize or the last stream change, and is used only to throttle
        /// logging.
        /// </summary>
        private int _packetCount;
        /// <summary>
        /// Holds the host of the current stream and stays null until StartReceivingAsync first
        /// runs; once it is set, a later call resets the decoder.
        /// </summary>
        private string? _streamHost;

        public event Action<string>? OnError;

        public bool IsPlaying => _isPlaying;

        public bool Initialize()
        {
            try
            {
                Console.WriteLine($"[AUDIO] Creating Opus decoder: {_sampleRate}Hz, {_channels}ch");
                _decoder = new OpusDecoder(_sampleRate, _channels);
                Console.WriteLine($"[AUDIO] Opus decoder created successfully");

                var waveFormat = new WaveFormat(_sampleRate, 16, _channels);
                // At 48000 Hz × 2 channels × 2 bytes, the 200 ms buffer holds 38400 bytes, or ten
                // 20 ms frames; with DiscardOnBufferOverflow, samples beyond that are dropped
                // instead of AddSamples throwing.
                _waveProvider = new BufferedWaveProvider(waveFormat)
                {
                    BufferDuration = TimeSpan.FromMilliseconds(200),
                    DiscardOnBufferOverflow = true
                };

                _waveOut = new WaveOutEvent
                {
                    DesiredLatency = 100
                };

                _waveOut.Init(_waveProvider);
                Console.WriteLine($"[AUDIO] Player initialized: {_sampleRate}Hz, {_channels}ch, buffer=200ms, latency=100ms");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"[AUDIO] Initialization failed: {ex.Message}");
                Console.WriteLine($"[AUDIO] Stack trace: {ex.StackTrace}");
                // A failure is logged and reported through OnError, and the caller learns of it
                // from the false return.
                OnError?.Invoke($"Audio player initialization failed: {ex.Message}");
                return false;
            }
        }

        public void Start()
        {
            // This guard prevents a second Play and ignores calls made before Initialize or after
            // Dispose; _isPlaying is set only after Play has returned without throwing.
            if (_isPlaying || _waveOut == null)
                return;

            try
            {
                _waveOut.Play();
                _isPlaying = true;
                Console.WriteLine("[AUDIO] Started playing");
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Failed to start audio playback: {ex.Message}");
            }
        }

        public void Stop()
        {
            if (!_isPlaying || _waveOut == null)
                return;

            try
            {
                // Pausing and clearing the buffer before Stop discards queued audio, so a later
                // Start plays only packets added afterwards.
                _waveOut.Pause();
                _waveProvider?.ClearBuffer();
                _waveOut.Stop();
                _isPlaying = false;
                Console.WriteLine("[AUDIO] Stopped playing (immediate)");
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Failed to stop audio playback: {ex.Message}");
            }
        }

        /// <summary>
        /// Marks the start of the audio stream from <paramref name="host"/>; the packets themselves come in
        /// through <see cref="ProcessAudioPacket"/> (UDP audio or TCP audio channel of the pipeline).
        /// Opus decoding is stateful per stream, so after an earlier stream the decoder is made anew and
        /// the audio left in the buffer is dropped.
        /// </summary>
        public Task StartReceivingAsync(string host)
        {
            if (_decoder == null || _waveProvider == null)
                return Task.CompletedTask;

            // The first call only records the host; later calls also restart packet numbering, so
            // logging begins again at packet 1.
            if (_streamHost != null)
            {
                _decoder = new OpusDecoder(_sampleRate, _channels);
                _waveProvider.ClearBuffer();
                _packetCount = 0;
                Console.WriteLine($"[AUDIO] New audio stream from {host} (previous: {_streamHost}): decoder reset");
            }

            _streamHost = host;
            return Task.CompletedTask;
        }

        public void ProcessAudioPacket(byte[] opusData)
        {
            if (_decoder == null || _waveProvider == null)
                return;

            try
            {
                _packetCount++;

                // Logs packets 1, 101, 201 and so on.
                if (_packetCount % 100 == 1)
                {
                    Console.WriteLine($"[AUDIO] Received packet #{_packetCount}, size={opusData.Length} bytes");
                }

                short[] pcmBuffer = new short[_frameSize * _channels];
                // decodedSamples counts samples per channel, so a full 960-sample frame gives 960
                // × 2 channels × 2 bytes = 3840 bytes below.
                int decodedSamples = _decoder.Decode(opusData, 0, opusData.Length, pcmBuffer, 0, _frameSize, false);

                if (decodedSamples > 0)
                {
                    byte[] pcmBytes = new byte[decodedSamples * _channels * 2];
                    // Copies the interleaved 16-bit samples byte for byte into the PCM byte array.
                    Buffer.BlockCopy(pcmBuffer, 0, pcmBytes, 0, pcmBytes.Length);
                    _waveProvider.AddSamples(pcmBytes, 0, pcmBytes.Length);
                }
            }
            catch (Exception ex)
            {
                // Any decode error drops just this packet, and the packet count has already been
                // incremented.
                Console.WriteLine($"[AUDIO] Decode error: {ex.Message}");
            }
        }

        public TimeSpan GetBufferedDuration()
        {
            // Returns zero before Initialize and after Dispose, when the provider is null.
            return _waveProvider?.BufferedDuration ?? TimeSpan.Zero;
        }

        public void Dispose()
        {
            try
            {
                if (_waveOut != null && _isPlaying)
                {
                    _waveOut.Pause();
                    _waveProvider?.ClearBuffer();
                    _waveOut.Stop();
                }
                // Nulling these fields makes Start, Stop, ProcessAudioPacket and
                // StartReceivingAsync return early afterwards; errors here are only written to the
                // console and are not raised through OnError.
                _waveOut?.Dispose();
                _waveOut = null;
                _waveProvider = null;
                _decoder = null;
                _isPlaying = false;
                Console.WriteLine("[AUDIO] Disposed (immediate)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AUDIO] Dispose error: {ex.Message}");
            }
        }
    }
}
