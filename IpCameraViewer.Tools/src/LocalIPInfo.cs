/*
 * Describes one device found on the local network by MAC and IP address, along with the state of
 * its name lookups, which decides how it is shown. HostName and SSDPName hold the names found, and
 * two flags record which lookup has finished. TitleShown, NeedToShowHostName and
 * ResolveInProgressVisibility derive the display from those flags, with the SSDP name taking
 * priority. The MAC and IP are fixed after construction, and equality compares only the IP.
 */
using System;
using IpCameraViewer.Properties;

namespace IpCameraViewer.Tools
{
    public class LocalIPInfo : IEquatable<LocalIPInfo>
    {
        private string macAddress, ipAddress, hostName, ssdpName, description;
        private bool isFakeItem = false;
        private bool isHostNameAlreadyChecked = false;
        private bool isSSDPDiscovered = false;
        private bool isAlreadySeen = false;

        public LocalIPInfo(string macAddress, string ipAddress)
        {
            // The MAC is upper-cased so its case does not depend on the source, and null becomes
            // empty; the IP is stored as given.
            this.MacAddress = string.IsNullOrEmpty(macAddress) ? string.Empty : macAddress.ToUpper();
            this.IPAddress = ipAddress;
            this.HostName = string.Empty;
            this.Description = string.Empty;
        }

        public string MacAddress
        {
            get
            {
                return macAddress;
            }
            private set
            {
                macAddress = value;
            }
        }
        public string IPAddress
        {
            get
            {
                return ipAddress;
            }
            private set
            {
                ipAddress = value;
            }
        }
        public string HostName
        {
            get
            {
                return hostName;
            }
            set
            {
                hostName = value;
            }
        }
        public string SSDPName
        {
            get
            {
                return ssdpName;
            }
            set
            {
                ssdpName = value;
            }
        }
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }
        public bool IsFakeItem
        {
            get
            {
                return isFakeItem;
            }
            set
            {
                isFakeItem = value;
            }
        }
        /// <summary>
        /// Only the negation of IsFakeItem, for bindings that need the positive form.
        /// </summary>
        public bool IsRealItem
        {
            get
            {
                return !IsFakeItem;
            }
        }
        /// <summary>
        /// Example: with an SSDP name "Cam" the title is "[Cam]" even if a host name was also
        /// found. If only the host lookup has finished with an empty result, the title is the
        /// resource text. If neither has finished, the title is empty.
        /// </summary>
        public string TitleShown
        {
            get
            {
                if (IsSSDPDiscovered)
                    return "[" + SSDPName + "]";
                if (IsHostNameAlreadyChecked)
                {
                    if (string.IsNullOrEmpty(HostName))
                        return Resources.NoDNSResolution;
                    return "[" + HostName + "]";
                }
                return string.Empty;
            }
        }
        public bool IsHostNameAlreadyChecked
        {
            get
            {
                return isHostNameAlreadyChecked;
            }
            set
            {
                isHostNameAlreadyChecked = value;
            }
        }
        public bool IsSSDPDiscovered
        {
            get
            {
                return isSSDPDiscovered;
            }
            set
            {
                isSSDPDiscovered = value;
            }
        }

        /// <summary>
        /// True once the host lookup has finished, unless an SSDP name exists, which TitleShown
        /// shows instead.
        /// </summary>
        public bool NeedToShowHostName
        {
            get
            {
                return IsHostNameAlreadyChecked && !IsSSDPDiscovered;
            }
        }
        public bool IsAlreadySeen
        {
            get
            {
                return isAlreadySeen;
            }
            set
            {
                isAlreadySeen = value;
            }
        }

        /// <summary>
        /// Visible while neither lookup has finished and collapsed as soon as either one has,
        /// matching when TitleShown stops being empty.
        /// </summary>
        public System.Windows.Visibility ResolveInProgressVisibility
        {
            get
            {
                if (!IsHostNameAlreadyChecked && !IsSSDPDiscovered)
                    return System.Windows.Visibility.Visible;
                else
                    return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returning the display title lets list controls without a template show the same text.
        /// </summary>
        public override string ToString()
        {
            return TitleShown;
        }

        /// <summary>
        /// Two entries with the same IP but different MACs count as equal; a null argument throws.
        /// Lookups such as List.Contains use this method through IEquatable.
        /// </summary>
        public bool Equals(LocalIPInfo other)
        {
            return (this.IPAddress.Equals(other.IPAddress));
        }
    }
}
