using IpCameraViewer.Properties;

namespace IpCameraViewer
{
    /// <summary>
    /// The program-wide settings as the parts read them, kept in Properties.Settings.
    /// </summary>
    public static class ApplicationProperties
    {
        public static RemoteAccessSettings RemoteAccessSettings { get; } = new RemoteAccessSettings();
    }

    /// <summary>
    /// Remote access through the cloud bridge: whether it is allowed, and what the connection to
    /// the bridge needs.
    /// </summary>
    public class RemoteAccessSettings
    {
        public bool IsRemoteAccessAllowed => Settings.Default.IsRemoteAccessAllowed;
        public string ApplicationId => Settings.Default.RemoteApplicationId;
        public string ApiUrl => Settings.Default.RemoteApiUrl;
        public bool IsAuthRequired => Settings.Default.IsRemoteAuthRequired;
        public string AuthPassword => Settings.Default.RemoteAuthPassword;
        public string CloudToken => Settings.Default.RemoteCloudToken;
    }

    /// <summary>
    /// The recording settings that the live view reads each time it needs them.
    /// </summary>
    public class AdvancedSettings
    {
        public bool IsVideoConversionEnabled => Settings.Default.IsVideoConversionEnabled;
        public double VideoRecordDurationMinutes => Settings.Default.VideoRecordDurationMinutes;
        public double VideoRecordDurationMilliSeconds => VideoRecordDurationMinutes * 60000;
    }
}
