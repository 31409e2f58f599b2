// Stand-in for the ONVIF client library (odm.core, onvif, onvif.utils, utils): a device session
// whose calls send ONVIF SOAP 1.2 requests over HTTP, signed with a WS-Security UsernameToken
// digest, and read the answers into the onvif.services types. Each call is an F# Async that runs
// when it is started.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using onvif;
using onvif.services;

namespace odm.core
{
    public interface INvtSession
    {
        FSharpAsync<GetDeviceInformationResponse> GetDeviceInformation();
        FSharpAsync<Scope[]> GetScopes();
        FSharpAsync<Profile[]> GetProfiles();
        FSharpAsync<MediaUri> GetStreamUri(StreamSetup streamSetup, string profileToken);
        FSharpAsync<AudioSource[]> GetAudioSources();
        FSharpAsync<PTZPreset[]> GetPresets(string profileToken);
        FSharpAsync<Unit> ContinuousMove(string profileToken, PTZSpeed velocity, string timeout);
        FSharpAsync<Unit> Stop(string profileToken, bool panTilt, bool zoom);
        FSharpAsync<Unit> GotoHomePosition(string profileToken, PTZSpeed speed);
        FSharpAsync<Unit> GotoPreset(string profileToken, string presetToken, PTZSpeed speed);
    }

    public class NvtSessionFactory
    {
        readonly NetworkCredential _credential;

        public NvtSessionFactory(NetworkCredential credential)
        {
            _credential = credential;
        }

        /// <summary>
        /// A session with the device service at that address; the device is first asked on the
        /// first call.
        /// </summary>
        public INvtSession CreateSession(Uri deviceUri)
        {
            return new NvtSession(new SoapClient(deviceUri, _credential));
        }
    }

    class NvtSession : INvtSession
    {
        static readonly XNamespace tds = "http://www.onvif.org/ver10/device/wsdl";
        static readonly XNamespace trt = "http://www.onvif.org/ver10/media/wsdl";
        static readonly XNamespace tptz = "http://www.onvif.org/ver20/ptz/wsdl";
        static readonly XNamespace tt = SoapClient.Schema;

        readonly SoapClient _client;

        public NvtSession(SoapClient client)
        {
            _client = client;
        }

