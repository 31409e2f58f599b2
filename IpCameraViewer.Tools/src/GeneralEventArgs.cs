/*
 * Generic event payload carrying any object plus an optional string; both can be replaced after
 * construction.
 */
using System;

namespace IpCameraViewer.Tools
{
    public class GeneralEventArgs : EventArgs 
    {
        private string strVal;
        private object objVal;

        /// <summary>
        /// The object comes first and is required; the string defaults to null when omitted.
        /// </summary>
        public GeneralEventArgs(object obj, string str = null)
        {
            StringValue = str;
            ObjectValue = obj;
        }

        public string StringValue
        {
            get
            {
                return strVal;
            }
            set
            {
                strVal = value;
            }
        }
        public object ObjectValue
        {
            get
            {
                return objVal;
            }
            set
            {
                objVal = value;
            }
        }
    }
}
