// Stand-in for the maker's libraries: LorsaRix.Licensing's LicensingLibrary (never licensed, every
// key refused; CheckLicense is true while the trial of TrialDays lasts, counted from the first
// check and stored locally), LorsaRix.Common's FileUtil and ProcessUtil, and LorsaRix_Common_WPF's
// registration, nag and about windows as plain WPF windows.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LorsaRix.Licensing;

namespace LorsaRix.Licensing
{
    public class LicensingLibrary
    {
        readonly string _productName;

        public LicensingLibrary(string ProductName, string ProductDescription, string WebUrl, string LocalPassword, string LicenseKey)
        {
            _productName = ProductName;
            this.WebUrl = WebUrl;
        }

        public int TrialDays { get; set; }

        public string WebUrl { get; }

        /// <summary>
        /// No key is ever accepted, so no user is licensed.
        /// </summary>
        public bool LicensedUser => false;

        public string License { get; private set; }

        public string AdditionalInfo { get; private set; }

        /// <summary>
        /// True while the trial lasts: TrialDays from the first check, whose date is kept in the
        /// user's application data.
        /// </summary>
        public bool CheckLicense()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _productName);
            string trialFile = Path.Combine(folder, "trial");
            if (!File.Exists(trialFile))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(trialFile, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            DateTime firstCheck = DateTime.Parse(File.ReadAllText(trialFile), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            int daysLeft = TrialDays - (int)(DateTime.UtcNow - firstCheck).TotalDays;
            License = "Trial";
            AdditionalInfo = daysLeft > 0 ? "Trial: " + daysLeft + " day(s) left" : "Trial expired";
            return daysLeft > 0;
        }

        /// <summary>
        /// Every key is refused.
        /// </summary>
        public bool Register(string key)
        {
            return false;
        }
    }
}

namespace LorsaRix.Common
{
    public static class FileUtil
    {
        public static string GetCurrentDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }

    public static class ProcessUtil
    {
        /// <summary>
        /// Opens the file or program through the shell, waiting for it to end when asked to.
        /// </summary>
        public static void Shell(string path, string arguments, ProcessWindowStyle windowStyle, bool wait)
        {
            using (Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, WindowStyle = windowStyle }))
            {
                if (wait && process != null)
                    process.WaitForExit();
            }
        }
    }
}

namespace LorsaRix_Common_WPF
{
    public class AboutSettings
    {
        public string CompanyName { get; set; }
        public string ProgramName { get; set; }
        public string Version { get; set; }
        public string SalesEmail { get; set; }
        public string SalesPhone { get; set; }
        public string SupportEmail { get; set; }
        public string WebSite { get; set; }
        public string LicenseStatus { get; set; }
    }

    /// <summary>
    /// A window of lines of text and a row of buttons.
    /// </summary>
    public class SimpleWindow : Window
    {
        protected readonly StackPanel Lines = new StackPanel { Margin = new Thickness(15) };
        protected readonly StackPanel Buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        public SimpleWindow(string title)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var content = new StackPanel();
            content.Children.Add(Lines);
            content.Children.Add(Buttons);
            Content = content;
        }

        protected void AddLine(string text)
        {
            Lines.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 2, 0, 2) });
        }

        protected Button AddButton(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(5) };
            button.Click += click;
            Buttons.Children.Add(button);
            return button;
        }
    }

    public class AboutWindow : SimpleWindow
    {
        public AboutWindow(AboutSettings settings) : base("About " + settings.ProgramName)
        {
            AddLine(settings.Version);
            AddLine(settings.CompanyName);
            AddLine(settings.WebSite);
            AddLine("Sales: " + settings.SalesEmail + " " + settings.SalesPhone);
            AddLine("Support: " + settings.SupportEmail);
            AddLine(settings.LicenseStatus);
            AddButton("OK", (s, e) => Close()).IsDefault = true;
        }
    }

    /// <summary>
    /// Takes a key; the licensing library refuses every key, so the dialog never ends with true.
    /// </summary>
    public class RegistrationWindow : SimpleWindow
    {
        public RegistrationWindow(LicensingLibrary license) : base("Registration")
        {
            var key = new TextBox { MinWidth = 250 };
            var answer = new TextBlock();
            Lines.Children.Add(new TextBlock { Text = "License key:" });
            Lines.Children.Add(key);
            Lines.Children.Add(answer);
            AddButton("Register", (s, e) =>
            {
                if (license.Register(key.Text))
                    DialogResult = true;
                else
                    answer.Text = "The key is not valid.";
            });
            AddButton("Cancel", (s, e) => DialogResult = false).IsCancel = true;
        }
    }

    /// <summary>
    /// Tells an unlicensed user the trial's state, with the way to buy and to register.
    /// </summary>
    public class NagWindow : SimpleWindow
    {
        public NagWindow(LicensingLibrary license, string webUrl) : base("Evaluation")
        {
            license.CheckLicense();
            AddLine(license.AdditionalInfo);
            AddLine("Buy a license at " + webUrl);
            AddButton("Register", (s, e) => new RegistrationWindow(license) { Owner = this }.ShowDialog());
            AddButton("Continue", (s, e) => Close()).IsDefault = true;
        }
    }
}
