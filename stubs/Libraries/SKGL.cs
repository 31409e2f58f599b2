// Stand-in for the SKGL serial key library: the members the program calls. No key is made here
// and every key is refused.
using System;

namespace SKGL
{
    public class SerialKeyConfiguration
    {
    }

    public class Validate
    {
        public Validate(SerialKeyConfiguration configuration)
        {
        }

        public string secretPhase { get; set; }

        public string Key { get; set; }

        public bool IsValid { get { return false; } }

        public bool IsExpired { get { return true; } }

        public DateTime ExpireDate { get { return DateTime.MinValue; } }

        /// <summary>
        /// The eight feature flags of a key; a refused key has none.
        /// </summary>
        public bool[] Features { get; } = new bool[8];
    }
}
