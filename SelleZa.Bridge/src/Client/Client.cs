namespace SelleZa.Bridge.Client
{
    using SelleZa.Bridge.Domain.Models;

    /// <summary>
    /// What the client application gives the hub client for the bridge's requests.
    /// </summary>
    public interface ICallbackRegistry
    {
        string AssemblyVersion { get; }

        byte[] GetSnapshot(string cameraId);

        byte[] GetSnapshotByMotionDetected(string cameraId, string token = "");

        LiveStream GetLiveStream(string cameraId);
    }
}

namespace SelleZa.Bridge.Client.Authentication
{
    public interface IAuthenticationProvider
    {
        bool CheckToken(string token);

        bool CheckPassword(string password);

        string GetToken();
    }

    /// <summary>
    /// Checks the token and the password it was made with, and gives the token for the password.
    /// </summary>
    public class DefaultBotAuthentication : IAuthenticationProvider
    {
        private readonly string _password;
        private readonly string _token;

        public DefaultBotAuthentication(string password, string token, string applicationId)
        {
            _password = password;
            _token = token;
        }

        public bool CheckToken(string token)
        {
            return !string.IsNullOrEmpty(_token) && token == _token;
        }

        public bool CheckPassword(string password)
        {
            return !string.IsNullOrEmpty(_password) && password == _password;
        }

        public string GetToken()
        {
            return _token;
        }
    }
}

namespace SelleZa.Bridge.Client.EventArguments
{
    using System;

    public class HubDisconnectedEventArgs : EventArgs
    {
    }
}
