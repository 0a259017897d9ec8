// Stand-in for the vbAccelerator shell-link class, which wraps the Windows shell's shortcut API:
// no package serves it and this platform lacks it. Save writes the link's values as Name=value lines.
using System;
using System.IO;

namespace vbAccelerator.Components.Shell
{
    public class ShellLink
    {
        public enum LinkDisplayMode
        {
            edmNormal
        }

        public String Target;
        public String Arguments;
        public String WorkingDirectory;
        public String Description;
        public String IconPath;
        public LinkDisplayMode DisplayMode;

        public void Save(String linkFile)
        {
            File.WriteAllLines(linkFile, new String[]
                {
                    "Target=" + Target,
                    "Arguments=" + Arguments,
                    "WorkingDirectory=" + WorkingDirectory,
                    "Description=" + Description,
                    "IconPath=" + IconPath,
                    "DisplayMode=" + DisplayMode
                });
        }
    }
}
