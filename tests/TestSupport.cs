/*
 * Test helpers: a local HTTP server that serves canned bytes and records requests, temp folders,
 * in-memory zips, UTF-8 bytes, and a runner that starts the real updater under mono in a prepared
 * folder. Parallel test runs are disabled for the whole assembly, so tests that change the config
 * file, the default proxy, the current folder or environment variables never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A local HTTP server: it answers the paths in Files, 404 otherwise, and records each request's URL.
    // Its prefix takes any host, so it also serves as the proxy for the metrics URL.
    class TestServer : IDisposable
    {
        public readonly Dictionary<String, byte[]> Files = new Dictionary<String, byte[]>();
        public readonly List<String> Requests = new List<String>();
        public readonly String Url;
        private readonly HttpListener Listener = new HttpListener();

        public TestServer()
        {
            // Binding port 0 lets the OS choose a free port. The probe is stopped so HttpListener
            // can claim that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://127.0.0.1:" + port + "/";
            Listener.Prefixes.Add("http://*:" + port + "/");
            Listener.Start();
            Listener.BeginGetContext(Serve, null);
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = Listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return; // closed
            }
            // Listening is re-armed before the request is handled, so the next request can be
            // accepted while this one is served.
            Listener.BeginGetContext(Serve, null);

            // Callbacks may run concurrently, hence the lock. When the server acts as a proxy,
            // RawUrl is the full absolute URL, which the metrics tests match on.
            lock (Requests)
                Requests.Add(context.Request.RawUrl);
            byte[] body;
            // The lookup key is the path without its leading slash, and the query is ignored:
            // "/nw.zip?x=1" looks up "nw.zip".
            if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body))
                context.Response.OutputStream.Write(body, 0, body.Length);
            else
                context.Response.StatusCode = 404;
            // Closing sends the response; a miss goes out as an empty 404.
            context.Response.Close();
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }

    static class TestSupport
    {
        public static String TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        // name, content, name, content, ...
        public static byte[] Zip(params String[] entries)
        {
            // The archive must be disposed before ToArray so its central directory is written. The
            // entries must come in name, content pairs.
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entries[i]).Open()))
                        writer.Write(entries[i + 1]);
            return zip.ToArray();
        }

        public static byte[] Text(String text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        // Starts Updater.exe from root\updater with root as current folder and XDG_CONFIG_HOME; returns what it wrote to stderr.
        public static String RunUpdater(String root, String proxyUrl)
        {
            // The binaries are copied so the updater runs from inside root. Calling this twice for
            // the same root makes File.Copy throw.
            String bin = Directory.CreateDirectory(Path.Combine(root, "updater")).FullName;
            foreach (String file in new[] { "Updater.exe", "Config.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bin, file));

            ProcessStartInfo start = new ProcessStartInfo("mono", "updater/Updater.exe");
            start.WorkingDirectory = root;
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            // Tests create the Programs and pinned-taskbar folders under this path and expect the
            // updater's shortcuts there.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = root;
            start.EnvironmentVariables["http_proxy"] = proxyUrl;
            using (Process process = Process.Start(start))
            {
                // Stderr is read to the end before waiting, so a full pipe cannot stall the child.
                // The wait is then capped at 60 seconds.
                String error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return error;
            }
        }
    }
}
