/*
 * Event arguments that carry a text payload, the process it came from and when it arrived.
 */
using System;
using System.Diagnostics;

namespace MediaStreamProcessor
{
    public class DataReceived : EventArgs
    {
        public string Data { get; set; }
        public Process Process { get; set; }
        public DateTime DateTimeReceived { get; set; }
    }
}
