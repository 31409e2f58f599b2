/*
 * Holds the code and message of the error object in ffprobe's JSON output.
 */
using Newtonsoft.Json;

namespace FFmpegProcessor
{
 public  class ErrorInfo
    {
        [JsonProperty(PropertyName = "code")]
        public int Code { get; set; }

      
        [JsonProperty(PropertyName = "string")]
        public string Message { get; set; }
    }
}
