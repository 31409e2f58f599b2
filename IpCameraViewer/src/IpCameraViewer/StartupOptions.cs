/*
 * Parses command-line arguments into startup flags and values that callers can only read. The
 * constructor copies every argument after the first into StartupArgs. It then scans each argument
 * that begins with '-' one character at a time, so several flags can be grouped in one token.
 * Flags that need a value (c, a, p, d) read the whole next argument, which the loop then skips
 * unless it too begins with '-'. Failures do not escape the constructor; they are reported through
 * ErrorMessage.
 */
using System.Linq;

namespace IpCameraViewer
{
    public class StartupOptions
    {
        /// <summary>
        /// Arguments after the first, in their original order; null when the parameterless
        /// constructor is used or when sizing the copy throws.
        /// </summary>
        public string[] startupArgs;

        /// <summary>
        /// Matches each run of one or more decimal digits.
        /// </summary>
        readonly System.Text.RegularExpressions.Regex _regexPosition = new System.Text.RegularExpressions.Regex(@"(\d+)");

        public string[] StartupArgs { get => startupArgs; }

        public bool IsTopmost { get; private set; }
        public bool IsSpaceAllowed { get; private set; }
        public bool IsFullsize { get; private set; }
        public bool IsPowerdownAllowed { get; private set; }
        public bool IsRecordStarted { get; private set; }
        public bool IsUserMode { get; private set; }
        public bool IsViewOnly { get; private set; }

        public bool IsVideowall { get; private set; }
        public bool IsOneToMany { get; private set; }
        public bool IsSlideShow { get; private set; }
        public bool IsCameraSet { get; private set; }
        public bool IsArchiveSet { get; private set; }
        /// <summary>
        /// Holds the camera id for -c or the archive id for -a; IsCameraSet or IsArchiveSet tells
        /// which one it is.
        /// </summary>
        public long CameraId { get; private set; }

        public bool IsPositionSet { get; private set; }
        /// <summary>
        /// Set only by -p: X and Y from the first two values, and width and height from the
        /// optional last two, otherwise 0 each.
        /// </summary>
        public System.Drawing.Rectangle WindowPosition { get; private set; }
        public bool IsStartInSystemTray { get; private set; }
        public bool IsNetworkDelaySet { get; private set; }
        /// <summary>
        /// Seconds from 1 to 60, meaningful only when IsNetworkDelaySet is true.
        /// </summary>
        public int NetworkAllowedDelay { get; private set; }
        /// <summary>
        /// Each failure overwrites the previous text, so only the last problem found is kept; null
        /// when nothing failed.
        /// </summary>
        public string ErrorMessage { get; set; }
        public bool IsAlreadyUsed { get; set; }

