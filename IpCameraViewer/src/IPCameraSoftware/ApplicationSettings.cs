/*
 * Holds application-wide settings in one shared instance, currently only a trial-mode flag that
 * starts enabled.
 */
using System.ComponentModel;

using System.Reactive.Linq;

namespace IPCameraSoftware
{
    internal sealed class ApplicationSettings : INotifyPropertyChanged
    {
        #region Singleton

        /// <summary>
        /// Built once when the class is initialized; the private constructor stops other code from
        /// creating another instance, so every caller of Instance reads and writes the same
        /// settings.
        /// </summary>
        static readonly ApplicationSettings _instance = new ApplicationSettings();

        public static ApplicationSettings Instance => _instance;

        #endregion Singleton

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Defaults to true, so trial mode stays on until something assigns false.
        /// </summary>
        bool mIsTrialMode = true;
        public bool IsTrialMode
        {
            get { return mIsTrialMode; }
            set { mIsTrialMode = value; }
        }
        private ApplicationSettings()
        {
        }

        #region Notify Property Changed helpers

        private void NotifyPropertyChanged(string propertyName)
        {
            // Raise the PropertyChanged event, passing the name of the property whose value has changed.
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Notify Property Changed helpers
    }
}
