/*
 * Runs one app's update on its own thread through a fixed sequence. It clears the workspace,
 * downloads the archive and unzips it into the workspace. Optionally it merges files from the
 * current install and removes listed deletions. It then copies the result into the final folder
 * and writes a marker file there. Each step goes through ChangeState, which logs, raises
 * OnStateChanged and, on SUCCESS or FAIL, clears the thread so StartUpdate works again. The marker
 * makes a later run jump straight to SUCCESS.
 */
using System;
using System.IO;
using Config;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;


namespace Updater
{
    public class AppUpdater
    {
        internal event StateChangedEventHandler OnStateChanged;
        internal event DownloadProgressHandler OnDownloadProgress;

        public readonly UpdateEntry UpdateEntry;

        private String WorkspaceDir;
        /// <summary>
        /// A file whose presence means this update is already installed in FinalPath.
        /// </summary>
        private String UpdateMarkerFilePath;

        public enum STATE
        {
            DIDNT_START,
            INIT,
            DOWNLOAD,
            UNZIP,
            MERGE,
            FINALIZE,
            FAIL,
            SUCCESS,
            INFINITE_STATE
        }

        private STATE _CurrentState;
        public STATE CurrentState { get { return _CurrentState; } }
        private Thread _Thread;
        private AsyncHTTPRequest.RequestState _HttpRequestState;
        public AsyncHTTPRequest.RequestState DownloadState { get { return _HttpRequestState; } }

        /// <summary>
        /// Starts at -1 so the first StartUpdate makes it 0; it counts retries, not attempts.
        /// </summary>
        private int _RetryCount = -1;
        public int RetryCount { get { return _RetryCount; } }

        public AppUpdater(UpdateEntry update)
        {
            this.UpdateEntry = update;
            WorkspaceDir = update.WorkspacePath;
            UpdateMarkerFilePath = Path.Combine(update.FinalPath, "updated___");
            _CurrentState = STATE.DIDNT_START;
        }

        #region Public Functions

        public bool IsUpdateReady()
        {
            return File.Exists(UpdateMarkerFilePath);
        }

        /// <summary>
        /// Returns false while a run is in progress. INIT is raised on the caller's thread before
        /// the worker starts, so handlers always see it first.
        /// </summary>
        public bool StartUpdate()
        {
            if (_Thread != null)
                return false;

            _Thread = new Thread(Run);
            ChangeState(STATE.INIT);
            _RetryCount++;
            _Thread.Start();

            return true;
        }
        #endregion

        private void Run()
        {
            // An already installed update finishes at once without touching the workspace.
            if(IsUpdateReady())
            {
                ChangeState(STATE.SUCCESS);
                return;
            }

            try
            {
                // Delete previously created working Directory if Any...
                if (Directory.Exists(WorkspaceDir))
                {
                    // Clears leftovers from an earlier run so unzip and merge start from an empty
                    // folder.
                    Directory.Delete(WorkspaceDir, true);
                    Config.Log.Debug("Deleted previously created workspace directory: " + WorkspaceDir);
                }

                ChangeState(STATE.DOWNLOAD);
                String zipFileName = Download(this.UpdateEntry.UpdateUrl);

                // A null name means the download failed, and control falls through to FAIL.
                if (zipFileName != null)
                {
                    ChangeState(STATE.UNZIP);
                    PrepareZipFile(zipFileName);
                    if (this.UpdateEntry.RequiresMerge)
                    {
                        ChangeState(STATE.MERGE);
                        MergeFromOldVersion();
                    }

                    ChangeState(STATE.FINALIZE);
                    MoveToFinalLocation();
                    PrepareUpdateMarker();
                    ChangeState(STATE.SUCCESS);

                    return;
                }
            }catch(Exception e){ Log.Error("Update failed: " + this, e); };
            // Reached both when the download fails and when any step throws, after the exception
            // has been logged.
            ChangeState(STATE.FAIL);
        }

        /// <summary>
        /// Blocks until AsyncHTTPRequest.Start returns, with the body written to __downloaded.zip
        /// in the workspace. The request state is kept so DownloadState can show bytes read while
        /// the transfer runs.
        /// </summary>
        private String Download(String url)
        {
            if (!Directory.Exists(WorkspaceDir))
                Directory.CreateDirectory(WorkspaceDir);

            String zipFileName = Path.Combine(WorkspaceDir, "__downloaded.zip");

            // 60000 ms limits only the wait for a response; stalled data is handled inside the
            // request.
            AsyncHTTPRequest httpRequest = new AsyncHTTPRequest(url, zipFileName, 60000 /* 1 minute */);
            _HttpRequestState = httpRequest.State;

            httpRequest.OnProgress += new AsyncHTTPRequest.ProgressEventHandler(OnHTTPProgress);
            httpRequest.Start();

            if (httpRequest.State.Failed)
                return null;

            return zipFileName;
        }

        /// <summary>
        /// The event args carry nothing; listeners read progress from DownloadState.
        /// </summary>
        private void OnHTTPProgress(object sender, AsyncHTTPRequest.ProgressEventArgs args)
        {
            if (OnDownloadProgress != null)
                OnDownloadProgress(this, new DownloadProgressEventArgs());
        }

        private void PrepareZipFile(String zipFileName)
        {
            Util.Unzip(zipFileName, WorkspaceDir);
        }

