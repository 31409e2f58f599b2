using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace MediaStreamProcessor
{
    /// <summary>
    /// A helper class to convert char and string in ffmpeg and C#
    /// </summary>
    internal static class FFmpegHelper
    {
        /// <summary>
        /// Gets the error message based on the error code
        /// </summary>
        /// <param name="error">The error code</param>
        /// <returns>The message of the error code</returns>
        public static unsafe string av_strerror(int error)
        {
            // 1024 bytes on the stack holds the error text from av_strerror, which writes a
            // null-terminated string.
            var bufferSize = 1024;
            var buffer = stackalloc byte[bufferSize];
            ffmpeg.av_strerror(error, buffer, (ulong) bufferSize);
            // Reads up to the terminating null, so the result is a managed copy made before the
            // stack buffer goes away.
            return Marshal.PtrToStringAnsi((IntPtr) buffer);
        }

        /// <summary>
        /// Throws the exception if error is smaller than 0, i.e. return value of send/receive frame is smaller than 0, there are something wrong
        /// </summary>
        /// <param name="error">The return value of send/receive frame</param>
        /// <returns>The error code itself</returns>
        public static int ThrowExceptionIfError(this int error)
        {
            // Negative return codes are failures; zero and positive values pass through, so calls
            // can be chained.
            if (error < 0)
            {
                throw new ApplicationException(av_strerror(error));
            }

            return error;
        }
    }
}
