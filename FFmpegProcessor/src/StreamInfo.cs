/*
 * Maps one ffprobe stream entry and derives durations from its seconds values.
 */
using System;
using Newtonsoft.Json;

namespace FFmpegProcessor
{
	public class StreamInfo
	{
		[JsonProperty(PropertyName = "index")]
		public string Index { get; set; }

		[JsonProperty(PropertyName = "codec_name")]
		public string CodecName { get; set; }

		[JsonProperty(PropertyName = "codec_type")]
		public string CodecType { get; set; }

		[JsonProperty(PropertyName = "width")]
		public int Width { get; set; }

		[JsonProperty(PropertyName = "height")]
		public int Height { get; set; }

		[JsonProperty(PropertyName = "duration")]
		public double DurationTotal { get; set; }

		[JsonProperty(PropertyName = "start_time")]
		public double StartTime { get; set; }

		public TimeSpan DurationMinusStart
		{
		    // Truncates the difference to whole seconds before scaling, e.g. 10.7 - 0.2 = 10.5
		    // gives 10 s.
		    get { return new TimeSpan((long)(DurationTotal-StartTime) * TimeSpan.TicksPerSecond); }
		}

        public TimeSpan Duration
        {
            // Scales before truncating, so 10.7 stays 10.7 s.
            get { return new TimeSpan((long)(DurationTotal * TimeSpan.TicksPerSecond)); }
        }

        [JsonProperty(PropertyName = "bit_rate")]
		public int BitRate { get; set; }
	}
}
