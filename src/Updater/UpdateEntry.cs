/*
 * Describes one pending update: the name, version, package URL and merge flag from the update
 * list, plus the installed entry, which falls back to a fresh App.New when the config lacks the
 * app. It also holds two absolute paths derived from the name and version.
 */
using System;
using Config;

namespace Updater
{
    public class UpdateEntry
    {
        public readonly String AppName;
        public readonly Version UpdateVersion;
        public readonly String UpdateUrl;
        public readonly bool RequiresMerge;
        public readonly App CurrentAppEntry;
        public readonly String FinalPath;
        public readonly String WorkspacePath;

        public UpdateEntry(String appName, Version updateVersion, String updateUrl, bool requiresMerge)
        {
            AppName = appName;
            UpdateVersion = updateVersion;
            UpdateUrl = updateUrl;
            RequiresMerge = requiresMerge;

            if (!ConfigFile.Apps.TryGetValue(appName, out CurrentAppEntry))
                CurrentAppEntry = App.New(appName);

            // For fl_nw 2.0 the final folder is fl_nw\2.0 under the install root, and the
            // workspace is updates\fl_nw_2.0.
            FinalPath = ConfigFile.ToAbsolutePath(appName + "\\" + updateVersion);
            WorkspacePath = ConfigFile.ToAbsolutePath("updates\\" + appName + "_" + updateVersion);
        }
    }
}
