/*
 * Builds the ffmpeg argument string that captures a local DirectShow video device, with an
 * optional audio device, into named pipes for live frames and recording. It can add cloud
 * streaming and remote viewing outputs. GetInstance shares decoders through the MediaStreamDecoder
 * cache keyed by camera id and path. CreateConnectionString fills a numbered format template, logs
 * a masked copy and returns it. Unlike RtspDecoder, no separate sound pipe output is added here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Monitoring;
using MediaStreamProcessor;

namespace FFmpegProcessor {
    public class WebcamDecoder : MediaStreamDecoder{

        /// <summary>
        /// DirectShow audio device name; when set it joins the video device in the same dshow
        /// input.
        /// </summary>
        private string _soundSource;
        /// <summary>
        /// Private, so instances come only from GetInstance.
        /// </summary>
        WebcamDecoder(long id, string path, bool hasAudio, string cloudStream, bool isVideoConversionEnabled, 
            bool isFisheye, string remoteReceiverUrl = null, string soundSource = null) {
            _cameraId = id;
            _path = path;
            base.IsSoundEnabled = hasAudio;
            this._streamToCloudUrl = cloudStream;
            base.IsVideoConversionEnabled = isVideoConversionEnabled;
            base.IsFisheye = isFisheye;
            this._remoteReceiverUrl = remoteReceiverUrl;
            this._soundSource = soundSource;
        }

        public static MediaStreamDecoder GetInstance(long cameraId, string path, bool hasAudio, string cloudStream,
            bool isVideoConversionEnabled, bool isFisheye, string remoteReceiverUrl = null, string soundSource = null) {
                // A reused decoder keeps its original settings and only has its event handlers
                // cleared.
                MediaStreamDecoder decoder = MediaStreamDecoder.GetCachedDecoder(MediaStreamDecoder.GetCacheKey(cameraId, path));
                if (decoder == null) {
                    decoder = new WebcamDecoder(cameraId, path, hasAudio, cloudStream, isVideoConversionEnabled, isFisheye, remoteReceiverUrl, soundSource);
                    MediaStreamDecoder.AddDecoderToCache(decoder);
                }
                else {
                    decoder.ClearEventHandlers();
                }
            return decoder;
            }

            protected override string CreateConnectionString(string streamPath) {

            int videoQuantisation = this.ViewingQscale;
            int fps = this.ViewingFps;
            int videoResolutionWidth = (int)this.ViewingResolution.Width;

            if (!string.IsNullOrEmpty(streamPath)) {
                // Strips the webcam prefix so only the bare device name reaches video="...".
                streamPath = streamPath.Replace(Constants.WEBCAMERA_PATH_PREFIX, string.Empty);
            }

            // -rtbufsize 1G and -thread_queue_size 4096 give the capture input room to buffer. {7}
            // follows the video device directly, so an audio device forms video="...":audio="...".
            // {0}, the silent audio input, comes after it as a second input. Audio into the tee is
            // AAC here, not MP3.
            string connectionStringTemplate = " -loglevel warning -err_detect ignore_err -nostdin -hwaccel {6} -rtbufsize 1G -thread_queue_size 4096 -f dshow -i video=\"{1}\"{7} {0}" +
                " -pix_fmt yuv420p -c:v mpeg2video -c:a aac -ar 44100 -b:a 128k -tune zerolatency" +
                                              " -preset veryfast {2}{3}{4}{8} -max_muxing_queue_size 9999 -copyinkf -y -f tee -map 0:v -map 0:a? \"[f=mpegts]\\\\\\\\.\\\\pipe\\\\" + this.PipedFrames.PipeName + "|[f=mpegts]\\\\\\\\.\\\\pipe\\\\" + this.PipedRecorder.PipeName + "\"";


            if (!string.IsNullOrEmpty(_streamToCloudUrl)) {
                if ((_streamToCloudUrl.ToLower().Contains("youtube") || _streamToCloudUrl.ToLower().Contains("fb.com") 
                        || _streamToCloudUrl.ToLower().Contains("facebook.com"))) {
                    // YouTube and Facebook targets get the flv video codec, others H.264; {5} puts
                    // the fisheye filter on this output as well.
                    connectionStringTemplate +=
                        " -c:v flv -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {5} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" +
                        _streamToCloudUrl.Replace("\"", "\\\"") + "\"";
                }
                else {
                    connectionStringTemplate +=
                        " -c:v h264 -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {5} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" +
                        _streamToCloudUrl.Replace("\"", "\\\"") + "\"";
                }
            }
            // Left out while remote viewing is blocked.
            if (!string.IsNullOrEmpty(_remoteReceiverUrl) && !IsRemoteViewBlocked) {
                connectionStringTemplate +=
                    " -c:v h264 -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {5} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" +
                    _remoteReceiverUrl.Replace("\"", "\\\"") + "\"";
            }
            // The order must match the {0}..{8} placeholders in the template. ffmpeg keeps only the
            // last video filter option of an output, so the frame rate joins the scale or fisheye
            // chain where there is one.
            string fpsFilter = fps <= 0 ? string.Empty : "fps=" + fps + ",";
            // Scales to exactly the viewing width, while the non-fisheye filter takes the smaller
            // of it and the input width.
            string fisheyeFilter = "v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:out_frot='030210':out_forder='urfdlb',scale='" + videoResolutionWidth + "':trunc(ow/a/2)*2:flags=bilinear";
            // Silent audio is added for a cloud stream only when there is no sound device,
            // whatever hasAudio says. A null path formats as an empty device name. Example at 15
            // fps with no width and no fisheye: {3} is -filter:v fps=15 and {4} is empty. With
            // width 1280, {3} is empty and {4} puts fps=15 before the scale.
            List<object> connectionParameters = new List<object>()
            {
                !string.IsNullOrEmpty(_streamToCloudUrl) && string.IsNullOrEmpty(this._soundSource) ? " -f lavfi -i anullsrc " : string.Empty,
                streamPath != null ? streamPath.Replace("\"", "\\\"") : null, //{1}
                "-q:v " + videoQuantisation, //{2}
                fps <= 0 || videoResolutionWidth > 0 || IsFisheye ? string.Empty : " -filter:v fps=" + fps,
                videoResolutionWidth > 0 && !IsFisheye ? " -vf \"" + fpsFilter + "scale='min(" + videoResolutionWidth + ", iw)':trunc(ow/a/2)*2:flags=bilinear\"" : string.Empty,
                
                IsFisheye ? " -vf \"" + fisheyeFilter + "\" " : string.Empty,
                Utils.IsSystemLocked() ? " none " : " auto ",
                !string.IsNullOrEmpty(_soundSource) ? ":audio=\"" + _soundSource.Replace("\"", "\\\"") + "\"" : string.Empty,
                IsFisheye ? " -vf \"" + fpsFilter + fisheyeFilter + "\" " : string.Empty, //{8}
            };

            // Unused entries such as {5} without a cloud or remote output are ignored by
            // string.Format.
            string decoderParameters = string.Format(connectionStringTemplate,
                connectionParameters.ToArray());
            string loggedParameters = decoderParameters;
            if (!string.IsNullOrEmpty(_streamToCloudUrl)) loggedParameters = loggedParameters.Replace(_streamToCloudUrl, "***");
            if (!string.IsNullOrEmpty(_remoteReceiverUrl)) loggedParameters = loggedParameters.Replace(_remoteReceiverUrl, "***");
            // Masks user info in any URL after the cloud and remote URLs were replaced whole.
            loggedParameters = Regex.Replace(loggedParameters, "://[^/@\\s\"]+@", "://***@");
            Monitoring.Logger.Warning("connection string: " + loggedParameters);
            return decoderParameters;
        }
    }
}