        FSharpAsync<T> Call<T>(XElement request, Func<XElement, T> read)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FSharpFunc<Unit, FSharpAsync<T>>.FromConverter(
                _ => FSharpAsync.AwaitTask(_client.Send(request).ContinueWith(answer => read(answer.Result), TaskContinuationOptions.ExecuteSynchronously))));
        }

        public FSharpAsync<GetDeviceInformationResponse> GetDeviceInformation()
        {
            return Call(new XElement(tds + "GetDeviceInformation"), r => new GetDeviceInformationResponse
            {
                Manufacturer = (string)r.Element(tds + "Manufacturer"),
                Model = (string)r.Element(tds + "Model"),
                FirmwareVersion = (string)r.Element(tds + "FirmwareVersion"),
                SerialNumber = (string)r.Element(tds + "SerialNumber"),
                HardwareId = (string)r.Element(tds + "HardwareId")
            });
        }

        public FSharpAsync<Scope[]> GetScopes()
        {
            // Only ScopeItem is read here, while an ONVIF Scope also carries a ScopeDef (Fixed or
            // Configurable), which this stub leaves out.
            return Call(new XElement(tds + "GetScopes"), r => r.Elements(tds + "Scopes")
                .Select(s => new Scope { scopeItem = (string)s.Element(tt + "ScopeItem") }).ToArray());
        }

        public FSharpAsync<Profile[]> GetProfiles()
        {
            // Each profile gets just its token, its name and the PTZ configuration's token and
            // node token. The ONVIF Profile also carries video source, video encoder, audio and
            // other configurations, and this stub reads none of them.
            return Call(new XElement(trt + "GetProfiles"), r => r.Elements(trt + "Profiles").Select(p => new Profile
            {
                token = (string)p.Attribute("token"),
                name = (string)p.Element(tt + "Name"),
                ptzConfiguration = p.Element(tt + "PTZConfiguration") == null ? null : new PTZConfiguration
                {
                    token = (string)p.Element(tt + "PTZConfiguration").Attribute("token"),
                    nodeToken = (string)p.Element(tt + "PTZConfiguration").Element(tt + "NodeToken")
                }
            }).ToArray());
        }

        public FSharpAsync<MediaUri> GetStreamUri(StreamSetup streamSetup, string profileToken)
        {
            var request = new XElement(trt + "GetStreamUri",
                new XElement(trt + "StreamSetup",
                    new XElement(tt + "Stream", streamSetup.stream == StreamType.RTPUnicast ? "RTP-Unicast" : "RTP-Multicast"),
                    new XElement(tt + "Transport", new XElement(tt + "Protocol", streamSetup.transport.protocol.ToString()))),
                new XElement(trt + "ProfileToken", profileToken));
            // Only Uri is read here, and the InvalidAfterConnect, InvalidAfterReboot and Timeout
            // fields of the ONVIF MediaUri are dropped.
            return Call(request, r => new MediaUri { uri = (string)r.Element(trt + "MediaUri").Element(tt + "Uri") });
        }

        public FSharpAsync<AudioSource[]> GetAudioSources()
        {
            return Call(new XElement(trt + "GetAudioSources"), r => r.Elements(trt + "AudioSources").Select(a => new AudioSource
            {
                token = (string)a.Attribute("token"),
                channels = (int?)a.Element(tt + "Channels") ?? 0
            }).ToArray());
        }

        public FSharpAsync<PTZPreset[]> GetPresets(string profileToken)
        {
            // Presets get only a token and a name here, and the PTZPosition that an ONVIF preset
            // may hold is not read.
            return Call(new XElement(tptz + "GetPresets", new XElement(tptz + "ProfileToken", profileToken)),
                r => r.Elements(tptz + "Preset").Select(p => new PTZPreset { token = (string)p.Attribute("token"), name = (string)p.Element(tt + "Name") }).ToArray());
        }

        public FSharpAsync<Unit> ContinuousMove(string profileToken, PTZSpeed velocity, string timeout)
        {
            return Call(new XElement(tptz + "ContinuousMove",
                new XElement(tptz + "ProfileToken", profileToken),
                Speed(tptz + "Velocity", velocity),
                timeout == null ? null : new XElement(tptz + "Timeout", timeout)), r => (Unit)null);
        }

        public FSharpAsync<Unit> Stop(string profileToken, bool panTilt, bool zoom)
        {
            return Call(new XElement(tptz + "Stop",
                new XElement(tptz + "ProfileToken", profileToken),
                new XElement(tptz + "PanTilt", panTilt),
                new XElement(tptz + "Zoom", zoom)), r => (Unit)null);
        }

        public FSharpAsync<Unit> GotoHomePosition(string profileToken, PTZSpeed speed)
        {
            return Call(new XElement(tptz + "GotoHomePosition",
                new XElement(tptz + "ProfileToken", profileToken),
                Speed(tptz + "Speed", speed)), r => (Unit)null);
        }

        public FSharpAsync<Unit> GotoPreset(string profileToken, string presetToken, PTZSpeed speed)
        {
            return Call(new XElement(tptz + "GotoPreset",
                new XElement(tptz + "ProfileToken", profileToken),
                new XElement(tptz + "PresetToken", presetToken),
                Speed(tptz + "Speed", speed)), r => (Unit)null);
        }

        static XElement Speed(XName name, PTZSpeed speed)
        {
            if (speed == null)
                return null;
            return new XElement(name,
                speed.panTilt == null ? null : new XElement(tt + "PanTilt", new XAttribute("x", speed.panTilt.x), new XAttribute("y", speed.panTilt.y)),
                speed.zoom == null ? null : new XElement(tt + "Zoom", new XAttribute("x", speed.zoom.x)));
        }
    }
}

namespace onvif
{
    /// <summary>
    /// Posts SOAP 1.2 envelopes to the device, each with a fresh UsernameToken digest, and gives
    /// the body's answer element; a SOAP fault or an HTTP error throws.
    /// </summary>
    class SoapClient
    {
        public static readonly XNamespace Schema = "http://www.onvif.org/ver10/schema";
        static readonly XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        const string PasswordDigestType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";

