namespace SelleZa.Bridge.Domain
{
    /// <summary>
    /// A camera that the client application announces to the bridge.
    /// </summary>
    public class Camera
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int OrderNumber { get; set; }
    }

    /// <summary>
    /// The client application's state towards the bridge; Online is another name of Connected.
    /// </summary>
    public enum ClientState
    {
        Disconnected,
        Connected,
        Online = Connected
    }

    public enum RequestResult
    {
        OK,
        AuthenticationFailed
    }
}

namespace SelleZa.Bridge.Domain.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// A camera's live stream: where it is sent to, and the links it can be watched at.
    /// </summary>
    public class LiveStream
    {
        public string Name { get; set; }

        public string CameraId { get; set; }

        public string Input { get; set; }

        public List<LiveStreamLink> Outputs { get; set; } = new List<LiveStreamLink>();
    }

    public class LiveStreamLink
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
