/*
 * Holds a numbered path with its scan status and turns that status into a display message. Paths
 * are identified, compared and ordered only by the id given at construction.
 */
using System;

namespace IpCameraViewer.Pages
{
    public class CheckedPath : IComparable
    {
        private int _id;
        private string _path;

        public int OrderNum { get; set; }

        public long Id { get { return _id; } }

        public string Path { get { return _path; } }

        public Tools.Static.Const.PathStatus PathStatus { get; set; }
        
        /// <summary>
        /// Maps Incorrect, Denied and Ok to their resource messages; any other status gives an
        /// empty string.
        /// </summary>
        public string Result
        {
            get
            {
                if (PathStatus == Tools.Static.Const.PathStatus.Incorrect)
                    return Properties.Resources.AddCamera_ScanResultIncorrect_Message;
                    
                else if (PathStatus == Tools.Static.Const.PathStatus.Denied)
                    return Properties.Resources.AddCamera_ScanResultDenied_Message;

                else if (PathStatus == Tools.Static.Const.PathStatus.Ok)
                    return Properties.Resources.AddCamera_ScanResultOk_Message;

                return String.Empty;
            }
        }

        public CheckedPath(int id, string path)
        {
            _id = id;
            _path = path;
        }

        public long GetId() { return _id; }

        /// <summary>
        /// The id doubles as hash code, which Equals and CompareTo both rely on.
        /// </summary>
        public override int GetHashCode() { return _id; }

        /// <summary>
        /// Orders by the two hash codes: ids 3 and 7 give -4, so id 3 sorts first.
        /// </summary>
        public int CompareTo(object obj)
        {
            return GetHashCode() - obj.GetHashCode();
        }
        
        public override bool Equals(object o)
        {
            // Another checked path with the same id counts as equal.
            return (o is CheckedPath && o.GetHashCode() == GetHashCode());
        }
    }
}
