/*
 * Builds the ffmpeg argument string that decodes a network camera stream into named pipes for live
 * frames and recording. It can add sound, cloud streaming and remote viewing outputs. GetInstance
 * returns one decoder per camera id and path from the shared MediaStreamDecoder cache.
 * CreateConnectionString builds a format template from fixed text plus optional outputs, then
 * fills its numbered placeholders from a parameter list. It logs a masked copy and returns the
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Monitoring;
using MediaStreamProcessor;
using System.Text.RegularExpressions;

namespace FFmpegProcessor {
    public class RtspDecoder : MediaStreamDecoder{

        /// <summary>
        /// Private, so decoders come only from GetInstance.
        /// </summary>
        RtspDecoder(long cameraId, string path, string profileName , string username = null, string password = null,
            bool isUdp = false, bool isSoundEnabled = false, string streamToUrl = null, bool videoConversionEnabled = true, 
            bool isFisheye = false, string remoteReceiverUrl = null) {
            _cameraId = cameraId;
            _path = path;
            _username = username;
            _password = password;
            this.IsUdpOnlyTransport = isUdp;
            base.IsSoundEnabled = isSoundEnabled;
            this._profileName = profileName;
            this._streamToCloudUrl = streamToUrl;
            base.IsVideoConversionEnabled = videoConversionEnabled;
            base.IsFisheye = isFisheye;
            this._remoteReceiverUrl = remoteReceiverUrl;
        }

        public static MediaStreamDecoder GetInstance(long cameraId, string path, string profileName, string username = null, string password = null,
                bool isUdp = false, bool isSoundEnabled = false, string streamToUrl = null, bool videoConversionEnabled = true, 
                bool isFisheye = false, string remoteReceiverUrl = null) {
                // A cached decoder keeps the settings it was built with; the other arguments apply
                // only when a new decoder is created, and a reused one just has its event handlers
                // cleared.
                MediaStreamDecoder decoder = MediaStreamDecoder.GetCachedDecoder(MediaStreamDecoder.GetCacheKey(cameraId, path));
                if (decoder == null) {
                    decoder = new RtspDecoder(cameraId, path, profileName, username, password, isUdp, isSoundEnabled, streamToUrl, videoConversionEnabled,
                        isFisheye, remoteReceiverUrl);
                    MediaStreamDecoder.AddDecoderToCache(decoder);
                }
                else {
                    decoder.ClearEventHandlers();
                }
                return decoder;
        }

        protected override string CreateConnectionString(string streamPath) {

            // Drives the transport, timeout and UDP buffer options below. For example, with
            // NetConnectionTimeout 5 an rtsp source gets -timeout 20000, and a source not using
            // TCP transport gets -max_delay 5000.
            bool isRtsp = streamPath.ToLower().StartsWith("rtsp");

            int videoQuantisation = this.ViewingQscale;
            int fps = this.ViewingFps;
            int videoResolutionWidth = (int)this.ViewingResolution.Width;
            int playingQ = this.PlayingAudioQscale;

            // The main output tees one MPEG-TS stream into the frames pipe and the recorder pipe.
            // Its pipe backslashes are doubled beyond those of the sound pipe because the tee
            // muxer reads backslash as an escape. -map 0:a? takes audio only when the first input
            // has it.
            string connectionStringTemplate = " -loglevel warning {0} {2} {3} -err_detect ignore_err -nostdin -hwaccel {10} -fflags nobuffer -flags low_delay -i \"{4}\" {1}" +
                                              " -pix_fmt yuv420p -c:v mpeg2video -c:a libmp3lame -q:a 2 -tune zerolatency -preset ultrafast {5}{6}{7}{8}{11}" +
                                              " -max_muxing_queue_size 4096 -copyinkf -y -f tee -map 0:v -map 0:a? \"[f=mpegts]\\\\\\\\.\\\\pipe\\\\" +
                                              this.PipedFrames.PipeName + "|[f=mpegts]\\\\\\\\.\\\\pipe\\\\" + this.PipedRecorder.PipeName + "\"";

            if (this.IsSoundEnabled) {
                // A second output writes only audio, as MP3 with its volume tripled, into the
                // sound pipe; -map a:0? lets it run on a stream without audio.
                connectionStringTemplate += " -vn -f mp3 -codec:a libmp3lame -map a:0? -q:a " + playingQ + " -filter:a \"volume=3\" -max_muxing_queue_size 4096 -tune zerolatency -y \\\\.\\pipe\\" +
                                            this.PipedSound.PipeName;
            }
            if (!string.IsNullOrEmpty(_streamToCloudUrl)) {
                // YouTube and Facebook targets get the flv video codec, others H.264. Both send
                // FLV over RTMP with a 120-frame keyframe interval. The {9} slot carries the
                // fisheye filter, so this output is dewarped too.
                if ((_streamToCloudUrl.ToLower().Contains("youtube") || _streamToCloudUrl.ToLower().Contains("fb.com")
                        || _streamToCloudUrl.ToLower().Contains("facebook.com"))) {
                    connectionStringTemplate +=
                            " -c:v flv -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {9} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" +
                            _streamToCloudUrl.Replace("\"", "\\\"") + "\"";
                }
                else {
                    connectionStringTemplate +=
                        " -c:v h264 -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {9} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" +
                        _streamToCloudUrl.Replace("\"", "\\\"") + "\"";
                }
            }

            // The remote receiver output is left out while remote viewing is blocked.
            if (!string.IsNullOrEmpty(_remoteReceiverUrl) && !IsRemoteViewBlocked) {
                connectionStringTemplate +=
                    " -c:v h264 -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {9} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" +
                    _remoteReceiverUrl.Replace("\"", "\\\"") + "\"";
            }


                // The order must match the {0}..{11} placeholders in the template. ffmpeg keeps only
                // the last video filter option of an output, so the frame rate joins the scale or
                // fisheye chain where there is one.
                string fpsFilter = fps <= 0 ? string.Empty : "fps=" + fps + ",";
                // Unlike the plain scale filter, the fisheye chain scales to exactly the viewing
                // width, with no min against the input width.
                string fisheyeFilter = "v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:out_frot='030210':out_forder='urfdlb',scale='" + videoResolutionWidth + "':trunc(ow/a/2)*2:flags=bilinear";
                // Worked example for an rtsp URL over TCP at 10 fps and width 640 without fisheye:
                // {2} is the tcp transport with generated timestamps and {6} is empty. {7} is -vf
                // "fps=10,scale='min(640, iw)':trunc(ow/a/2)*2:flags=bilinear", which keeps the
                // height even. With no width and no fisheye, {6} alone gives -filter:v fps=10. {1}
                // adds a silent lavfi audio input when streaming to the cloud without sound, and
                // {10} turns hardware decoding off while the system is locked.
                List<object> connectionParameters = new List<object>()
            {
                streamPath.ToLower().Contains(".sdp") ? "-use_wallclock_as_timestamps 1" : string.Empty, //{0}
                !string.IsNullOrEmpty(_streamToCloudUrl) && !this.IsSoundEnabled ? " -f lavfi -i anullsrc " : string.Empty,
                !this.IsUdpOnlyTransport && isRtsp ? "-rtsp_transport tcp -fflags +genpts+igndts " : " -max_delay "+ Utils.NetConnectionTimeout*1000 + " ",
                isRtsp ? "-timeout " + Utils.NetConnectionTimeout*1000*4 : string.Empty,  //{3}
                streamPath.Replace("\"", "\\\""), //{4}
                "-q:v " + videoQuantisation, //{5}
                fps <= 0 || videoResolutionWidth > 0 || IsFisheye ? string.Empty : " -filter:v fps=" + fps,
                videoResolutionWidth > 0 && !IsFisheye? " -vf \"" + fpsFilter + "scale='min(" + videoResolutionWidth + ", iw)':trunc(ow/a/2)*2:flags=bilinear\"" : string.Empty,
                IsUdpOnlyTransport && isRtsp ? " -buffer_size 10000 -reorder_queue_size 100 " : string.Empty,
                IsFisheye ? " -vf \"" + fisheyeFilter + "\" " : string.Empty,
                Utils.IsSystemLocked() ? " none " : " auto ",
                IsFisheye ? " -vf \"" + fpsFilter + fisheyeFilter + "\" " : string.Empty //{11}
            };

            // Entries the template does not reference, such as {9} when there is no cloud or
            // remote output, are ignored by string.Format.
            string decoderParameters = string.Format(connectionStringTemplate,
                connectionParameters.ToArray());

            string loggedParameters = decoderParameters;
            if (!string.IsNullOrEmpty(_streamToCloudUrl)) loggedParameters = loggedParameters.Replace(_streamToCloudUrl, "***");
            if (!string.IsNullOrEmpty(_remoteReceiverUrl)) loggedParameters = loggedParameters.Replace(_remoteReceiverUrl, "***");
            loggedParameters = Regex.Replace(loggedParameters, "://[^/@\\s\"]+@", "://***@");
            Monitoring.Logger.Warning("connection string: " + loggedParameters);
            return decoderParameters;
        }
    }
}
