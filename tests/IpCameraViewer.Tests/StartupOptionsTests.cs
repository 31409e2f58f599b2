/*
 * Checks StartupOptions against command lines whose first element is the program name. It covers
 * single-letter switches joined in one argument, and values taken from the argument after their
 * switch. It checks that each bad value leaves its option unset and reports that switch's own
 * resource message. Finally it covers an empty argument or an empty array.
 */
using IpCameraViewer;
using Xunit;

namespace IpCameraViewer.Tests
{
    public class StartupOptionsTests
    {
        static StartupOptions Parse(params string[] args)
        {
            // StartupOptions gets the whole array with the program name at index 0, so the helper
            // puts one in front of the test's arguments.
            var all = new string[args.Length + 1];
            all[0] = "IpCameraViewer.exe";
            args.CopyTo(all, 1);
            return new StartupOptions(all);
        }

        [Fact]
        public void CombinedSwitchesSetEachOption()
        {
            // Both letters after a single dash count, so "-tf" sets topmost and fullsize together.
            var options = Parse("-tf");
            Assert.True(options.IsTopmost);
            Assert.True(options.IsFullsize);
            Assert.Null(options.ErrorMessage);
        }

        [Fact]
        public void SwitchesReadTheirValueFromTheNextArgument()
        {
            var options = Parse("-c", "5", "-d", "90", "-p", "10,20,300,200");
            Assert.True(options.IsCameraSet);
            Assert.Equal(5, options.CameraId);
            Assert.True(options.IsNetworkDelaySet);
            // A delay of 90 comes back as 60 while still counting as set.
            Assert.Equal(60, options.NetworkAllowedDelay);
            Assert.True(options.IsPositionSet);
            Assert.False(options.IsFullsize);
            // The four numbers after -p are x, y, width and height, in that order.
            Assert.Equal(new System.Drawing.Rectangle(10, 20, 300, 200), options.WindowPosition);
        }

        [Fact]
        public void BadValuesEndInTheResourceErrorMessage()
        {
            var camera = Parse("-c", "x");
            Assert.False(camera.IsCameraSet);
            Assert.Equal(Properties.Resources.MainWindow_StartupC_Error, camera.ErrorMessage);
            // This makes sure the resource is not empty, so the equality above could not pass on
            // two empty strings.
            Assert.False(string.IsNullOrEmpty(camera.ErrorMessage));

            // A delay of zero is refused.
            var delay = Parse("-d", "0");
            Assert.False(delay.IsNetworkDelaySet);
            Assert.Equal(Properties.Resources.MainWindow_StartupD_Error, delay.ErrorMessage);

            // Three numbers are refused because a position needs four.
            var position = Parse("-p", "10,20,30");
            Assert.False(position.IsPositionSet);
            Assert.Equal(Properties.Resources.MainWindow_StartupP_Error, position.ErrorMessage);

            // An unknown switch also ends in an error message.
            Assert.NotNull(Parse("-z").ErrorMessage);
        }

        [Fact]
        public void AnEmptyArgumentIsReportedAndTheRestStillParsed()
        {
            var options = Parse("", "-t");
            Assert.NotNull(options.ErrorMessage);
            Assert.True(options.IsTopmost);
            // StartupArgs keeps every argument after the program name, the empty one too.
            Assert.Equal(new[] { "", "-t" }, options.StartupArgs);
        }

        [Fact]
        public void NoArgumentsAtAllEndInErrorMessage()
        {
            // An array without even the program name gives an error and leaves StartupArgs null.
            var options = new StartupOptions(new string[0]);
            Assert.NotNull(options.ErrorMessage);
            Assert.Null(options.StartupArgs);
        }
    }
}
