// Stand-in for an IP camera's ONVIF service, on 127.0.0.1 only: the SOAP actions the program
// calls, answered from the camera's own state, each request's UsernameToken digest checked
// against the camera's user and password, and the PTZ state that the moves change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace StubCamera
{
    public partial class CameraServer
    {
        public const string OnvifPath = "/onvif/device_service";

        static readonly XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        static readonly XNamespace tds = "http://www.onvif.org/ver10/device/wsdl";
        static readonly XNamespace trt = "http://www.onvif.org/ver10/media/wsdl";
        static readonly XNamespace tptz = "http://www.onvif.org/ver20/ptz/wsdl";
        static readonly XNamespace tt = "http://www.onvif.org/ver10/schema";
        static readonly XNamespace ter = "http://www.onvif.org/ver10/error";

        public string User { get; set; } = "admin";
        public string Password { get; set; } = "admin";

        /// <summary>
        /// Preset tokens with their names and pan, tilt and zoom positions.
        /// </summary>
        public readonly Dictionary<string, Tuple<string, float, float, float>> Presets = new Dictionary<string, Tuple<string, float, float, float>>
        {
            { "1", Tuple.Create("Door", 0.5f, -0.2f, 0.1f) },
            { "2", Tuple.Create("", -0.8f, 0.3f, 0.6f) }
        };

        public readonly PtzState Ptz = new PtzState();

        public class PtzState
        {
            public float Pan, Tilt, Zoom;
            public float PanSpeed, TiltSpeed, ZoomSpeed;
            public string ProfileToken;
            public bool IsMoving => PanSpeed != 0 || TiltSpeed != 0 || ZoomSpeed != 0;
        }

        bool ServeOnvif(Request request, Stream stream)
        {
            if (request.Method != "POST" || !request.Path.StartsWith("/onvif/"))
                return false;

            XElement envelope = XDocument.Parse(Encoding.UTF8.GetString(request.Body)).Root;
            XElement action = envelope.Element(soap + "Body").Elements().First();
            bool authorized = IsAuthorized(envelope);
            XElement answer;
            lock (Ptz)
            {
                answer = authorized ? Answer(action) : null;
            }
            if (answer == null)
            {
                Respond(stream, "400 Bad Request", "application/soap+xml; charset=utf-8", Envelope(new XElement(soap + "Fault",
                    new XElement(soap + "Code", new XElement(soap + "Value", "s:Sender"),
                        new XElement(soap + "Subcode", new XElement(soap + "Value", authorized ? "ter:ActionNotSupported" : "ter:NotAuthorized"))),
                    new XElement(soap + "Reason", new XElement(soap + "Text", authorized ? "Action not supported" : "Sender not authorized")))));
                return true;
            }
            Respond(stream, "200 OK", "application/soap+xml; charset=utf-8", Envelope(answer));
            return true;
        }

        byte[] Envelope(XElement body)
        {
            var envelope = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", soap), new XAttribute(XNamespace.Xmlns + "ter", ter),
                new XElement(soap + "Body", body));
            return Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// The digest must be Base64(SHA-1(nonce + created + password)) for the camera's user.
        /// </summary>
        bool IsAuthorized(XElement envelope)
        {
            XElement token = envelope.Descendants(wsse + "UsernameToken").FirstOrDefault();
            if (token == null || (string)token.Element(wsse + "Username") != User)
                return false;
            byte[] nonce = Convert.FromBase64String((string)token.Element(wsse + "Nonce"));
            byte[] created = Encoding.UTF8.GetBytes((string)token.Element(wsu + "Created") + Password);
            using (var sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(nonce.Concat(created).ToArray())) == (string)token.Element(wsse + "Password");
        }

        XElement Answer(XElement action)
        {
            switch (action.Name.LocalName)
            {
                case "GetDeviceInformation":
                    return new XElement(tds + "GetDeviceInformationResponse",
                        new XElement(tds + "Manufacturer", "StubCam"),
                        new XElement(tds + "Model", "SC-100"),
                        new XElement(tds + "FirmwareVersion", "1.0.0"),
                        new XElement(tds + "SerialNumber", "0001"),
                        new XElement(tds + "HardwareId", "stub"));
                case "GetScopes":
                    return new XElement(tds + "GetScopesResponse",
                        new[] { "name/Stub%20Camera", "location/Office", "type/video_encoder" }.Select(scope =>
                            new XElement(tds + "Scopes", new XElement(tt + "ScopeDef", "Fixed"), new XElement(tt + "ScopeItem", "onvif://www.onvif.org/" + scope))));
                case "GetProfiles":
                    return new XElement(trt + "GetProfilesResponse",
                        new[] { "MainStream", "SubStream" }.Select((name, i) =>
                            new XElement(trt + "Profiles", new XAttribute("token", "profile_" + (i + 1)), new XAttribute("fixed", "true"),
                                new XElement(tt + "Name", name),
                                new XElement(tt + "PTZConfiguration", new XAttribute("token", "ptz0"),
                                    new XElement(tt + "Name", "PTZ"), new XElement(tt + "NodeToken", "ptz_node")))));
                case "GetStreamUri":
                    // Every profile streams the MJPEG that the camera serves.
                    return new XElement(trt + "GetStreamUriResponse", new XElement(trt + "MediaUri",
                        new XElement(tt + "Uri", BaseUrl + MjpegPath),
                        new XElement(tt + "InvalidAfterConnect", false), new XElement(tt + "InvalidAfterReboot", false), new XElement(tt + "Timeout", "PT0S")));
                case "GetAudioSources":
                    // The MJPEG stream has no sound.
                    return new XElement(trt + "GetAudioSourcesResponse");
                case "GetPresets":
                    return new XElement(tptz + "GetPresetsResponse", Presets.Select(p =>
                        new XElement(tptz + "Preset", new XAttribute("token", p.Key), new XElement(tt + "Name", p.Value.Item1))));
                // The optional Timeout of the move is ignored here, so speeds stay set until a
                // Stop, whereas ONVIF ends the move when the timeout runs out; the speeds never
                // change Pan, Tilt or Zoom.
                case "ContinuousMove":
                    Ptz.ProfileToken = (string)action.Element(tptz + "ProfileToken");
                    XElement velocity = action.Element(tptz + "Velocity");
                    XElement panTilt = velocity?.Element(tt + "PanTilt");
                    XElement zoom = velocity?.Element(tt + "Zoom");
                    if (panTilt != null)
                    {
                        Ptz.PanSpeed = Number(panTilt, "x");
                        Ptz.TiltSpeed = Number(panTilt, "y");
                    }
                    if (zoom != null)
                        Ptz.ZoomSpeed = Number(zoom, "x");
                    return new XElement(tptz + "ContinuousMoveResponse");
                case "Stop":
                    if ((bool?)action.Element(tptz + "PanTilt") ?? true)
                        Ptz.PanSpeed = Ptz.TiltSpeed = 0;
                    if ((bool?)action.Element(tptz + "Zoom") ?? true)
                        Ptz.ZoomSpeed = 0;
                    return new XElement(tptz + "StopResponse");
                case "GotoHomePosition":
                    Ptz.Pan = Ptz.Tilt = Ptz.Zoom = 0;
                    return new XElement(tptz + "GotoHomePositionResponse");
                case "GotoPreset":
                    // An unknown preset token gets the ActionNotSupported fault here, whereas
                    // ONVIF names InvalidArgVal with NoToken.
                    if (!Presets.TryGetValue((string)action.Element(tptz + "PresetToken"), out var preset))
                        return null;
                    Ptz.Pan = preset.Item2;
                    Ptz.Tilt = preset.Item3;
                    Ptz.Zoom = preset.Item4;
                    return new XElement(tptz + "GotoPresetResponse");
                default:
                    return null;
            }
        }

        static float Number(XElement element, string attribute)
        {
            return float.Parse((string)element.Attribute(attribute), CultureInfo.InvariantCulture);
        }
    }
}