        readonly Uri _address;
        readonly NetworkCredential _credential;

        public SoapClient(Uri deviceUri, NetworkCredential credential)
        {
            _address = new UriBuilder(deviceUri) { UserName = string.Empty, Password = string.Empty }.Uri;
            _credential = credential;
        }

        public async Task<XElement> Send(XElement request)
        {
            var envelope = new XElement(soap + "Envelope",
                new XElement(soap + "Header", Security()),
                new XElement(soap + "Body", request));
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));

            var http = (HttpWebRequest)WebRequest.Create(_address);
            http.Method = "POST";
            http.ContentType = "application/soap+xml; charset=utf-8";
            http.ContentLength = body.Length;
            using (Stream stream = await http.GetRequestStreamAsync())
            {
                await stream.WriteAsync(body, 0, body.Length);
            }

            XDocument answer;
            try
            {
                using (WebResponse response = await http.GetResponseAsync())
                using (Stream stream = response.GetResponseStream())
                {
                    answer = XDocument.Load(stream);
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (Stream stream = ex.Response.GetResponseStream())
                {
                    XElement fault = XDocument.Load(stream).Descendants(soap + "Fault").FirstOrDefault();
                    throw new WebException(fault == null ? ex.Message : string.Concat(fault.Descendants(soap + "Value").Select(v => v.Value + " ")) + (string)fault.Descendants(soap + "Text").FirstOrDefault(), ex);
                }
            }
            XElement result = answer.Root.Element(soap + "Body").Elements().First();
            if (result.Name == soap + "Fault")
            {
                throw new InvalidOperationException((string)result.Descendants(soap + "Text").FirstOrDefault());
            }
            return result;
        }

        /// <summary>
        /// The UsernameToken: the digest is Base64(SHA-1(nonce + created + password)).
        /// </summary>
        XElement Security()
        {
            if (_credential == null || string.IsNullOrEmpty(_credential.UserName))
                return null;
            byte[] nonce = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(nonce);
            string created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            byte[] digest;
            using (var sha1 = SHA1.Create())
                digest = sha1.ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(created + _credential.Password)).ToArray());
            return new XElement(wsse + "Security", new XAttribute(soap + "mustUnderstand", "1"),
                new XElement(wsse + "UsernameToken",
                    new XElement(wsse + "Username", _credential.UserName),
                    new XElement(wsse + "Password", new XAttribute("Type", PasswordDigestType), Convert.ToBase64String(digest)),
                    new XElement(wsse + "Nonce", Convert.ToBase64String(nonce)),
                    new XElement(wsu + "Created", created)));
        }
    }
}

namespace onvif.utils
{
    /// <summary>
    /// Reads the device's name and location from its ONVIF scopes
    /// (onvif://www.onvif.org/name/..., .../location/...).
    /// </summary>
    public static class ScopeHelper
    {
        public static string GetName(IEnumerable<string> scopes)
        {
            return Get(scopes, "name");
        }

        public static string GetLocation(IEnumerable<string> scopes)
        {
            return Get(scopes, "location");
        }

        static string Get(IEnumerable<string> scopes, string kind)
        {
            string prefix = "onvif://www.onvif.org/" + kind + "/";
            return string.Join(" ", scopes.Where(s => s != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(s => Uri.UnescapeDataString(s.Substring(prefix.Length))));
        }
    }
}

namespace utils
{
    /// <summary>
    /// Runs F# Async computations from C#.
    /// </summary>
    public static class Apm
    {
        public static Task<T> StartAsTask<T>(this FSharpAsync<T> computation)
        {
            return FSharpAsync.StartAsTask(computation, FSharpOption<TaskCreationOptions>.None, FSharpOption<CancellationToken>.None);
        }

        public static T RunSynchronously<T>(FSharpAsync<T> computation)
        {
            return FSharpAsync.RunSynchronously(computation, FSharpOption<int>.None, FSharpOption<CancellationToken>.None);
        }
    }
}
