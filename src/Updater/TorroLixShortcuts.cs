/*
 * Refreshes shell integration after an update. It copies the icon shipped in the fl_nwutil folder
 * to the installation root, rewrites each pinned taskbar shortcut and recreates the Start Menu
 * entry. Every shortcut launches flock.exe from the current fl_nw folder with the fl_neodesktop
 * folder as its argument, and points at the root icon copy. All lookups go through
 * ConfigFile.Apps, whose indexer throws if a named app is absent.
 */
using Config;
using System;
using System.IO;
using vbAccelerator.Components.Shell;

namespace Updater
{
    public class TorroLixShortcuts
    {
        public static void Update() {
            updateAppIcon();
            UpdatePinnedShortcut();
            UpdateStartMenuShortcuts();
        }

        private static void updateAppIcon()
        {
            var nwUtil = ConfigFile.Apps["fl_nwutil"];
            var sourceAppIcon = Path.Combine(nwUtil.Path, "favicon.ico");
            var targetDir = ConfigFile.InstallationRootPath;
            var targetAppIcon = Path.Combine(targetDir, "favicon.ico");
            // A missing or locked icon is only logged, which leaves any earlier root icon in
            // place.
            if (File.Exists(sourceAppIcon)) {
                try {
                    File.Copy(sourceAppIcon, targetAppIcon, true);
                }
                catch (Exception e) {
                    Log.Debug("Could not replace icon: " + e);
                }
            }
            else {
                Log.Debug("No icon file in update at " + sourceAppIcon);
            }
        }

        private static void UpdateStartMenuShortcuts() {
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");

            // Every matching .lnk in Programs is deleted before one fresh shortcut is created, so
            // renamed or duplicate entries don't remain.
            string[] shortcuts = Directory.GetFiles(startMenu, "Flock*.lnk");
            foreach (var shortcut in shortcuts) {
                File.Delete(shortcut);
            }

            createShortcut(Path.Combine(startMenu, "Flock.lnk"));
        }

        private static void UpdatePinnedShortcut()
        {
            var pinDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                          "\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar";
            // A missing folder counts as no pinned shortcuts; only existing pinned links are
            // rewritten and none are added.
            string[] shortcuts = Directory.Exists(pinDir) ? Directory.GetFiles(pinDir, "Flock*.lnk") : new string[0];

            if (shortcuts.Length == 0) {
                Log.Debug("Pinned shortcut not found");
                return;
            }
            foreach (var shortcutPath in shortcuts)
                createShortcut(shortcutPath);
        }

        private static void createShortcut(string linkPath) {
            var nw = ConfigFile.Apps["fl_nw"];
            var neoDesktop = ConfigFile.Apps["fl_neodesktop"];

            Log.Debug("Updating Shortcut " + linkPath);

            ShellLink shellLink = new ShellLink();
            shellLink.Target = Path.Combine(nw.Path, "flock.exe");
            // The folder is wrapped in quotes so a path containing spaces stays one argument.
            shellLink.Arguments = '"' + neoDesktop.Path + '"';
            shellLink.WorkingDirectory = nw.Path;
            shellLink.Description = "Flock";
            shellLink.IconPath = Path.Combine(ConfigFile.InstallationRootPath, "favicon.ico");
            shellLink.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;

            shellLink.Save(linkPath);
        }
    }
}
