/*
 * Describes a web camera by name, description, status and manufacturer; TitleShown renders e.g.
 * "Cam1 (USB)". Equality and hash code use only Name, so same-named cameras match even when other
 * fields differ.
 */
using System;

namespace IPCameraViewer.Tools
{
    public class WebCameraInfo : IEquatable<WebCameraInfo>
    {
        public WebCameraInfo(string name)
        { this.Name = name; }

        public string Name { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Manufacturer { get; set; }
        public string TitleShown
        { get { return this.Name + " (" + this.Description + ")"; } }

        override
        public string ToString()
        { return TitleShown; }
        
        public bool Equals(WebCameraInfo other)
        { return this.Name.Equals(other.Name); }

        override
        public int GetHashCode()
        { return this.Name.GetHashCode(); }
    }
}
