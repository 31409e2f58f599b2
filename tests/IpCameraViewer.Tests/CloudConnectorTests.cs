using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CloudGate;
using Newtonsoft.Json.Linq;
using SelleZa.Bridge.Domain;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// CloudConnector.Connect as the program calls it, against the bridge hub stand-in.
    /// </summary>
    public class CloudConnectorTests
    {
        /// <summary>
        /// Yard is listed first. The configuration test expects ids 3 then 7, an order that fits
        /// both OrderNumber and Id, so it does not tell which one the connector sorts by.
        /// </summary>
        static readonly IList<Camera> Cameras = new List<Camera>
        {
            new Camera { Id = "7", Name = "Yard", OrderNumber = 2 },
            new Camera { Id = "3", Name = "Door", OrderNumber = 1 }
        };

        [Fact]
        public void ConnectsWithItsHandshakeAndSeesTheHubGoAway()
        {
            // Not in a using block, because the test disposes the hub midway. The second Dispose
            // in finally returns at once because of the hub's stopped flag.
            var hub = new BridgeHubProcess();
            var connector = new CloudConnector();
            var connected = new ManualResetEventSlim();
            var disconnected = new ManualResetEventSlim();
            connector.Connected += (s, e) => connected.Set();
            connector.Disconnected += (s, e) => disconnected.Set();
            try
            {
                Assert.True(connector.Connect("app-1", hub.Url, true, "secret", "token-1", "1.2.3", Cameras));
                // Read without waiting, so Connected must already have been raised when Connect
                // returns true.
                Assert.True(connected.IsSet);

                JObject handshake = JObject.Parse(JArray.Parse(hub.Get("control/handshakes")).Last().ToString());
                Assert.Equal("app-1", (string)handshake["InstanceId"]);
                Assert.True((bool)handshake["AuthRequired"]);
                Assert.Equal(TimeZoneInfo.Local.Id, (string)handshake["TimeZoneId"]);

                // Killing the hub process must raise Disconnected within 20 s and leave
                // IsConnected false.
                hub.Dispose();
                Assert.True(disconnected.Wait(TimeSpan.FromSeconds(20)));
                Assert.False(connector.IsConnected);
            }
            finally
            {
                connector.Close();
                hub.Dispose();
            }
        }

        [Fact]
        public void AnswersTheDateAndTheConfiguration()
        {
            using (var hub = new BridgeHubProcess())
            {
                var connector = new CloudConnector();
                try
                {
                    Assert.True(connector.Connect("app-2", hub.Url, false, null, null, "1.2.3", Cameras));

                    hub.Call("GetCurrentDateTime", "");
                    JObject date = hub.Received("SendDateTime");
                    Assert.Equal(TimeZoneInfo.Local.Id, (string)date["TimeZoneId"]);
                    Assert.Equal((int)RequestResult.OK, (int)date["Result"]);

                    // This connection was made with authentication off, so an empty token still
                    // gets the configuration back.
                    hub.Call("GetConfiguration", new { Token = "" });
                    JObject configuration = hub.Received("SendConfiguration");
                    Assert.Equal("app-2", (string)configuration["InstanceId"]);
                    Assert.Equal("1.2.3", (string)configuration["AssemblyVersion"]);
                    Assert.Equal(new[] { "3", "7" }, configuration["Cameras"].Select(c => (string)c["Id"]));
                }
                finally
                {
                    connector.Close();
                }
            }
        }

        [Fact]
        public void WithAuthenticationOnlyTheRightTokenAndPasswordPass()
        {
            using (var hub = new BridgeHubProcess())
            {
                var connector = new CloudConnector();
                try
                {
                    Assert.True(connector.Connect("app-3", hub.Url, true, "secret", "token-3", "1.2.3", Cameras));

                    // With authentication on, a wrong token gets AuthenticationFailed and an empty
                    // camera list rather than no answer.
                    hub.Call("GetConfiguration", new { Token = "wrong" });
                    JObject refused = hub.Received("SendConfiguration");
                    Assert.Equal((int)RequestResult.AuthenticationFailed, (int)refused["Result"]);
                    Assert.Empty(refused["Cameras"]);

                    hub.Call("GetToken", "wrong");
                    Assert.Equal((int)RequestResult.AuthenticationFailed, (int)hub.Received("SendToken")["Result"]);

                    hub.Call("GetToken", "secret");
                    // Asks for the second SendToken, because the first one received was the
                    // refusal above. The right password gets back the token given to Connect.
                    JObject token = hub.Received("SendToken", 2);
                    Assert.Equal((int)RequestResult.OK, (int)token["Result"]);
                    Assert.Equal("token-3", (string)token["Token"]);
                }
                finally
                {
                    connector.Close();
                }
            }
        }
    }
}
