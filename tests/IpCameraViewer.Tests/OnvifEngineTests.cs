using System.Linq;
using OnvifProcessor;
using onvif.services;
using StubCamera;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// OnvifEngine as PathFinder and PtzControl use it, against the camera stand-in's ONVIF service.
    /// </summary>
    public class OnvifEngineTests
    {
        static OnvifEngine Engine(CameraServer camera, string password = "admin", string profileName = null)
        {
            return new OnvifEngine(camera.BaseUrl + CameraServer.OnvifPath, "admin", password, profileName);
        }

        [Fact]
        public void DevicePropertiesComeFromTheDevice()
        {
            using (var camera = new CameraServer())
            {
                var properties = Engine(camera).GetDeviceProperties().Result;

                Assert.Equal("Stub Camera", properties["name"]);
                Assert.Equal("Office", properties["location"]);
                Assert.Equal("1.0.0", properties["firmware"]);
                Assert.Equal("SC-100", properties["model"]);
                Assert.Equal("StubCam", properties["manufacturer"]);
                Assert.Equal(camera.BaseUrl + CameraServer.MjpegPath, properties["stream_uri"]);
                // The audio source count comes back as text, here none.
                Assert.Equal("0", properties["audio_sources"]);
            }
        }

        [Fact]
        public void ProfilesPresetsAndTheProfileChosenByName()
        {
            using (var camera = new CameraServer())
            {
                var engine = Engine(camera, profileName: "SubStream");

                Assert.Equal(new[] { "MainStream", "SubStream" }, engine.Profiles.Select(p => p.name));
                // Asking for SubStream picks the second profile. Below, an unknown name falls back
                // to profile_1, the first one listed.
                Assert.Equal("profile_2", engine.Profile.token);
                Assert.Equal("ptz_node", engine.PTZNodeToken);
                Assert.Equal(new[] { "Door", "2" }, engine.Presets.Select(p => p.ToString()));
                Assert.Equal(camera.BaseUrl + CameraServer.MjpegPath, engine.GetMediaUri().Result);
                Assert.Equal("profile_1", Engine(camera, profileName: "Unknown").Profile.token);
            }
        }

        [Fact]
        public void PtzCallsAsPtzControlMakesThemMoveTheCamera()
        {
            using (var camera = new CameraServer())
            {
                var engine = Engine(camera);
                var speed = new PTZSpeed { panTilt = new Vector2D { x = 0.5f, y = -0.25f }, zoom = new Vector1D { x = 0.1f } };

                utils.Apm.RunSynchronously(engine.Session.ContinuousMove(engine.Profile.token, speed, null));
                Assert.True(camera.Ptz.IsMoving);
                Assert.Equal(-0.25f, camera.Ptz.TiltSpeed);
                Assert.Equal("profile_1", camera.Ptz.ProfileToken);

                utils.Apm.RunSynchronously(engine.Session.Stop(engine.Profile.token, true, true));
                Assert.False(camera.Ptz.IsMoving);

                utils.Apm.RunSynchronously(engine.Session.GotoPreset(engine.Profile.token, engine.Presets[0].PTZPreset.token, speed));
                Assert.Equal(0.5f, camera.Ptz.Pan);
                Assert.Equal(0.1f, camera.Ptz.Zoom);

                // Going home puts pan and zoom back to zero after the preset set them.
                utils.Apm.RunSynchronously(engine.Session.GotoHomePosition(engine.Profile.token, speed));
                Assert.Equal(0f, camera.Ptz.Pan);
                Assert.Equal(0f, camera.Ptz.Zoom);
            }
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            using (var camera = new CameraServer())
            {
                var engine = Engine(camera, password: "wrong");

                // A refused login gives nulls from the engine's queries and properties instead of
                // throwing.
                Assert.Null(engine.GetDeviceProperties().Result);
                Assert.Null(engine.GetMediaUri().Result);
                Assert.Null(engine.Profile);
                Assert.Null(engine.PTZNodeToken);

                // A password that holds the address's own characters is refused too, as a wrong one.
                Assert.Null(Engine(camera, password: "a/b@c#d").GetDeviceProperties().Result);
            }
        }
    }
}
