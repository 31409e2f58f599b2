/*
 * Wraps one ONVIF device connection and exposes its media profiles, PTZ presets, stream URIs and
 * descriptive properties. The session, the profile list, the selected profile and the presets are
 * each fetched on first access and then cached in fields, so later reads skip the device. Profile
 * and Presets build on Profiles, and all of them go through Session. Session and Profile failures
 * leave the cache empty, so the next access tries again. Synchronous getters block on the device
 * request, while GetDeviceProperties and GetMediaUri are async and return null on failure.
 */
namespace OnvifProcessor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;

    using Monitoring;

    using odm.core;
    using onvif;
    using onvif.services;
    using onvif.utils;

    using utils;

    public class OnvifEngine
    {
        private INvtSession _session;
        private Profile[] _profiles;
        private Profile _profile;
        private OnvifPreset[] _presets;
        private Uri _uri;
        private string _username;
        private string _password;
        private string _defaultProfileName;

        /// <summary>
        /// Raised only by the Profile setter, and only when the assigned instance differs by
        /// reference from the current one.
        /// </summary>
        public EventHandler ProfileChanged;

        public OnvifEngine(string uri, string username, string password, string defaultProfileName)
        {
            // The credentials are embedded in the URI as well as passed separately to the session
            // factory.
            uri = ApplyUrlPassword(uri, username, password);
            _uri = new Uri(uri);
            _username = username;
            _password = password;
            _defaultProfileName = defaultProfileName;
            // Both ServicePointManager settings are process-wide, so they also affect every other
            // HTTP connection in the application.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SetTcpKeepAlive(false, int.MinValue, int.MinValue);
        }

        public INvtSession Session
        {
            get
            {
                // Any failure while creating the session is swallowed and leaves _session null, so
                // the getter returns null and the next access tries again.
                if (_session == null)
                {
                    try
                    {
                        var factory = new NvtSessionFactory(new NetworkCredential(_username, _password));
                        _session = factory.CreateSession(_uri);
                    }
                    catch
                    {
                    }
                }

                return _session;
            }
        }

        public Profile Profile 
        { 
            get 
            {
                var session = Session;
                if (session == null)
                {
                    return null;
                }

                if (_profile != null)
                {
                    return _profile;
                }

                try
                {
                    var list = Profiles;
                    if (list == null)
                    {
                        _profile = null;
                        return _profile;
                    }

                    Profile profile = null;
                    if (_defaultProfileName != null)
                    {
                        // The loop does not break, so if several profiles share the name, the last
                        // one wins.
                        foreach (var p in list)
                        {
                            if (p.name == _defaultProfileName)
                            {
                                profile = p;
                            }
                        }
                    }
                    
                    // With no name configured or no match, the first profile is used; an empty
                    // list gives null.
                    if (profile == null)
                    {
                        // _profiles is already filled here because the Profiles getter above
                        // returned a non-null list.
                        _profile = _profiles.FirstOrDefault();
                    }
                    else
                    {
                        _profile = profile;
                    }
                }
                catch (Exception)
                {
                    /* LETS IGNORE THIS ONE */
                }

                return _profile;
            } 
            set
            {
                if (_profile != value)
                {
                    _profile = value;
                    // Presets belong to the profile, so they are read again for the new one.
                    _presets = null;
                    // _profiles is not cleared, so the list stays the same and only the selection
                    // and its presets change.
                    if (ProfileChanged != null)
                    {
                        ProfileChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public Profile[] Profiles 
        {
            get 
            {
                var session = Session;
                if (session == null)
                {
                    return null;
                }

                if (_profiles == null)
                {
                    // Wait blocks the calling thread until the device answers, and a failed
                    // request is rethrown wrapped in an AggregateException. A null result is not
                    // cached, so the request is repeated on the next access.
                    var task = session.GetProfiles().StartAsTask();
                    task.Wait();
                    _profiles = task.Result;
                }

                return _profiles;
            }
        }

        public OnvifPreset[] Presets
        {
            get 
            {
                var session = Session;
                if (session == null || Profile == null)
                {
                    return null;
                }

                if (_presets != null)
                {
                    return _presets;
                }

                // Presets belong to the selected profile; setting Profile clears the cache.
                var task = session.GetPresets(Profile.token).StartAsTask();
                task.Wait();
                var response = task.Result;
                // A null response leaves _presets null, so the device is asked again on the next
                // access.
                if (response != null)
                {
                    _presets = new OnvifPreset[response.Length];
                    for (int i = 0; i < response.Length; ++i)
                    {
                        _presets[i] = new OnvifPreset(response[i]);
                    }
                }

                return _presets;
            }
        }

        public string PTZNodeToken
        {
            get
            {
                // With no session or profile there is no node either.
                var conf = Profile?.ptzConfiguration;
                if (conf != null)
                {
                    return conf.nodeToken;
                }

                return null;
            }
        }

        public async Task<Dictionary<string, string>> GetDeviceProperties()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();

            try
            {
                var session = Session;
                if (session != null)
                {
                    var devinfo = await session.GetDeviceInformation().StartAsTask();
                    var scopes = await session.GetScopes().StartAsTask();
                    // Name and location are both taken from the device's scope items rather than
                    // from the device information call.
                    var scopeItems = scopes.Select(t => t.scopeItem);

                    properties.Add("name", ScopeHelper.GetName(scopeItems));
                    properties.Add("location", ScopeHelper.GetLocation(scopeItems));
                    properties.Add("firmware", devinfo.FirmwareVersion);
                    properties.Add("model", devinfo.Model);
                    properties.Add("manufacturer", devinfo.Manufacturer);

                    var setup = new StreamSetup
                    {
                        stream = StreamType.RTPUnicast,
                        transport = new Transport { protocol = TransportProtocol.RTSP }
                    };

                    // If no profile could be selected, Profile.token throws here, and the outer
                    // catch turns that into a null result.
                    var mediauri = await session.GetStreamUri(setup, Profile.token).StartAsTask();
                    properties.Add("stream_uri", mediauri.uri);

                    // Audio sources are optional: a failure is only logged and leaves out the
                    // "audio_sources" key, while the properties already collected are still
                    // returned.
                    try
                    {
                        var audioSources = await session.GetAudioSources().StartAsTask();
                        properties.Add("audio_sources", audioSources == null ? "0" : audioSources.Length.ToString());
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return properties;
        }

        public async Task<string> GetMediaUri()
        {
            try
            {
                var session = Session;
                if (session != null)
                {
                    // Unlike GetDeviceProperties, which asks for RTSP transport, this requests the
                    // stream URI over UDP.
                    var setup = new StreamSetup
                    {
                        stream = StreamType.RTPUnicast,
                        transport = new Transport { protocol = TransportProtocol.UDP }
                    };

                    var mediauri = await session.GetStreamUri(setup, Profile.token).StartAsTask();
                    return mediauri.uri;
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        public static string ApplyUrlPassword(string path, string login, string password)
        {
            if (!path.Contains("@") && !String.IsNullOrEmpty(login))
            {
                path = path.Replace("://", String.Format("://{0}:{1}@", Uri.EscapeDataString(login), Uri.EscapeDataString(password ?? String.Empty)));
            }

            return path;
        }

        public static string ToDebugString<TKey, TValue>(IDictionary<TKey, TValue> dictionary)
        {
            // Produces text such as "{a=1,b=2}" in the dictionary's enumeration order; an empty
            // dictionary gives "{}".
            return "{" + string.Join(",", dictionary.Select(kv => kv.Key + "=" + kv.Value).ToArray()) + "}";
        }
    }
}
