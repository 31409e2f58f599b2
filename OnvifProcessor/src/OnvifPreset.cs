/*
 * Wraps a PTZ preset so that it displays as its name, or as its token when the name is null, empty
 * or only whitespace.
 */
namespace OnvifProcessor
{
    using System;

    using onvif.services;

    public class OnvifPreset
    {
        public OnvifPreset(PTZPreset ptzPreset)
        {
            PTZPreset = ptzPreset;
        }

        public PTZPreset PTZPreset { get; set; }

        public override string ToString()
        {
            if (String.IsNullOrWhiteSpace(PTZPreset.name))
            {
                return PTZPreset.token;
            }
            else
            {
                return PTZPreset.name;
            }
        }
    }
}
