/*
 * Finds the XML configuration file by walking up from the executable's base directory. It loads
 * the registered apps and the update-check address from that file into static state, and it can
 * write app entries back to disk. ConfigFile's static constructor runs the search and the load on
 * first use of any ConfigFile member, so Apps, InstallationRootPath and ToAbsolutePath all depend
 * on the file having been found. App pairs a name and version with an absolute folder and launches
 * executables from it. Log writes to a per-process file under the installation root, so its first
 * use also loads ConfigFile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Config
{
    /// <summary>
    /// One installed app; both New and the config loader resolve Path to an absolute folder before
    /// storing it.
    /// </summary>
    public class App
    {
        public readonly String Name;
        public readonly Version Version;
        public readonly String Path;

        public App(String name, Version version, String absolutePath)
        {
            Name = name;
            Version = version;
            Path = absolutePath;
        }

        /// <summary>
        /// Builds an entry with version 0.0 whose folder is name\0.0 resolved against the config
        /// file's directory. For example, name "tool" with the config in C:\root gives
        /// C:\root\tool\0.0.
        /// </summary>
        public static App New(String name)
        {
            var version = new Version(0, 0);
            return new App(name, version, ConfigFile.ToAbsolutePath(name + "\\" + version));
        }

        /// <summary>
        /// Resolves command inside Path and uses that file's own directory as the working
        /// directory. Arguments are joined with single spaces exactly as given, so any quoting must
        /// already be in the strings. UseShellExecute false runs the file directly rather than
        /// through a shell association.
        /// </summary>
        public Process Start(String command, String[] arguments)
        {
            String fileName = System.IO.Path.Combine(Path, command);

            ProcessStartInfo startInfo = new ProcessStartInfo(fileName);
            startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(fileName);
            startInfo.Arguments = String.Join(" ", arguments);
            startInfo.UseShellExecute = false;

            Process process;
            try
            {
                process = Process.Start(startInfo);
                Log.Debug(string.Format("Started {0} {1}", command, String.Join(" ", arguments)));
            } 
            catch(Exception e)
            {
                // The failure is logged and then rethrown to the caller.
                Log.Error(string.Format("Failed to start {0} {1}", command, String.Join(" ", arguments)), e);
                throw e;
            }
            return process;
        }
    }

    public class ConfigFile
    {
        private static String CurrentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        private static String ConfigFileName = "Flock.config.xml";
        /// <summary>
        /// Set by FindInstallRoot to the full path of the config file it found; every later read,
        /// write and relative-path resolution uses it.
        /// </summary>
        private static String ConfigFilePath;

        /// <summary>
        /// Name-to-App map keyed by the name attribute; _Load replaces it wholesale and Update
        /// changes it in place.
        /// </summary>
        public static Dictionary<string, App> Apps;
        
        /// <summary>
        /// Fallback kept when the config has no updateCheckUrl element with a url attribute.
        /// </summary>
        private static string _UpdateCheckUrl = "http://updates.vendor.example/desktop/hydra/updateCheck";
        public static string UpdateCheckUrl { get { return _UpdateCheckUrl; } }

        public static string InstallationRootPath { get { return Path.GetDirectoryName(ConfigFilePath); } }

        /// <summary>
        /// Runs once, before first use of any member. An exception here (missing file, malformed
        /// XML, duplicate app name) surfaces as a type initialization failure on this and every
        /// later access.
        /// </summary>
        static ConfigFile()
        {
            Load();
        }

        private static void Load()
        {
            // Order matters: _Load reads ConfigFilePath, which FindInstallRoot sets.
            FindInstallRoot();
            _Load();
        }

        /// <summary>
        /// Checks the base directory and then each parent in turn, and the first match wins. For
        /// example, base C:\a\b checks C:\a\b, then C:\a, then C:\, and throws once the root has
        /// been checked without a match.
        /// </summary>
        private static void FindInstallRoot()
        {
            DirectoryInfo currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

            while (true)
            {
                ConfigFilePath = Path.Combine(currentDir.FullName, ConfigFileName);

                if (File.Exists(ConfigFilePath))
                    return;

                // Have we reached to the root directory ?..
                if (currentDir.FullName.Equals(currentDir.Root.FullName))
                    throw new Exception("Config file not found: " + ConfigFileName);

                currentDir = currentDir.Parent;
            }
        }

        private static void _Load()
        {
            Apps = new Dictionary<string, App>();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(ConfigFilePath);
            // Every app element anywhere in the document is read. Each needs name, version and
            // path attributes, or the null attribute's .Value throws. The version text must parse
            // as a Version, e.g. "1.2.3", and a repeated name makes Add throw.
            foreach (XmlNode app in xmlDoc.SelectNodes("//app"))
            {
                String name = app.Attributes["name"].Value;
                String version = app.Attributes["version"].Value;
                String path = ToAbsolutePath(app.Attributes["path"].Value);
                Apps.Add(name, new App(name, new Version(version), path)); 
            }

            // Keeps the built-in default when the attribute is absent.
            _UpdateCheckUrl = selectAttribute(xmlDoc, "updateCheckUrl", "url") ?? _UpdateCheckUrl;
        }

        private static String selectAttribute(XmlDocument xml, String nodeName, String attributeName)
        {
            XmlNode node = xml.SelectSingleNode("//" + nodeName + "/@" + attributeName);
            if (node != null)
                return node.Value;
            return null;
        }

        /// <summary>
        /// Reloads the file from disk, then handles each app in turn. It finds the first apps/app
        /// element with the same name, or appends a new one under the first apps element, and
        /// overwrites its name, path and version. The written path is the absolute App.Path, so
        /// relative entries become absolute. Apps is updated as the loop goes, before anything is
        /// saved.
        /// </summary>
        public static void Update(App[] apps)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(ConfigFilePath);

            foreach (App app in apps)
            {
                XmlElement el = null;
                foreach (XmlNode candidate in xmlDoc.SelectNodes("//apps/app"))
                {
                    XmlElement candidateElement = candidate as XmlElement;
                    if (candidateElement != null && candidateElement.GetAttribute("name") == app.Name)
                    {
                        el = candidateElement;
                        break;
                    }
                }

                if (el == null)
                {
                    el = xmlDoc.CreateElement("app");
                    // Requires an apps element in the file; without one SelectSingleNode returns
                    // null.
                    xmlDoc.SelectSingleNode("//apps").AppendChild(el);
                }

                el.SetAttribute("name", app.Name);
                el.SetAttribute("path", app.Path);
                el.SetAttribute("version", app.Version.ToString());
                Apps[app.Name] = app;
            }

            // backup before overwriting to prevent issues with file locking
            File.Copy(ConfigFilePath, ConfigFilePath + ".backup", true);
            // write to temp file because saving over the file will not update the existing locked inode
            // (and wine won't follow a symlink to the overwriting version)
            xmlDoc.Save(ConfigFilePath + ".temp");
            // The old file is removed before the temp file takes its name, so between these two
            // calls the .backup copy is the only prior version on disk.
            File.Delete(ConfigFilePath);
            File.Move(ConfigFilePath + ".temp", ConfigFilePath);
        }

        /// <summary>
        /// Rooted paths pass through unchanged. Otherwise the path is appended to the config file's
        /// folder with a backslash and normalised, so "..\x" with the config in C:\root gives C:\x.
        /// </summary>
        public static string ToAbsolutePath(string appPath)
        {
            if (Path.IsPathRooted(appPath))
                return appPath;
            
            DirectoryInfo parentDir = Directory.GetParent(ConfigFilePath);
            return Path.GetFullPath(parentDir + @"\" + appPath);
        }
    }

    /// <summary>
    /// Static logger that writes to one file per process under root\logs\app name.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Files whose age in whole days exceeds this are deleted when the logger starts.
        /// </summary>
        const int MAX_FILE_AGE = 5 /* Days */;
        static StreamWriter Writer;

        /// <summary>
        /// Text before the first dot of the AppDomain's friendly name, e.g. "Updater.exe" gives
        /// "Updater".
        /// </summary>
        private static String AppName {
            get {
                return Path.GetFileName(AppDomain.CurrentDomain.FriendlyName).Split('.')[0];
            }
        }
        /// <summary>
        /// Creates the folder on each access if it is missing; reading it forces ConfigFile to
        /// load.
        /// </summary>
        private static String LogDirectory
        {
            get
            {
                String logDirectory = ConfigFile.InstallationRootPath + @"\logs\" + AppName;

                if (!Directory.Exists(logDirectory))
                    Directory.CreateDirectory(logDirectory);

                return logDirectory;
            }
        }
        /// <summary>
        /// Writer is opened before Cleanup runs, because Cleanup itself logs through Writer.
        /// </summary>
        static Log()
        {
            Writer = File.AppendText(GetFileName());
            Cleanup();
        }

        public static void Debug(string text)
        {
            Debug(text, null);
        }

        public static void Debug(string text, Exception ex)
        {
            _Log("DEBUG", text, ex);
        }

        public static void Error(string text)
        {
            Error(text, null);
        }

        public static void Error(string text, Exception ex)
        {
            _Log("ERROR", text, ex);
        }

        /// <summary>
        /// With an exception, writes its ToString and its stack trace as two lines before the
        /// message line, all with the same level prefix.
        /// </summary>
        private static void _Log(string prefix, string text, Exception ex)
        {
            if (ex != null)
            {
                _Write(String.Format("{0}: {1}", prefix, SingleLine(ex.ToString())));
                _Write(String.Format("{0}: {1}", prefix, SingleLine(ex.StackTrace)));
            }
            _Write(String.Format("{0}: {1}", prefix, SingleLine(text)));
        }

        private static void _Write(string line)
        {
            // Locking on Writer keeps lines from different threads whole, and flushing after each
            // line keeps the file current if the process dies.
            lock (Writer)
            {
                var time = DateTime.Now;
                // The timestamp is the date, the time and a trailing colon, followed by the
                // millisecond count, then the managed thread id in parentheses.
                Writer.WriteLine("{0:yyyyMMdd HH:mm:ss:}{1} ({2}) {3}", time, time.Millisecond, System.Threading.Thread.CurrentThread.ManagedThreadId, line);
                Writer.Flush();
            }
        }
        private static string SingleLine(string text)
        {
            // Only CRLF pairs become a literal backslash-n; a lone LF is left in place.
            return text.Replace("\r\n", "\\n");
        }

        /// <summary>
        /// Combines local start time, milliseconds and process id, so separate processes of the
        /// same app write to distinct files.
        /// </summary>
        private static string GetFileName()
        {
            var now = DateTime.Now;
            return LogDirectory + @"\" + 
                   String.Format(
                   "{0:yyyyMMdd_HHmmss}_{1}_{2}.log", now, now.Millisecond, Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// Scans every .log file in this app's folder, including the one just opened, whose age is
        /// near zero. A failure on one file is logged and the scan moves on.
        /// </summary>
        private static void Cleanup()
        {
            DateTime now = DateTime.Now;

            String[] logFiles = Directory.GetFiles(LogDirectory, "*.log");

            foreach (String fileName in logFiles)
            {
                try
                {
                    FileInfo file = new FileInfo(fileName);
                    // age.Days counts whole days, so with MAX_FILE_AGE 5 a file must be at least 6
                    // days old to be removed.
                    TimeSpan age = new TimeSpan((now.Ticks - file.LastWriteTime.Ticks));

                    if (age.Days > MAX_FILE_AGE)
                    {
                        file.Delete();
                        Debug("Deleted old log file " + fileName);
                    }
                }
                catch (Exception e)
                {
                    Error("Failed to delete old log file "+fileName, e);
                }
            }
        }
    }
}
