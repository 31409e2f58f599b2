// Stand-in for the ONVIF client library's data types (onvif.services), with the member names the
// program uses.
namespace onvif.services
{
    public class GetDeviceInformationResponse
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareId { get; set; }
    }

    public class Scope
    {
        public string scopeItem { get; set; }
    }

    public class Profile
    {
        public string token { get; set; }
        public string name { get; set; }
        public PTZConfiguration ptzConfiguration { get; set; }

        public override string ToString()
        {
            return name;
        }
    }

    public class PTZConfiguration
    {
        public string token { get; set; }
        public string nodeToken { get; set; }
    }

    public class PTZPreset
    {
        public string token { get; set; }
        public string name { get; set; }
    }

    public class AudioSource
    {
        public string token { get; set; }
        public int channels { get; set; }
    }

    public enum StreamType { RTPUnicast, RTPMulticast }

    public enum TransportProtocol { UDP, TCP, RTSP, HTTP }

    public class Transport
    {
        public TransportProtocol protocol { get; set; }
    }

    public class StreamSetup
    {
        public StreamType stream { get; set; }
        public Transport transport { get; set; }
    }

    public class MediaUri
    {
        public string uri { get; set; }
    }

    /// <summary>
    /// Unlike the ONVIF Vector2D and Vector1D, these types carry no space URI. Every speed is
    /// therefore sent without one, and the device reads it in its default speed space.
    /// </summary>
    public class Vector2D
    {
        public float x { get; set; }
        public float y { get; set; }
    }

    public class Vector1D
    {
        public float x { get; set; }
    }

    public class PTZSpeed
    {
        public Vector2D panTilt { get; set; }
        public Vector1D zoom { get; set; }
    }

    public class FloatRange
    {
        public float min { get; set; }
        public float max { get; set; }
    }

    public class Space2DDescription
    {
        public FloatRange xRange { get; set; }
        public FloatRange yRange { get; set; }
    }

    public class Space1DDescription
    {
        public FloatRange xRange { get; set; }
    }

    /// <summary>
    /// Empty in this stub, while the ONVIF device service capabilities hold network, security and
    /// system groups.
    /// </summary>
    public class DeviceServiceCapabilities1
    {
    }
}