        /// <summary>
        /// Leaves every flag false, CameraId and NetworkAllowedDelay 0, and StartupArgs null.
        /// </summary>
        public StartupOptions()
        {
        }
        public StartupOptions(string[] args)
        {
            try
            {
                // The first element is left out, so every index shifts down by one. An empty args
                // array gives a size of -1, which throws and lands in the outer catch.
                startupArgs = new string[args.Length - 1];
                for (int ctr = 1; ctr < args.Length; ctr++)
                {
                    startupArgs[ctr - 1] = args[ctr];
                    // A try around each argument lets one bad argument set ErrorMessage while the
                    // loop goes on with the rest. An empty string is one such case, because its
                    // [0] throws.
                    try
                    {
                        if (args[ctr][0] == '-')
                        {
                            // Every character of the token is a flag, so -tfr sets three options.
                            // A value flag inside a group still reads the next argument, not the
                            // rest of this token, so -cp would give both flags the same value.
                            var options = args[ctr].ToArray();
                            foreach (char option in options)
                            {
                                switch (option)
                                {
                                    case '-':
                                        // do nothing, this is just the first param since the command string begins with '-'
                                        break;
                                    case 't': // Make sure window is always on top
                                        IsTopmost = true;
                                        break;
                                    case 's': // Allow space mode
                                        IsSpaceAllowed = true;
                                        break;
                                    case 'f': // Start fullscreen
                                        IsFullsize = true;
                                        IsPositionSet = false;
                                        break;
                                    case 'r': // Auto start recording
                                        IsRecordStarted = true;
                                        break;
                                    case 'u': // Start login in User Mode
                                        IsUserMode = true;
                                        break;
                                    case 'v': // Only View
                                        IsViewOnly = true;
                                        break;
                                    // Modes w, m, q, c and a exclude each other: each one clears
                                    // the other four, so the last one on the command line wins.
                                    case 'w': // Start in Videowall mode
                                        IsVideowall = true;
                                        IsOneToMany = false;
                                        IsSlideShow = false;
                                        IsCameraSet = false;
                                        IsArchiveSet = false;
                                        break;
                                    case 'm': // Start in 1toMany-mode
                                        IsOneToMany = true;
                                        IsVideowall = false;
                                        IsSlideShow = false;
                                        IsCameraSet = false;
                                        IsArchiveSet = false;
                                        break;
                                    case 'q': // Start in Slideshow mode
                                        IsSlideShow = true;
                                        IsVideowall = false;
                                        IsOneToMany = false;
                                        IsCameraSet = false;
                                        IsArchiveSet = false;
                                        break;
                                    case 'c': // Only show selected camera
                                        IsCameraSet = true;
                                        IsVideowall = false;
                                        IsOneToMany = false;
                                        IsSlideShow = false;
                                        IsArchiveSet = false;
                                        // Comparing ctr with the last index first keeps args[ctr +
                                        // 1] in range when -c is the final argument. A missing or
                                        // non-numeric id clears the mode again.
                                        if (args.Length - 1 != ctr && long.TryParse(args[ctr + 1], out long camId))
                                        {
                                            CameraId = camId;
                                        }
                                        else
                                        {
                                            ErrorMessage = IpCameraViewer.Properties.Resources.MainWindow_StartupC_Error;
                                            IsCameraSet = false;
                                        }
                                        break;
                                    case 'a': // Only show selected archive
                                        IsArchiveSet = true;
                                        IsCameraSet = false;
                                        IsVideowall = false;
                                        IsOneToMany = false;
                                        IsSlideShow = false;
                                        if (args.Length - 1 != ctr && long.TryParse(args[ctr + 1], out long archiveId))
                                        {
                                            // The archive id is stored in the same property that
                                            // -c uses.
                                            CameraId = archiveId;
                                        }
                                        else
                                        {
                                            ErrorMessage = IpCameraViewer.Properties.Resources.MainWindow_StartupA_Error;
                                            IsArchiveSet = false;
                                        }
                                        break;
                                    case 'p': // Position window: "x,y[,width,height]"
                                        // -p and -f exclude each other, and whichever comes later
                                        // wins. IsFullsize is cleared here even if the position
                                        // value is then rejected.
                                        IsPositionSet = true;
                                        IsFullsize = false;
                                        if (args.Length - 1 == ctr)
                                        {
                                            ErrorMessage = IpCameraViewer.Properties.Resources.MainWindow_StartupP_Error;
                                        }
                                        else
                                        {
                                            // Empty pieces are dropped, so "10,,20" still counts
                                            // as two values. For example, "100,50" gives
                                            // Rectangle(100, 50, 0, 0) and "100,50,800,600" gives
                                            // a full rectangle. Three values, or any piece that is
                                            // not an integer, is rejected.
                                            string[] positions = args[ctr + 1].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                                            if (positions != null && (positions.Length == 2 || positions.Length == 4)
                                                && positions.All(position => int.TryParse(position, out _)))
                                            {
                                                // x and y position have to exist
                                                int xPos = int.Parse(positions[0]);
                                                int yPos = int.Parse(positions[1]);

                                                int width = 0;
                                                int height = 0;
                                                // With only two values, width and height stay 0.
                                                if (positions.Length == 4)
                                                {
                                                    width = int.Parse(positions[2]);
                                                    height = int.Parse(positions[3]);
                                                }

                                                WindowPosition = new System.Drawing.Rectangle(xPos, yPos, width, height);
                                            }
                                            else
                                            {
                                                ErrorMessage = IpCameraViewer.Properties.Resources.MainWindow_StartupP_Error;
                                                IsPositionSet = false;
                                            }
                                        }
                                        break;
                                    case 'e': // AllowPowerdown
                                        IsPowerdownAllowed = true;
                                        break;
                                    case 'h': // Start in system tray
                                        IsStartInSystemTray = true;
                                        break;
                                    case 'd': // Allowed network delay in seconds (at most 60)
                                        IsNetworkDelaySet = true;
                                        // TryParse runs only when a next argument exists, so the
                                        // numSec <= 0 test is reached only after numSec has been
                                        // assigned. Zero or negative seconds are rejected.
                                        if (!(args.Length - 1 != ctr && int.TryParse(args[ctr + 1], out int numSec)) || numSec <= 0)
                                        {
                                            ErrorMessage = IpCameraViewer.Properties.Resources.MainWindow_StartupD_Error;
                                            IsNetworkDelaySet = false;
                                        }
                                        else
                                        {
                                            // Values above 60 are capped rather than rejected: -d
                                            // 90 stores 60, while -d 15 stores 15.
                                            if (numSec > 60)
                                                numSec = 60;
                                            NetworkAllowedDelay = numSec;
                                        }
                                        break;
                                    default:
                                        // The message names the offending character. A value
                                        // argument that itself begins with '-', such as -5, is
                                        // also scanned here, so its digits end up reported as
                                        // unknown flags.
                                        ErrorMessage = string.Format(IpCameraViewer.Properties.Resources.MainWindow_StartupUnknown_Error, option);
                                        break;
                                }
                            }
                        }
                    }
                    catch (System.Exception exInner)
                    {
                        // The exception text replaces any earlier error, and parsing goes on with
                        // the next argument.
                        ErrorMessage = exInner.Message;
                    }
                }
            }
            catch (System.Exception exOuter)
            {
                // Catches failures outside the per-argument block, mainly from sizing startupArgs
                // when args is null or empty.
                ErrorMessage = exOuter.Message;
            }
        }
    }
}
