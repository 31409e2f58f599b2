/*
 * Plays a camera's MP3 sound as it streams in over a named pipe. StartListener opens a
 * single-client inbound pipe server on a worker task and waits for a writer. When one connects,
 * the callback reads MP3 frames off the pipe, builds the decoder and wave output from the first
 * frame's format, and feeds decoded PCM into a buffer that plays while more arrives. The state
 * field is shared by both threads: Destroy sets it first so the read loop stops and its errors go
 * unreported, then stops playback and closes the pipe. Volume and mute may be set at any time;
 * they are stored and applied once output exists.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using NAudio.Wave;

namespace AudioProcessor
{
    /// <summary>
    /// The sound pipe of a camera: a named pipe server that ffmpeg writes MP3 into, played as it
    /// comes at Volume unless IsMute, through NAudio (Windows' wave output).
    /// </summary>
    public class PipedSoundPlayer
    {
        /// <summary>
        /// Created on the worker task in StartListener, read by the connection callback and closed
        /// by Destroy.
        /// </summary>
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Moves Inited, Waiting, Playing, Destroyed; only Destroy sets Destroyed, and nothing
        /// moves it back.
        /// </summary>
        private PipeState _pipeState;
        /// <summary>
        /// Null until the first frame arrives, which is why ApplyVolume and Destroy check for it.
        /// </summary>
        private WaveOutEvent _waveOut;
        private float _volume;
        private bool _isMute;
        /// <summary>
        /// Shared by all instances and bumped before each name is built, so two players made in the
        /// same tick still get different names.
        /// </summary>
        private static int _instanceOrderNum;

        public event EventHandler<ErrorEventArgs> Error;

        public PipedSoundPlayer(long cameraId, float volume, bool isMute)
        {
            CameraId = cameraId;
            // Example: the first player made for camera 7 gets "mp3Pipe_7_<ticks>_1"; the writer
            // must be given this exact name to connect.
            PipeName = $"mp3Pipe_{cameraId}_{DateTime.Now.Ticks}_{++_instanceOrderNum}";
            _volume = volume;
            _isMute = isMute;
            _pipeState = PipeState.Inited;
        }

        public void StartListener()
        {
            // Only a fresh player may start; a second call, or one after Destroy, throws instead
            // of opening another pipe.
            if (_pipeState == PipeState.Inited)
            {
                // Creation errors surface through the log and the Error event, not to this caller.
                Task.Run(() => StartListener(PipeName));
            }
            else
            {
                throw new Exception("Unable to start active sound pipe");
            }
        }

        private void StartListener(string pipeName)
        {
            try
            {
                // One instance, inbound, byte mode: a second writer cannot connect. The
                // asynchronous option lets BeginWaitForConnection run.
                _pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                _pipeServer.BeginWaitForConnection(WaitForConnectionAsyncCallback, null);
                _pipeState = PipeState.Waiting;
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
                // ShowError must come before Destroy, because Destroy clears Error and no handler
                // would hear of the failure.
                ShowError(x);
                Destroy();
            }
        }

        /// <summary>
        /// Decodes the MP3 frames as they arrive into a buffer that the wave output plays from.
        /// </summary>
        private void WaitForConnectionAsyncCallback(IAsyncResult result)
        {
            IMp3FrameDecompressor decompressor = null;
            try
            {
                // Destroy closing a waiting pipe also ends the wait, so the callback returns here
                // before touching the closed pipe.
                if (_pipeState == PipeState.Destroyed)
                {
                    return;
                }
                _pipeServer.EndWaitForConnection(result);
                _pipeState = PipeState.Playing;

                // 65536 bytes for one frame's decoded PCM; an MPEG-1 Layer III frame of 1152
                // stereo 16-bit samples needs 4608.
                var pcm = new byte[16384 * 4];
                BufferedWaveProvider buffer = null;
                Mp3Frame frame;
                // Ends when the writer closes its end, since LoadFromStream gives null at end of
                // stream, or once Destroy has run.
                while (_pipeState != PipeState.Destroyed && (frame = Mp3Frame.LoadFromStream(_pipeServer)) != null)
                {
                    // Decoder and output are built from the first frame alone; later frames are
                    // decoded with that format.
                    if (decompressor == null)
                    {
                        // Mono gives 1 channel; every other channel mode gives 2.
                        var format = new Mp3WaveFormat(frame.SampleRate, frame.ChannelMode == ChannelMode.Mono ? 1 : 2, frame.FrameLength, frame.BitRate);
                        decompressor = new AcmMp3FrameDecompressor(format);
                        // When playback falls behind and the buffer fills, new samples are dropped
                        // instead of AddSamples throwing.
                        buffer = new BufferedWaveProvider(decompressor.OutputFormat) { DiscardOnBufferOverflow = true };
                        _waveOut = new WaveOutEvent();
                        _waveOut.Init(buffer);
                        // Applies any Volume or IsMute set before output existed.
                        ApplyVolume();
                        _waveOut.Play();
                    }
                    int count = decompressor.DecompressFrame(frame, pcm, 0);
                    buffer.AddSamples(pcm, 0, count);
                }
            }
            catch (Exception x)
            {
                // Destroy closes the pipe under a running read, which then throws; this check
                // keeps that expected failure out of the log and the event.
                if (_pipeState != PipeState.Destroyed)
                {
                    Monitoring.Logger.Error(x);
                    ShowError(x);
                }
            }
            finally
            {
                // Only the decoder is freed here; the wave output plays what is buffered until
                // Destroy stops it.
                decompressor?.Dispose();
            }
        }

        public float Volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
                ApplyVolume();
            }
        }

        public bool IsMute
        {
            get { return _isMute; }
            set
            {
                _isMute = value;
                ApplyVolume();
            }
        }

        private void ApplyVolume()
        {
            if (_waveOut != null)
            {
                // Example: volume 1.5 plays at 1 and -0.2 at 0; muting plays at 0 but keeps
                // _volume, so unmuting restores it.
                _waveOut.Volume = _isMute ? 0f : Math.Max(0f, Math.Min(1f, _volume));
            }
        }

        public void Destroy()
        {
            if (_pipeState == PipeState.Destroyed)
            {
                return;
            }
            // Set before anything is closed so the read loop exits and its catch stays quiet.
            _pipeState = PipeState.Destroyed;
            // Handlers are dropped so nothing is reported after destruction.
            Error = null;
            try
            {
                _waveOut?.Stop();
                _waveOut?.Dispose();
                _pipeServer?.Close();
                _pipeServer?.Dispose();
            }
            catch (Exception x)
            {
                // Failures while releasing are only logged; the player stays Destroyed.
                Monitoring.Logger.Error(x);
            }
        }

        private void ShowError(Exception x)
        {
            Error?.Invoke(this, new ErrorEventArgs(x));
        }

        public PipeState State
        {
            get { return _pipeState; }
        }

        public string PipeName { get; }

        public long CameraId { get; }

        public enum PipeState
        {
            Inited,
            /// <summary>
            /// NonExistent is another name for Inited (value 0), so a fresh player's State equals
            /// both.
            /// </summary>
            NonExistent = Inited,
            Waiting,
            Playing,
            Destroyed
        }
    }
}
