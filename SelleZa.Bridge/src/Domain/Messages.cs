namespace SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeToApp.Requests
{
    /// <summary>
    /// A request of the bridge that carries the token of the asking user.
    /// </summary>
    public class BaseTokenRequest
    {
        public string Token { get; set; }
    }

    public class SnapshotToClientRequest : BaseTokenRequest
    {
        public string CameraId { get; set; }
    }

    public class LiveStreamToClientRequest : BaseTokenRequest
    {
        public string CameraId { get; set; }
    }
}

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Requests
{
    /// <summary>
    /// Sent as the "handshake" query value when the client connects.
    /// </summary>
    public class HandshakeRequest
    {
        public string InstanceId { get; set; }

        public bool AuthRequired { get; set; }

        public string TimeZoneId { get; set; }
    }
}

namespace SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses
{
    using System.Collections.Generic;
    using SelleZa.Bridge.Domain.Models;

    /// <summary>
    /// What every answer of the client application carries.
    /// </summary>
    public class BaseResponse
    {
        public string InstanceId { get; set; }

        public RequestResult Result { get; set; }
    }

    public class SnapshotResponse : BaseResponse
    {
        public string CameraId { get; set; }

        public byte[] File { get; set; }

        public string Detected { get; set; }
    }

    public class CurrentDateTimeResponse : BaseResponse
    {
        public string TimeZoneId { get; set; }
    }

    public class ConfigurationResponse : CurrentDateTimeResponse
    {
        public string AssemblyVersion { get; set; }

        public List<Camera> Cameras { get; set; } = new List<Camera>();
    }

    public class TokenResponse : CurrentDateTimeResponse
    {
        public string Token { get; set; }
    }

    public class LiveStreamResponse : BaseResponse
    {
        public string CameraId { get; set; }

        public LiveStream Uri { get; set; }
    }
}
