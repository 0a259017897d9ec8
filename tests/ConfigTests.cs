/*
 * Tests the Config library: finding the config file, loading apps with absolute paths, rewriting
 * entries with a backup, defaults for unknown apps, starting an app's command, and the logger's
 * output and cleanup. Most tests use the config beside the test binaries in-process. The first and
 * last start the updater as a child process through RunUpdater.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Config;
using Xunit;
using static Tests.TestSupport;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void FindsTheNearestConfigFileOrStopsAtTheRoot()
        {
            // The root is the test output folder with its trailing '/' trimmed, so in-process
            // tests read the config placed there.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), ConfigFile.InstallationRootPath);

            // A fresh temp folder holds no config, so the child process reports the missing file
            // on stderr.
            String error = RunUpdater(TempDir(), "");
            Assert.Contains("Config file not found: Flock.config.xml", error);
        }

        [Fact]
        public void LoadsAppsWithAbsolutePathsAndTheDefaultUpdateUrl()
        {
            App app = ConfigFile.Apps["fl_neodesktop"];
            Assert.Equal(new Version(1, 0), app.Version);
            // The config's relative path is resolved under the install root, giving
            // root/fl_neodesktop/1.0.
            Assert.Equal(Path.Combine(ConfigFile.InstallationRootPath, "fl_neodesktop", "1.0"), app.Path);
            Assert.Equal("http://updates.vendor.example/desktop/hydra/updateCheck", ConfigFile.UpdateCheckUrl);
        }

        [Fact]
        public void UpdateAddsThenRewritesAnAppAndKeepsABackup()
        {
            String configPath = Path.Combine(ConfigFile.InstallationRootPath, "Flock.config.xml");
            // Two updates for the same name: the second must rewrite the one element rather than
            // add another, since the test selects it with Single.
            ConfigFile.Update(new[] { new App("fl_cfg", new Version(1, 0), "/apps/fl_cfg/1.0") });
            ConfigFile.Update(new[] { new App("fl_cfg", new Version(2, 0), "/apps/fl_cfg/2.0") });

            XmlDocument saved = new XmlDocument();
            saved.Load(configPath);
            XmlElement app = (XmlElement)saved.SelectNodes("//apps/app[@name='fl_cfg']").Cast<XmlNode>().Single();
            Assert.Equal("2.0", app.GetAttribute("version"));
            Assert.Equal("/apps/fl_cfg/2.0", app.GetAttribute("path"));

            XmlDocument backup = new XmlDocument();
            backup.Load(configPath + ".backup");
            // The backup keeps the file as it was before the last write, so it still shows 1.0.
            Assert.Equal("1.0", backup.SelectSingleNode("//apps/app[@name='fl_cfg']/@version").Value);
            // The in-memory Apps dictionary is refreshed too, not just the file.
            Assert.Equal(new Version(2, 0), ConfigFile.Apps["fl_cfg"].Version);
        }

        [Fact]
        public void NewAppIsVersionZeroUnderTheInstallRoot()
        {
            App app = App.New("fl_none");
            Assert.Equal(new Version(0, 0), app.Version);
            // An unknown app gets version 0.0 and a path built as root/name/0.0.
            Assert.Equal(Path.Combine(ConfigFile.InstallationRootPath, "fl_none", "0.0"), app.Path);
        }

        [Fact]
        public void StartRunsTheCommandFromTheAppFolder()
        {
            App app = new App("fl_run", new Version(1, 0), TempDir());
            String script = Path.Combine(app.Path, "run.sh");
            // The script prints its working folder and its arguments. The expected output,
            // app.Path followed by "a b", therefore proves both the folder and the argument
            // passing. chmod makes the script executable.
            File.WriteAllText(script, "#!/bin/sh\npwd > out.txt\necho \"$@\" >> out.txt\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            app.Start("run.sh", new[] { "a", "b" }).WaitForExit();
            Assert.Equal(app.Path + "\na b\n", File.ReadAllText(Path.Combine(app.Path, "out.txt")));

            // A missing command throws rather than returning a process.
            Assert.ThrowsAny<Exception>(() => app.Start("missing.sh", new String[0]));
        }

        [Fact]
        public void LogWritesLinesUnderLogsAndDeletesOldLogsAtStart()
        {
            String root = TempDir();
            String logs = Directory.CreateDirectory(Path.Combine(root, "logs", "Updater")).FullName;
            File.WriteAllText(Path.Combine(logs, "old.log"), "");
            // Six days old versus four: only the older file must go, so the age cutoff lies
            // between the two.
            File.SetLastWriteTime(Path.Combine(logs, "old.log"), DateTime.Now.AddDays(-6));
            File.WriteAllText(Path.Combine(logs, "recent.log"), "");
            File.SetLastWriteTime(Path.Combine(logs, "recent.log"), DateTime.Now.AddDays(-4));

            // The server has no updates.xml, so the update check gets a 404. The test expects that
            // error to be logged twice: once as the WebException and once as "Update failed".
            using (TestServer server = new TestServer())
            {
                File.WriteAllText(Path.Combine(root, "Flock.config.xml"),
                    "<config><updateCheckUrl url=\"" + server.Url + "updates.xml\" /><apps /></config>");
                RunUpdater(root, "");
            }

            Assert.False(File.Exists(Path.Combine(logs, "old.log")));
            Assert.True(File.Exists(Path.Combine(logs, "recent.log")));
            // The run's new log is the only file matching 2*.log.
            String log = File.ReadAllText(Directory.GetFiles(logs, "2*.log").Single());
            Assert.Contains("DEBUG: Deleted old log file", log);
            Assert.Contains("ERROR: System.Net.WebException", log);
            Assert.Contains("ERROR: Update failed", log);
        }
    }
}