        /// <summary>
        /// Skipped when the current app folder doesn't exist, as on a first install.
        /// </summary>
        private void MergeFromOldVersion()
        {
            // No need to merge if its a new clean installation...
            if (!Directory.Exists(UpdateEntry.CurrentAppEntry.Path))
                return;

            // Copies old files in only where the new archive has no file of that name, so the
            // archive's files win.
            MergeDirectory(UpdateEntry.CurrentAppEntry.Path, WorkspaceDir, false /* don't overwrite */);

            RemoveDeletedFiles();
        }

        /// <summary>
        /// Reads ___deleted_files from the unpacked archive. Each non-blank line is a path relative
        /// to the workspace, and the directory or file it names is removed. This keeps files copied
        /// from the old version that the new one drops from carrying over.
        /// </summary>
        private void RemoveDeletedFiles()
        {
            String deletedFileList = WorkspaceDir + @"\___deleted_files";

            if (!File.Exists(deletedFileList))
                return;

            String[] deletedFiles = File.ReadAllLines(deletedFileList);

            foreach (String fileName in deletedFiles)
            {
                String globalFileName = fileName.Trim();
                if (globalFileName.Length == 0)
                    continue;

                Log.Debug("Entry to Delete: " + globalFileName);

                String fileToDelete = Path.GetFullPath(WorkspaceDir + @"\" + globalFileName);

                if (Directory.Exists(fileToDelete))
                {
                    Log.Debug("Deleting directory " + fileToDelete);
                    Directory.Delete(fileToDelete, true);
                }

                if (File.Exists(fileToDelete))
                {
                    Log.Debug("Deleting File " + fileToDelete);
                    File.Delete(fileToDelete);
                }
            }
        }

        /// <summary>
        /// Recursively copies files from sourcePath into targetPath, creating target folders as
        /// needed. Without overwrite, existing target files stay as they are; with it, each source
        /// file replaces its target. Files found only in the target are kept either way.
        /// </summary>
        private void MergeDirectory(String sourcePath, String targetPath, bool overwrite)
        {
            String[] files = Directory.GetFiles(sourcePath);

            if (!Directory.Exists(targetPath))
                Directory.CreateDirectory(targetPath);

            foreach (String fileName in files)
            {
                String sourceFileName = Path.GetFileName(fileName);
                String targetFileName = Path.Combine(targetPath, sourceFileName);

                if (overwrite || !File.Exists(targetFileName))
                {
                    Log.Debug("Copying file: " + fileName + " to " + targetFileName);
                    File.Copy(fileName, targetFileName, overwrite);
                }
            }

            String[] subDirs = Directory.GetDirectories(sourcePath);

            foreach (String subDir in subDirs)
            {
                String sourceSubDirName = Path.GetFileName(subDir);
                String targetSubDirName = Path.Combine(targetPath, sourceSubDirName);

                MergeDirectory(subDir, targetSubDirName, overwrite);
            }
        }

        /// <summary>
        /// The deletion list is removed so it isn't copied into the install. FinalPath is then
        /// overwritten with the workspace contents, and files it already held that aren't in the
        /// workspace remain.
        /// </summary>
        private void MoveToFinalLocation()
        {
            String deletedFileList = WorkspaceDir + @"\___deleted_files";
            Log.Debug("Deleting " + deletedFileList);

            if (File.Exists(deletedFileList))
                File.Delete(deletedFileList);

            MergeDirectory(WorkspaceDir, UpdateEntry.FinalPath, true /* overwrite */);
        }

        /// <summary>
        /// The marker holds two CRLF-separated lines, e.g. "old:1.2" and "merge:True".
        /// </summary>
        private void PrepareUpdateMarker()
        {
            String sep = "\r\n";

            String markerString = String.Join(sep, new String[]
                {
                    "old:"   + this.UpdateEntry.CurrentAppEntry.Version
                    , "merge:" + this.UpdateEntry.RequiresMerge
                });

            File.WriteAllText(UpdateMarkerFilePath, markerString);
        }

        #region OnStateChanged Members

        /// <summary>
        /// Runs on whichever thread calls it: the caller for INIT, the worker thread after that. On
        /// SUCCESS or FAIL it clears _Thread so a new StartUpdate can run, and it calls
        /// Application.ExitThread for the calling thread.
        /// </summary>
        private void ChangeState(STATE state)
        {
            _CurrentState = state;
            Log.Debug("StateChange: " + this.ToString());
            if (OnStateChanged != null)
                OnStateChanged(this, new StateChangedEventArgs(state));

            if (state == STATE.SUCCESS || state == STATE.FAIL)
            {
                _Thread = null;
                Application.ExitThread();
            }
        }

        public class StateChangedEventArgs : EventArgs
        {
            public readonly STATE State;

            public StateChangedEventArgs(AppUpdater.STATE state)
            {
                State = state;
            }
        }

        internal delegate void StateChangedEventHandler(object sender, StateChangedEventArgs e);
        #endregion

        #region OnDownloadProgress Members

        public class DownloadProgressEventArgs : EventArgs
        {
        }

        internal delegate void DownloadProgressHandler(object sender, DownloadProgressEventArgs e);

        #endregion

        /// <summary>
        /// Used in state-change and failure log lines.
        /// </summary>
        public override String ToString()
        {
            return String.Format("App: {0}, New Version: {1}, State: {2}, RetryCount: {3}, Url: {4}",
                this.UpdateEntry.AppName,
                this.UpdateEntry.UpdateVersion,
                this.CurrentState,
                this.RetryCount,
                this.UpdateEntry.UpdateUrl);
        }
    }
}
