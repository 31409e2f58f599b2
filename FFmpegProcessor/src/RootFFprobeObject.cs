/*
 * Top level of ffprobe's JSON output: its stream list and error object.
 */
using System.Collections.Generic;

namespace FFmpegProcessor
{
	public class RootFFprobeObject
	{
		public List<StreamInfo> streams { get; set; }
		public ErrorInfo error { get; set; }
	}
}
