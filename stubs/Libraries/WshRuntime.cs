// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary): WshShell's special
// folders and a shortcut that writes its target, arguments and description to the shortcut file.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string Arguments { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public SpecialFolderCollection SpecialFolders { get; } = new SpecialFolderCollection();

        public object CreateShortcut(string path)
        {
            return new Shortcut(path);
        }

        public class SpecialFolderCollection
        {
            public object Item(ref object name)
            {
                return Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), (string)name, true));
            }
        }

        class Shortcut : IWshShortcut
        {
            readonly string _path;

            public Shortcut(string path)
            {
                _path = path;
            }

            public string Description { get; set; }
            public string Arguments { get; set; }
            public string TargetPath { get; set; }

            public void Save()
            {
                // Writes three plain text lines. The Windows Script Host's Save writes a binary
                // shell link (.lnk) file instead.
                File.WriteAllLines(_path, new[] { "Target=" + TargetPath, "Arguments=" + Arguments, "Description=" + Description });
            }
        }
    }
}
