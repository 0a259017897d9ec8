/*
 * Tests the updater end to end and piece by piece: a full Main run in a child process against a
 * local server, AppUpdater merging, failure and retry, AsyncHTTPRequest, Analytics query strings,
 * and shortcut creation. The in-process tests use the config beside the test binaries, which the
 * assertions expect to list fl_nw, fl_neodesktop and fl_nwutil at 1.0. They restore any
 * process-wide proxy, folder or environment setting they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Config;
using Updater;
using Xunit;
using static Tests.TestSupport;
using STATE = Updater.AppUpdater.STATE;

namespace Tests
{
    public class UpdaterTests
    {
        // Starts the updater (again) and returns the states it reports until SUCCESS or FAIL.
        private static STATE[] Run(AppUpdater updater)
        {
            List<STATE> states = new List<STATE>();
            ManualResetEvent finished = new ManualResetEvent(false);
            AppUpdater.StateChangedEventHandler handler = (sender, e) =>
            {
                states.Add(e.State);
                if (e.State == STATE.SUCCESS || e.State == STATE.FAIL)
                    finished.Set();
            };
            updater.OnStateChanged += handler;
            // StartUpdate is polled until it returns true, for up to 5 seconds. Completion is then
            // awaited for up to 30 seconds.
            Assert.True(SpinWait.SpinUntil(updater.StartUpdate, 5000));
            Assert.True(finished.WaitOne(30000));
            // Removing the handler lets a later Run on the same updater record only its own
            // states.
            updater.OnStateChanged -= handler;
            return states.ToArray();
        }

        [Fact]
        public void MainInstallsNewerPackagesRecordsThemAndReports()
        {
            String root = TempDir();
            Directory.CreateDirectory(Path.Combine(root, "Programs"));
            // These folders give the child's shortcut step somewhere to write, since RunUpdater
            // points XDG_CONFIG_HOME at root.
            Directory.CreateDirectory(Path.Combine(root, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"));
            using (TestServer server = new TestServer())
            {
                // The four entries cover each case: an upgrade with merge, two apps absent from
                // this config (so installed from 0.0), and an equal version that must be skipped.
                server.Files["updates.xml"] = Text("<updates>"
                    + "<app name=\"fl_nw\" version=\"2.0\" url=\"" + server.Url + "nw.zip\" merge=\"true\" />"
                    + "<app name=\"fl_neodesktop\" version=\"1.5\" url=\"" + server.Url + "neo.zip\" merge=\"false\" />"
                    + "<app name=\"fl_nwutil\" version=\"3.1\" url=\"" + server.Url + "util.zip\" merge=\"false\" />"
                    + "<app name=\"fl_same\" version=\"1.0\" url=\"" + server.Url + "same.zip\" merge=\"false\" />"
                    + "</updates>");
                server.Files["nw.zip"] = Zip("flock.exe", "new");
                server.Files["neo.zip"] = Zip("index.html", "neo");
                server.Files["util.zip"] = Zip("favicon.ico", "icon");
                File.WriteAllText(Path.Combine(root, "Flock.config.xml"),
                    "<config><updateCheckUrl url=\"" + server.Url + "updates.xml\" /><apps>"
                    + "<app name=\"fl_nw\" version=\"1.0\" path=\"fl_nw\\1.0\" />"
                    + "<app name=\"fl_same\" version=\"1.0\" path=\"fl_same\\1.0\" />"
                    + "</apps></config>");

                // The server also acts as the proxy, so the child's metrics requests land in
                // server.Requests.
                RunUpdater(root, server.Url);

                Assert.True(File.Exists(Path.Combine(root, "fl_nw", "2.0", "flock.exe")));
                Assert.True(File.Exists(Path.Combine(root, "fl_neodesktop", "1.5", "index.html")));
                Assert.True(File.Exists(Path.Combine(root, "fl_nwutil", "3.1", "favicon.ico")));

                XmlDocument config = new XmlDocument();
                config.Load(Path.Combine(root, "Flock.config.xml"));
                // Existing entries keep their place and fl_nw is updated in place. New apps are
                // appended in update-list order.
                Assert.Equal(new[] { "fl_nw=2.0", "fl_same=1.0", "fl_neodesktop=1.5", "fl_nwutil=3.1" },
                    config.SelectNodes("//apps/app").Cast<XmlElement>().Select(app => app.GetAttribute("name") + "=" + app.GetAttribute("version")));

                Assert.True(File.Exists(Path.Combine(root, "Programs", "Flock.lnk")));
                Assert.DoesNotContain(server.Requests, url => url.EndsWith("same.zip"));
                // Each metrics URL is reduced to the text between "&action=" and the next '&'.
                // fl_same is absent because it is skipped before anything is logged.
                Assert.Equal(new[] { "fl_nw_SUCCESS", "fl_neodesktop_SUCCESS", "fl_nwutil_SUCCESS" },
                    server.Requests.Where(url => url.Contains("metric/log.php")).Select(url => url.Split(new[] { "&action=" }, 0)[1].Split('&')[0]));
            }
        }

        [Fact]
        public void AppUpdaterMergesThePackageWithTheOldVersion()
        {
            // The old version is the fl_nw 1.0 folder from the test config, filled here with one
            // file to keep, one to delete and one to replace.
            String oldPath = ConfigFile.Apps["fl_nw"].Path;
            Directory.CreateDirectory(oldPath);
            File.WriteAllText(Path.Combine(oldPath, "keep.txt"), "kept");
            File.WriteAllText(Path.Combine(oldPath, "gone.txt"), "old");
            File.WriteAllText(Path.Combine(oldPath, "flock.exe"), "old");

            using (TestServer server = new TestServer())
            {
                // The package replaces flock.exe and lists gone.txt in ___deleted_files, which the
                // merge is expected to apply.
                server.Files["nw.zip"] = Zip("flock.exe", "new", "___deleted_files", "gone.txt\n");
                UpdateEntry update = new UpdateEntry("fl_nw", new Version(2, 0), server.Url + "nw.zip", true);
                // A final folder left by an earlier run would make the updater finish at once, as
                // the second Run below shows, so it is cleared first.
                if (Directory.Exists(update.FinalPath))
                    Directory.Delete(update.FinalPath, true);

                AppUpdater updater = new AppUpdater(update);
                int progressEvents = 0;
                updater.OnDownloadProgress += (sender, e) => progressEvents++;
                Assert.Equal(new[] { STATE.INIT, STATE.DOWNLOAD, STATE.UNZIP, STATE.MERGE, STATE.FINALIZE, STATE.SUCCESS }, Run(updater));
                Assert.True(progressEvents > 0);

                // After the merge, keep.txt survives, gone.txt and the ___deleted_files list are
                // gone, and an updated___ marker has been added.
                Assert.Equal(new[] { "flock.exe", "keep.txt", "updated___" },
                    Directory.GetFiles(update.FinalPath).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal("new", File.ReadAllText(Path.Combine(update.FinalPath, "flock.exe")));
                // The marker records the old version and the merge flag, separated by CRLF.
                Assert.Equal("old:1.0\r\nmerge:True", File.ReadAllText(Path.Combine(update.FinalPath, "updated___")));

                // A second updater for the same entry goes straight from INIT to SUCCESS without
                // downloading: the server saw only one request.
                Assert.Equal(new[] { STATE.INIT, STATE.SUCCESS }, Run(new AppUpdater(update)));
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public void AppUpdaterFailsOnAMissingPackageAndCountsRetries()
        {
            using (TestServer server = new TestServer())
            {
                AppUpdater updater = new AppUpdater(new UpdateEntry("fl_missing", new Version(1, 0), server.Url + "missing.zip", false));
                // A 404 package ends in FAIL. Running the same updater again also fails, and
                // RetryCount reads 1, so the first attempt is not counted as a retry.
                Assert.Equal(STATE.FAIL, Run(updater).Last());
                Assert.Equal(STATE.FAIL, Run(updater).Last());
                Assert.Equal(1, updater.RetryCount);
            }
        }

        [Fact]
        public void AsyncHTTPRequestWritesTheBodyOrFails()
        {
            using (TestServer server = new TestServer())
            {
                server.Files["body.txt"] = Text("hello");
                String file = Path.Combine(TempDir(), "body.txt");
                // The old content is longer than the new body, so "hello" alone afterwards shows
                // the file is truncated, not overwritten in place.
                File.WriteAllText(file, "a longer old body");
                AsyncHTTPRequest request = new AsyncHTTPRequest(server.Url + "body.txt", file, 10000);
                request.Start();
                // These checks run right after Start, so they expect the transfer to be finished
                // when Start returns.
                Assert.False(request.State.Failed);
                Assert.Equal("hello", File.ReadAllText(file));

                String missingFile = Path.Combine(TempDir(), "missing");
                AsyncHTTPRequest missing = new AsyncHTTPRequest(server.Url + "missing", missingFile, 10000);
                missing.Start();
                Assert.True(missing.State.Failed);
                // FileMode.Open throws on a missing file, so this also shows that the failed
                // request left its target file in place.
                File.Open(missingFile, FileMode.Open, FileAccess.Write).Close(); // the failed download's file is closed
            }
        }

        [Fact]
        public void AnalyticsReportsTheAppsAndTheAction()
        {
            IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
            try
            {
                using (TestServer metrics = new TestServer())
                {
                    // DefaultWebProxy is process-wide, so routing it to the local server captures
                    // the metrics requests. The finally block restores it.
                    WebRequest.DefaultWebProxy = new WebProxy(metrics.Url);
                    Analytics.InstallationMode = true;
                    Analytics.Log("installed");
                    Analytics.InstallationMode = false;
                    Analytics.Log("updated");

                    // Exactly one request is recorded per Log call, and both have arrived by the
                    // time Log returns.
                    Assert.Equal(2, metrics.Requests.Count);
                    // install=true appears only in installation mode. Every configured app follows
                    // as name=version, and then the action.
                    Assert.StartsWith("http://vendor.example/api/desktop/metric/log.php?updater=true&install=true&fl_nw=1.0&fl_neodesktop=1.0&fl_nwutil=1.0", metrics.Requests[0]);
                    Assert.Contains("&action=installed&", metrics.Requests[0]);
                    Assert.StartsWith("http://vendor.example/api/desktop/metric/log.php?updater=true&fl_nw=1.0&", metrics.Requests[1]);
                    Assert.Contains("&action=updated&", metrics.Requests[1]);
                }
                // Once the server is disposed the proxy is unreachable, and this call must still
                // return without throwing.
                Analytics.Log("unreachable");
            }
            finally
            {
                WebRequest.DefaultWebProxy = defaultProxy;
            }
        }

        [Fact]
        public void ShortcutsPointAtTheInstalledApps()
        {
            String utilPath = ConfigFile.Apps["fl_nwutil"].Path;
            Directory.CreateDirectory(utilPath);
            File.WriteAllText(Path.Combine(utilPath, "favicon.ico"), "icon");

            String work = TempDir();
            String startMenu = Directory.CreateDirectory(Path.Combine(work, "Programs")).FullName;
            // An older shortcut whose name starts the same way must be removed, while the
            // unrelated Other.lnk stays.
            File.WriteAllText(Path.Combine(startMenu, "Flock old.lnk"), "");
            File.WriteAllText(Path.Combine(startMenu, "Other.lnk"), "");
            String pinned = Directory.CreateDirectory(Path.Combine(work, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar")).FullName;
            File.WriteAllText(Path.Combine(pinned, "Flock.lnk"), "");

            String currentDirectory = Environment.CurrentDirectory;
            try
            {
                // The shortcut folders resolve under XDG_CONFIG_HOME. Both settings are
                // process-wide, so the finally block restores them.
                Environment.CurrentDirectory = work;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", work);
                TorroLixShortcuts.Update();
            }
            finally
            {
                Environment.CurrentDirectory = currentDirectory;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }

            // The icon from the fl_nwutil folder is copied to the install root.
            Assert.Equal("icon", File.ReadAllText(Path.Combine(ConfigFile.InstallationRootPath, "favicon.ico")));
            Assert.Equal(new[] { "Flock.lnk", "Other.lnk" }, Directory.GetFiles(startMenu).Select(Path.GetFileName).OrderBy(name => name));
            String shortcut = File.ReadAllText(Path.Combine(startMenu, "Flock.lnk"));
            // The saved link is read back as Name=value lines. Its target is fl_nw's flock.exe, it
            // passes the fl_neodesktop folder as a quoted argument, and it starts in the fl_nw
            // folder.
            Assert.Contains("Target=" + Path.Combine(ConfigFile.Apps["fl_nw"].Path, "flock.exe") + "\n", shortcut);
            Assert.Contains("Arguments=\"" + ConfigFile.Apps["fl_neodesktop"].Path + "\"\n", shortcut);
            Assert.Contains("WorkingDirectory=" + ConfigFile.Apps["fl_nw"].Path + "\n", shortcut);
            // The existing pinned taskbar shortcut is overwritten with the same content.
            Assert.Equal(shortcut, File.ReadAllText(Path.Combine(pinned, "Flock.lnk")));
        }
    }
}
