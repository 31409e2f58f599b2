/*
 * Wraps the licensing library to run registration, check the license at startup and report license
 * details. Each operation builds a new library instance with the same product settings and trial
 * length. A successful registration or a licensed check switches the shared ApplicationSettings
 * instance out of trial mode. For unlicensed users, CheckLicense also stores the license text read
 * after the nag dialog so the License property can return it.
 */
using System;
using System.Reflection;
using System.Windows;
using LorsaRix.Licensing;
using IPCameraSoftware;
using LorsaRix_Common_WPF;

namespace IPCameraSoftware
{
    internal static class LicenseManager
    {
        /// <summary>
        /// Written only on CheckLicense's unlicensed path and null until then.
        /// </summary>
        private static string _license;

        public static string License { get { return _license; } }

        public static void Register(Window parentWindow)
        {
            var registration = new RegistrationWindow(CreateLicensingLibrary());
            registration.Owner = parentWindow;
            // ShowDialog returns null or false when the dialog is closed without a positive
            // result, so only true leaves trial mode.
            bool? regResult = registration.ShowDialog();

            if (regResult != null && regResult == true)
            {
                ApplicationSettings.Instance.IsTrialMode = false;
            }
        }

        public static void CheckLicense(Window parentWindow)
        {
            var license = CreateLicensingLibrary();
            license.CheckLicense();

            if (license.LicensedUser)
            {
                ApplicationSettings.Instance.IsTrialMode = false;
            }
            else
            {
                // The nag dialog is modal. The license state is read again only after it closes.
                var actWindow = new NagWindow(license, "http://www.vendor.example");
                actWindow.Owner = parentWindow;
                actWindow.ShowDialog();

                if (!license.CheckLicense())
                {
                    System.Windows.Application.Current.Shutdown();
                }

                if (license.LicensedUser)
                {
                    ApplicationSettings.Instance.IsTrialMode = false;
                    
                }

                _license = license.License;
            }
        }

        public static string GetLicenseInfo()
        {
            var license = CreateLicensingLibrary();
            license.CheckLicense();

            return license.AdditionalInfo;
        }

        private static LicensingLibrary CreateLicensingLibrary()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            var license = new LicensingLibrary(
                ProductName: string.Format("IPCameraSoftware-V{0}-{1}", "1", "SD"),
                ProductDescription: "IPCameraSoftware",
                WebUrl: "http://www.vendor.example",
                LocalPassword: String.Empty,
                LicenseKey: String.Empty);
            // Each new library instance gets a 15-day trial period.
            license.TrialDays = int.Parse("15");

            return license;
        }
    }
}
