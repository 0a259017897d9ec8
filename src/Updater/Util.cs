/*
 * Fetches a URL's body as a string, and extracts a zip into a folder and then deletes the archive.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace Updater
{
    class Util
    {
        public static String HttpRequest(String url)
        {
            using (WebClient client = new WebClient())
                return client.DownloadString(url);
        }

        public static void Unzip(String zipFileName, String folder)
        {
            ZipFile.ExtractToDirectory(zipFileName, folder);
            File.Delete(zipFileName);
        }
    }
}
