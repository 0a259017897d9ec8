/*
 * Downloads one URL to a file while the calling thread waits: Start sends the request and blocks
 * on allDone until a callback signals the end. RespCallback takes the response and starts a chain
 * of 1024-byte asynchronous reads. Each ReadCallBack writes its chunk to the file and queues the
 * next read, until a zero-length read. A thread-pool wait aborts the request if no response
 * arrives within RequestTimeout, and a 5-second timer closes the response after 150 seconds
 * without data. All callbacks share one RequestState, whose Failed flag tells the caller how it
 * ended.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using Timer=System.Timers.Timer;

namespace Updater
{
    public class AsyncHTTPRequest
    {
        /// <summary>
        /// Shared by Start and every callback. BytesRead and ContentLength let observers compute
        /// progress; ContentLength stays 0 when the server sends no positive length.
        /// </summary>
        public class RequestState
        {
            // This class stores the request state of the request.
            public HttpWebRequest request;
            public HttpWebResponse response;
            public Stream responseStream;
            public Stream OutputStream;
            public long BytesRead;
            public long ContentLength;
            public bool Failed = false;
            public bool Completed = false;
            /// <summary>
            /// Reused for every read; each chunk is written out before the next read is queued into
            /// it.
            /// </summary>
            public byte[] buffer;
            public RequestState()
            {
                buffer = new byte[1024];
                request = null;
                responseStream = null;
            }
        }

        public class ProgressEventArgs : EventArgs
        {
            public AsyncHTTPRequest.RequestState state;
            public ProgressEventArgs(AsyncHTTPRequest.RequestState state)
            {
                this.state = state;
            }
        }
        internal delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
        internal event ProgressEventHandler OnProgress;

        public readonly String Url;
        public readonly String OutputFileName;
        public readonly int RequestTimeout;
        public readonly RequestState State;

        public AsyncHTTPRequest(String url, String fileName, int requestTimeout)
        {
            Url = url;
            OutputFileName = fileName;
            RequestTimeout = requestTimeout;
            
            State = new RequestState();
            // Opening here creates or truncates the output file at once, even if Start is never
            // called or the request fails.
            State.OutputStream = File.Open(OutputFileName, FileMode.Create, FileAccess.Write);
        }

        /// <summary>
        /// Set by a callback when the transfer ends or fails; Start waits on it.
        /// </summary>
        private ManualResetEvent allDone = new ManualResetEvent(false);
        private System.Timers.Timer ReadTimer;
        /// <summary>
        /// Updated when the response arrives and after each read; the stall check measures from it.
        /// </summary>
        private DateTime LastReadTime = default(DateTime);
        private readonly int ReadTimeout = 150000; //150 sec

        public void Start()
        {
            try
            {
                // Created here but enabled only after the response arrives.
                ReadTimer = new Timer(5000); // 5 seconds..

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
                State.request = request;
                
                Config.Log.Debug("Started downloading " + Url);
                IAsyncResult result = request.BeginGetResponse(new AsyncCallback(RespCallback), State);
                // If the response isn't done within RequestTimeout ms, RequestTimeoutCallback
                // aborts the request, which makes EndGetResponse throw in RespCallback and sets
                // allDone. executeOnlyOnce true means the callback runs a single time.
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, new WaitOrTimerCallback(RequestTimeoutCallback), request, RequestTimeout, true);
                allDone.WaitOne();
                State.response.Close();
            }
            catch (WebException we)
            {
                State.Failed = true;
                State.response = (HttpWebResponse)we.Response; 
                Config.Log.Error("Failed to create web request " + Url, we);
            }
            catch (Exception e)
            {
                State.Failed = true;
                Config.Log.Error("Failed to create web request " + Url, e);
            }

            // Runs on every path, and Completed is set whatever the outcome, so callers must check
            // Failed to tell success from failure.
            State.OutputStream.Close();
            State.Completed = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread once the response headers arrive or the request is aborted.
        /// </summary>
        private void RespCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                Config.Log.Debug("Received Response callback " + Url);
                RequestState myRequestState = (RequestState)asynchronousResult.AsyncState;
                HttpWebRequest myHttpWebRequest = myRequestState.request;
                HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.EndGetResponse(asynchronousResult);
                Stream responseStream = myHttpWebResponse.GetResponseStream();

                byte[] readBuffer = myRequestState.buffer;
                myRequestState.response = myHttpWebResponse;
                myRequestState.responseStream = responseStream;

                //
                // If the following call to EndGetResponse produces an exception, we
                // will be in the catch block. If that is the case, we let the main
                // thread continue. Otherwise, we will be queing the first read.
                //

                if (myHttpWebResponse.ContentLength > 0)
                {
                    myRequestState.ContentLength = myHttpWebResponse.ContentLength;
                    Config.Log.Debug("Content Length for " + Url + " :"+ myRequestState.ContentLength);
                }

                // Begin reading contents of the response data.
                responseStream.BeginRead(readBuffer, 0, readBuffer.Length, new AsyncCallback(ReadCallBack), myRequestState);

                // The stall timer is armed after the first read is queued, and AutoReset keeps it
                // firing every 5 seconds.
                ReadTimer.AutoReset = true;
                ReadTimer.Elapsed += new System.Timers.ElapsedEventHandler(ReadTimeoutCallback);
                ReadTimer.Enabled = true;
                LastReadTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                Config.Log.Error("Error in fetching " + Url, ex);
                // An HTTP error status arrives as a WebException; its Response is kept so the
                // status can be inspected.
                if (ex is WebException)
                    State.response = (HttpWebResponse)((WebException)ex).Response;
                State.Failed = true;

                ReadTimer.Enabled = false;
                allDone.Set();
            }
        }

        /// <summary>
        /// Each call ends one read and then writes the chunk and queues the next read, or closes
        /// both streams at end of data. Progress is raised after every read, including the final
        /// zero-length one.
        /// </summary>
        private void ReadCallBack(IAsyncResult asyncResult)
        {
            try
            {
                RequestState myRequestState = (RequestState)asyncResult.AsyncState;
                Stream responseStream = myRequestState.responseStream;
                int read = responseStream.EndRead(asyncResult);
                LastReadTime = DateTime.Now;

                if (read > 0)
                {
                    byte[] readBuffer = myRequestState.buffer;

                    myRequestState.OutputStream.Write(readBuffer, 0, read);
                    myRequestState.BytesRead += read;

                    // Asynchronously continue to read the response
                    responseStream.BeginRead(readBuffer, 0, readBuffer.Length, new AsyncCallback(ReadCallBack), myRequestState);
                }
                else
                {
                    // no more content to be read...
                   
                    myRequestState.OutputStream.Close();
                    responseStream.Close();

                    myRequestState.Completed = true;
                }

                if (OnProgress != null)
                    OnProgress(this, new ProgressEventArgs(myRequestState));
            }
            catch (Exception e)
            {
                Config.Log.Error("Error while reading response " + Url, e);
                State.Failed = true;

            }

            // Either outcome stops the stall timer and releases Start.
            if (State.Completed || State.Failed)
            {
                ReadTimer.Enabled = false;
                allDone.Set();
            }
        }

        /// <summary>
        /// Checks every 5 seconds; after more than 150000 ms without data it closes the response
        /// and its stream to end the pending read.
        /// </summary>
        private void ReadTimeoutCallback(Object sender, System.Timers.ElapsedEventArgs e)
        {
            if (DateTime.Now.Subtract(LastReadTime).TotalMilliseconds > ReadTimeout)
            {
                if (!State.Failed || !State.Completed)
                {
                    try
                    {
                        Config.Log.Debug("Aborting request as no data is received in " + ReadTimeout / 1000 + " seconds");
                        ReadTimer.Enabled = false;
                        State.response.Close();
                        State.responseStream.Close();
                    }
                    catch (Exception ex)
                    {
                        Config.Log.Error("Error while aborting download thread due to read timeout", ex);
                    }
                }
            }

        }
        // Abort the request if the timer fires.
        private void RequestTimeoutCallback(object state, bool timedOut)
        {
            // Only a real timeout aborts; when the response completes first the callback gets
            // timedOut false and does nothing.
            if (timedOut)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }
    }
}
