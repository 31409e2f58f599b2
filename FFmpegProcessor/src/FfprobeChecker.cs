/*
 * Runs the ffprobe executable on a media path or stream URL and turns its JSON report into a
 * RootFFprobeObject. GetFFprobeResult starts CheckMediaProperties on a background task. It then
 * polls the shared _ffprobeResult field until ParseJson fills it, the timeout passes or the token
 * is cancelled. The last path and its result are kept, so a repeated call with the same path
 * returns the stored result, even null, without probing again. CheckMediaExists and the stream
 * getters all go through that call and then read the stream list or error.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Monitoring;
using Newtonsoft.Json;

namespace FFmpegProcessor {
    public class FFprobeChecker {
        
        /// <summary>
        /// Upper bound of the wait in GetFFprobeResult, in milliseconds; with a 20 ms poll that is
        /// 650 checks, about 13 seconds.
        /// </summary>
        private static int RTSP_CONNECTION_ON_CHECK_TIMEOUT  = 13000;

        /// <summary>
        /// Result codes of CheckMediaExists; access denied is chosen only when no video stream was
        /// found and the error text names 401 or 403.
        /// </summary>
        public static int RTSP_NO_VIDEO = 0;
        public static int RTSP_VIDEO_WITHOUT_SOUND = 1;
        public static int RTSP_VIDEO_SOUND = 2;
        public static int RTSP_ACCESS_DENIED = 3;
        
		/// <summary>
		/// Set by the worker task and killed by GetFFprobeResult on timeout, so it is touched from
		/// both threads.
		/// </summary>
		private Process _process;
		private RootFFprobeObject _ffprobeResult;
		private string _videoSource;

		private CancellationToken _cancellationToken;

		public bool IsUdpDetected { get; private set; }


		public FFprobeChecker()
		{
		    // Nothing keeps the source, so this token can never be cancelled and only the timeout
		    // ends the wait.
		    _cancellationToken = new CancellationTokenSource().Token;
		}

        public FFprobeChecker(CancellationToken ct) {
            _cancellationToken = ct;
        }

        public RootFFprobeObject GetFFprobeResult(string mediaPath) {
            // Only a new path starts a probe; clearing the old result first lets the poll loop
            // below tell when the new one arrives.
            if (_videoSource != mediaPath) {
                _videoSource = mediaPath;
                _ffprobeResult = null;

                if (!_cancellationToken.IsCancellationRequested)
                {
 
                    Task.Factory.StartNew(
                        () => {
                            CheckMediaProperties(mediaPath);
                        }, _cancellationToken);

                    int delay = 20;
                    for (int i = 0; i < RTSP_CONNECTION_ON_CHECK_TIMEOUT/delay; i++) {
                        if (_ffprobeResult != null) break;
                        if (_cancellationToken.IsCancellationRequested) break;
                        System.Threading.Thread.Sleep(delay);
                    }

                    // On timeout the ffprobe process is ended so it does not outlive the wait; one
                    // that already ended was closed by the worker.
                    if (_ffprobeResult == null) {
                        try {
                            if (_process != null) {
                                try { _process.Kill(); } catch (InvalidOperationException) { }
                                _process.Close();
                                _process.Dispose();
                            }
                        }
                        catch (Exception ex) {
                            Logger.Error(ex);
                        }

                    }
                }
                else
                {
                    // A token already cancelled gives null, but the path stays recorded, so a
                    // later call with the same path also returns null.
                    return null;
                }
            }

            return _ffprobeResult;
        }


        /// <summary>
        /// Example: one video and one audio stream give 2, video alone gives 1, no streams with an
        /// error text containing 401 gives 3, and no result at all gives 0.
        /// </summary>
        public int CheckMediaExists(string mediaPath) {
            RootFFprobeObject results = GetFFprobeResult(mediaPath);

            bool hasVideo = false;
            bool hasSound = false;
            
            if (results != null ) {
                if (results.streams != null) {
                    foreach (StreamInfo stream in results.streams) {
                        if (stream.CodecType == "video") 
							hasVideo = true;
						else if (stream.CodecType == "audio") 
							hasSound = true;
					}
				}
			}

		    if (hasVideo & hasSound)
		    {
		        return RTSP_VIDEO_SOUND;
		    }
		    else if(hasVideo && !hasSound)
		    {
		         return RTSP_VIDEO_WITHOUT_SOUND;
		    }
            else if (results != null && results.error != null && results.error.Message != null)
                {
                    if (results.error.Message.Contains("403") || results.error.Message.Contains("401"))
                    {
                        return RTSP_ACCESS_DENIED;
                    }
                }
		    return RTSP_NO_VIDEO;
		}


        /// <summary>
        /// Any exception here ends the task with _ffprobeResult still null, so GetFFprobeResult
        /// waits until its timeout.
        /// </summary>
        void CheckMediaProperties(string connectionString, bool isPreferTcp = true) {
            string output = String.Empty;
            
            try {
                var isRtsp = connectionString.ToLower().Contains("rtsp://");

                string processArguments = string.Format(
                    "-v quiet -print_format json -show_format -show_error -show_streams {0} \"{1}\" -hide_banner",
                    isRtsp & isPreferTcp ? "-rtsp_flags prefer_tcp" : string.Empty, connectionString.Replace("\"", "\\\""));

                var startInfo = new ProcessStartInfo("FFmpeg/ffprobe-ipcamerasoftware", processArguments) {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true
                };
                _process = Process.Start(startInfo);
            
		        try{
		        _process.PriorityClass = ProcessPriorityClass.Normal;
		        }  catch (Exception exp) {
		            Logger.Error(exp);
		        }
            
                // Reading to the end before WaitForExit keeps ffprobe from blocking on a full
                // output pipe.
                output = _process.StandardOutput.ReadToEnd();

                _process.WaitForExit();
                _process.Close();
                    
                if (!string.IsNullOrEmpty(output))
                {
                    // Retried once without prefer_tcp; the nested call parses its own output and
                    // sets IsUdpDetected, and the return skips parsing this run's output.
                    if (output.Contains("Invalid data found") && isPreferTcp)
                    {
                        CheckMediaProperties(connectionString, false);
                        return;
                    }
                }
            }
            catch (Exception ex) {
                throw new Exception("FFprobeEngine: Error Retrieving 'ffprobe' Results", ex);
            }
            finally {
                if (_process != null) {
					_process.Close();
				}
			}

		    try {
		        ParseJson(output);
		        // Set only after parsing succeeds; false means the first, TCP-preferring run gave
		        // the result.
		        IsUdpDetected = !isPreferTcp;
		    }
		    catch (Exception ex) {
		        throw new Exception("FFprobeEngine: Error parsing 'ffprobe' results", ex);
		    }
        }

		void ParseJson(string message) {
			// Assigning this field is what ends the poll loop in GetFFprobeResult.
			_ffprobeResult = JsonConvert.DeserializeObject<RootFFprobeObject>(message);
		}

		public RootFFprobeObject GetMediaInfo(string mediaPath) {
			return GetFFprobeResult(mediaPath);
		}

		public StreamInfo GetVideoInfo(string mediaPath) {
			return GetStreamInfo(mediaPath, "video");
		}
		public StreamInfo GetAudioInfo(string mediaPath) {
			return GetStreamInfo(mediaPath, "audio");
		}

		/// <summary>
		/// Returns the first stream whose codec type matches exactly, or null when there is no
		/// result, no streams or no match.
		/// </summary>
		public StreamInfo GetStreamInfo(string mediaPath, string codecType) {
			RootFFprobeObject rootObj = GetMediaInfo(mediaPath);

			if (rootObj != null && rootObj.streams != null && rootObj.streams.Count > 0) {
			    foreach (var streamInfo in rootObj.streams) {
                    if(streamInfo.CodecType == codecType)
                        return streamInfo;
			    }
			}
			return null;
		}

	}
}
