/*
 * Event payload for switching bars: NeedToShow true or false asks to show or hide them, while null
 * is a third state whose handling is left to the receiver. MakeItFast is a separate flag passed
 * along unchanged.
 */
using System;

namespace IpCameraViewer.Tools
{
    public class SwitchBarsEventArgs : EventArgs
    {
        private bool? show = null;
        private bool makeFast = false;

        public SwitchBarsEventArgs(bool? show, bool makeItFast)
        {
            this.NeedToShow = show;
            this.MakeItFast = makeItFast;
        }

        public bool? NeedToShow
        {
            get
            {
                return show;
            }
            set
            {
                show = value;
            }
        }
        public bool MakeItFast
        {
            get
            {
                return makeFast;
            }
            set
            {
                makeFast = value;
            }
        }
    }
}
