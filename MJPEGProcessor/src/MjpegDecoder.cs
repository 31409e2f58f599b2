/*
 * Builds and checks MJPEG camera sources for the shared decoder base class. GetInstance hands out
 * one decoder per camera and path key, creating it through the private constructor only on a cache
 * miss. CreateConnectionString turns the viewing settings into an ffmpeg argument line that reads
 * the MJPEG input and sends MPEG-2 in MPEG-TS to two named pipes, plus optional RTMP outputs.
 * CheckStream is a separate static probe that opens the URL and looks for a JPEG marker in the
 * first bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using MediaStreamProcessor;
using System.IO;

namespace MJPEGProcessor
{
    public class MjpegDecoder : MediaStreamDecoder
    {
        private bool _isBasicAuth = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cameraId">Camera ID.</param>
        /// <param name="path">The address to the video stream.</param>
        /// <param name="username">Username for basic authorization.</param>
        /// <param name="password">Password for basic authorization.</param>
        /// <param name="basicAuth">Whether to send the basic authorization header.</param>
        /// <param name="streamToUrl">The address to the cloud storage.</param>
        /// <param name="isFisheye">Whether the camera delivers fisheye images.</param>
        /// <param name="remoteReceiverUrl">The address of the remote receiver.</param>
        private MjpegDecoder(long cameraId, string path, string username = null, string password = null, bool basicAuth = false, string streamToUrl = null, bool isFisheye = false, string remoteReceiverUrl = null)
        {
            _cameraId = cameraId;
            _path = path;
            _username = username;
            _password = password;
            _isBasicAuth = basicAuth;
            _streamToCloudUrl = streamToUrl;
            IsFisheye = isFisheye;
            _remoteReceiverUrl = remoteReceiverUrl;
        }

        #region Base class overrides

		/// <summary>
		/// On a cache hit the cached decoder is returned as it is, so the credential, URL and
		/// fisheye arguments of this call are ignored; only its event handlers are cleared so
		/// earlier subscribers stop receiving events.
		/// </summary>
		public static MediaStreamDecoder GetInstance(long cameraId, string path, string username = null, string password = null, bool basicAuth = false, string streamToUrl = null, bool isFisheye = false, string remoteReceiverUrl = null)
		{
			string cacheKey = MediaStreamDecoder.GetCacheKey(cameraId, path);
			MediaStreamDecoder decoder = MediaStreamDecoder.GetCachedDecoder(cacheKey);
			if (decoder == null)
			{
				decoder = new MjpegDecoder(cameraId, path, username, password, basicAuth, streamToUrl, isFisheye, remoteReceiverUrl);
				MediaStreamDecoder.AddDecoderToCache(decoder);
			}
			else
			{
				decoder.ClearEventHandlers();
			}
			return decoder;
		}

		protected override string CreateConnectionString (string streamPath)
		{
			int viewingQscale = ViewingQscale;
			int viewingFps = ViewingFps;
			int viewingWidth = (int)ViewingResolution.Width;

			// The tee muxer writes the one encoded stream to both pipes, the frame pipe and the
			// recorder pipe, without encoding twice.
			string connString = "  -err_detect careful -nostdin -reconnect 1 -reconnect_at_eof 1 -reconnect_streamed 1 -reconnect_delay_max {1} -use_wallclock_as_timestamps 1 -hwaccel {7} -f mjpeg -i \"{2}\" {0}{3}{4}{5}{6} -pix_fmt yuv420p -c:v mpeg2video -tune zerolatency -preset ultrafast -y -f tee -map 0:v \"[f=mpegts]\\\\\\\\.\\\\pipe\\\\" + PipedFrames.PipeName + "|[f=mpegts]\\\\\\\\.\\\\pipe\\\\" + PipedRecorder.PipeName +"\"";
			// These appended outputs reuse the {3} and {6} placeholders, so they must be added
			// before the String.Format call below to get the same quality and fisheye filter as
			// the viewing output.
			if (!String.IsNullOrEmpty(_streamToCloudUrl))
			{
				// Quotes become %22 so the URL cannot close the quoted argument early.
				string cloudUrl = "\"" + _streamToCloudUrl.Replace("\"", "%22") + "\"";
				// URLs containing one of these host substrings get the flv video codec; every
				// other cloud URL gets h264, both in an flv container.
				if(_streamToCloudUrl.ToLower().Contains("youtube") || _streamToCloudUrl.ToLower().Contains("fb.com") || _streamToCloudUrl.ToLower().Contains("facebook.com"))
					connString += " {3} -c:v flv -pix_fmt yuv420p {6} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 " + cloudUrl;
				else
					connString += " {3} -c:v h264 -pix_fmt yuv420p {6} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 " + cloudUrl;
			}
			// The remote receiver output is added only when a URL is set and remote viewing is not
			// blocked.
			if (!String.IsNullOrEmpty(_remoteReceiverUrl) && !IsRemoteViewBlocked)
			{
				connString += " -c:v h264 -pix_fmt yuv420p {6} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" + _remoteReceiverUrl.Replace("\"", "%22") + "\"";
			}
			// Example: a 1280 width on a non-fisheye camera gives scale='min(1280,
			// iw)':trunc(ow/a/2)*2, so a 1920x1080 source becomes 1280x720 with the height rounded
			// down to an even number for yuv420p. A fisheye camera drops {5} and puts its scale
			// into the v360 chain of {6}. A silent audio source ({0}) is added only when streaming
			// to the cloud with sound off. The timeout uses integer division, so 15000 ms gives 15
			// and 1500 ms gives 1. A qscale of 0 is still passed; only negative values are left
			// out.
			var args = new List<object>()
			{
				String.IsNullOrEmpty(_streamToCloudUrl) || IsSoundEnabled ? String.Empty : " -f lavfi -i anullsrc ", // {0} - Whether to create mute soundtrack
				(Utils.NetConnectionTimeout / 1000).ToString(),  // {1} - Reconnect timeout for IP-cameras in seconds
				streamPath == null ? null : streamPath.Replace("\"", "%22"),  // {2} - Stream path
				viewingQscale < 0 ? String.Empty : " -q:v " + viewingQscale.ToString(),           // {3} - Quality (of viewing)
				viewingFps <= 0 ? String.Empty : " -r " + viewingFps.ToString(),                // {4} - FPS (of viewing)
				viewingWidth <= 0 || IsFisheye ? String.Empty : 
				" -vf \"scale='min(" + viewingWidth.ToString() + ", iw)':trunc(ow/a/2)*2:flags=bilinear\"",    // {5} - Width (of viewing)
				IsFisheye ? " -vf \"v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:out_frot='030210':out_forder='urfdlb',scale='" + viewingWidth.ToString() + "':trunc(ow/a/2)*2:flags=bilinear\" " : String.Empty, // {6} - Fisheye image format parameters (of viewing)
				Utils.IsSystemLocked() ? " none " : " auto "     // {7} - Whether to use GPU (dxva2) or not
			};
			
			return String.Format(connString, args.ToArray());
		}
#endregion // Base class overrides



        /// <summary>
        /// The Uri is built outside the try, so a malformed path throws to the caller, while every
        /// failure inside the try returns false.
        /// </summary>
        public static bool CheckStream(string mediaPath, string username, string password, bool isBasicAuth)
        {
			Uri uri = new Uri(mediaPath);
            bool success = false;
            try
            {
			    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(uri);
                req.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

                // With basic auth the header is added up front as Base64 of "user:pass" in
                // ISO-8859-1, so the first request is already authorized, alongside the
                // Credentials used for challenge-based schemes.
                if (!String.IsNullOrEmpty(username) || !String.IsNullOrEmpty(password))
                {
                    req.Credentials = new NetworkCredential(username, password);

                    if (isBasicAuth)
                    {
                        string authInfo = String.Format("{0}:{1}", username, password);
                        string auth = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(authInfo));
                        req.Headers.Add("Authorization", "Basic " + auth);
                    }
                }
                using (WebResponse resp = req.GetResponse())
                {
                    success = CheckResponse(resp);
                }
            }
            catch (Exception)
            {
            }

            return success;
        }

        private static bool CheckResponse(WebResponse resp)
        {
            try
            {
				var contentTypeDescriptor = resp.Headers["Content-Type"];
				// A Content-Type with no parameter cannot carry a multipart boundary and is
				// rejected, while a missing header still goes on to the byte scan.
				if (!String.IsNullOrEmpty(contentTypeDescriptor) && !contentTypeDescriptor.Contains("="))		// Full content type is of "multipart/x-mixed-replace;boundary=ipcamera" or similar
					return false;
				
				using (var stream = resp.GetResponseStream())
                {
					// The timeout bounds each read, and a timed-out read throws and is caught,
					// giving false.
					stream.ReadTimeout = Utils.NetConnectionTimeout;
                    using (var reader = new BinaryReader(stream))
                    {
						byte[] chunk = null;
						// At most 16 chunks are read, and the first chunk that contains the JPEG
						// marker ends the probe with true.
						for (int i=0; i<16; ++i)
						{
							chunk = reader.ReadBytes(Constants.MJPEG_CHUNK_SIZE);		// 200 KBytes
							if (chunk == null)
								return false;

							if (Utils.Find(chunk, Constants.JPEG_HEADER) >= 0)
								return true;
						}
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
	}
}
