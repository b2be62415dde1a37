/*
 * Downloads a URL to a local file in 10 KB chunks, resuming a partial file when the server
 * advertises byte ranges. The constructor sends a HEAD request to learn the size and range
 * support; Run then streams the body, pushing progress, size and speed text to MainLogic after
 * each chunk and polling MainLogic.CancellationPending. SimpleDownload is a separate one-call path
 * with no progress or resume.
 */
using System;
using System.IO;
using System.Net;

namespace LanraRia
{
    class Download
    {
        /// <summary>
        /// 10240 bytes per read, which sets how often progress and cancellation are checked.
        /// </summary>
        const int CHUNK_SIZE = 1024 * 10;

        Uri _uri;
        string _file;
        long _fileSize;
        bool _resumeable;

        public bool Resumeable { get { return _resumeable; } }

        /// <summary>
        /// Only WebException is caught and turned into false; other exceptions reach the caller.
        /// </summary>
        public static bool SimpleDownload(string url, string file)
        {
            try
            {
                WebClient webClient = new WebClient();
                webClient.DownloadFile(url, file);
            }
            catch (WebException ex)
            {
                Logger.Log("Error downloading from '" + url +
                               "' - Message: " + ex.Message, Logger.DEBUGLEVEL.MED);
                return false;
            }
            return true;
        }

        public Download(string url, string file)
        {
            _uri = new Uri(url);
            _file = file;

            // A HEAD request fetches headers only, giving the length and range support without
            // transferring the body.
            HttpWebRequest checkRequest = (HttpWebRequest)WebRequest.Create(_uri);
            checkRequest.Method = "HEAD";
            checkRequest.Timeout = 5000;

            HttpWebResponse response = (HttpWebResponse)checkRequest.GetResponse();

            // Failure surfaces as an exception from the constructor, so callers must wrap
            // construction in a try block.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Logger.Log("Error opening '" + _uri + "' - HTTP Status Code: " +
                               response.StatusCode, Logger.DEBUGLEVEL.MED);
                response.Close();
                throw new Exception();
            }

            // ContentLength is -1 when the server sends no length, which feeds directly into the
            // progress ratio in Run.
            _fileSize = response.ContentLength;
            _resumeable = false;

            for (int i = 0; i < response.Headers.Count; i++)
            {
                // A header such as "Accept-Ranges: bytes" marks the server as able to serve
                // partial content.
                if (response.Headers.Keys[i] == "Accept-Ranges" && response.Headers[i].Contains("bytes"))
                {
                    _resumeable = true;
                    break;
                }
            }

            response.Close();
        }

        public RESULT_CODE Run(bool setSetupProgress = true)
        {
            // OpenOrCreate keeps existing bytes so a partial file can be continued.
            FileStream writeStream = new FileStream(_file, FileMode.OpenOrCreate, FileAccess.ReadWrite);

            // Create the request
            HttpWebRequest request;
            HttpWebResponse response = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(_uri);

                if (_resumeable)
                {
                    // An empty file needs no range header; the request then fetches the whole
                    // file.
                    if (writeStream.Length > 0)
                    {
                        writeStream.Seek(0, SeekOrigin.End);
                        // A complete file has nothing left to resume
                        if (writeStream.Length == _fileSize)
                            return RESULT_CODE.RESULT_OK;
                        // Requests bytes from the current end onward, e.g. a 3,000,000-byte
                        // partial file asks for the range starting at 3000000.
                        request.AddRange(writeStream.Position);
                    }
                }
                else
                {
                    // If we can no resume the download from the server reset the output file
                    writeStream.Close();
                    // FileMode.Create truncates the file, since the server would resend everything
                    // from byte zero.
                    writeStream = new FileStream(_file, FileMode.Create, FileAccess.Write);
                }
                request.Timeout = 5000;

                // Start downloading the file
                response = (HttpWebResponse)request.GetResponse();

                // Read the stream from the downloaded file
                Stream stream = response.GetResponseStream();
                BinaryReader reader = new BinaryReader(stream);

                // Check how often 1000ms approximately
                double elapsedTime = 0;
                int transferSpeed = 0;
                int dataTransferredInDT = 0;
                DateTime prevTime = DateTime.Now;

                // Read the stream
                byte[] chunk = reader.ReadBytes(CHUNK_SIZE);
                while (chunk.Length > 0)
                {
                    // Write the local file
                    writeStream.Write(chunk, 0, chunk.Length);

                    // Position covers bytes already on disk from earlier runs, so a resumed
                    // download starts above 0 rather than restarting the bar.
                    float progress = (float)writeStream.Position / _fileSize;

                    // Refresh the progress bar
                    MainLogic.SetTaskProgress(progress);
                    if (setSetupProgress)
                        MainLogic.SetSetupProgress(progress);

                    // Refresh the counters
                    string counter = "Downloading from '" + _uri.Host + "' ";
                    if (_resumeable)
                    {
                        counter += " (resume supported) ";
                    }
                    counter += String.Format("...{0}", Environment.NewLine);
                    // Integer division reports whole megabytes, e.g. 5,767,168 of 20,971,520 bytes
                    // shows "5 of 20 MBytes (27%)".
                    counter += "Progress: " + writeStream.Position / (1024 * 1024) + " of " + _fileSize / (1024 * 1024) +
                               " MBytes (" + (int)(progress * 100) + "%)";

                    // prevTime is reset just before each read, so this sums the time spent reading
                    // and handling each chunk.
                    elapsedTime += (DateTime.Now - prevTime).TotalMilliseconds;
                    dataTransferredInDT += chunk.Length;

                    // Only recalculate after defined time in order to show useful 
                    // values to the user
                    if (elapsedTime > 1000)
                    {
                        // Bytes per second over the window: 512,000 bytes in 1,250 ms gives
                        // 409,600 B/s, shown as 400 KB/s.
                        double dataTransferred = dataTransferredInDT / (elapsedTime / 1000);
                        transferSpeed = (int)(dataTransferred / 1024);

                        elapsedTime = 0;
                        dataTransferredInDT = 0;
                    }

                    // Between recalculations the last computed speed is shown again, and 0 until
                    // the first full second has passed.
                    counter += String.Format("{0}Speed: " + transferSpeed + " KB/s", Environment.NewLine);

                    MainLogic.SetTaskInfo(counter);

                    // Test of the user aborts the process
                    if (MainLogic.CancellationPending)
                    {
                        reader.Close();
                        response.Close();
                        writeStream.Close();

                        // A partial file is left on disk, which a later resumable run can
                        // continue.
                        return RESULT_CODE.RESULT_ABORTED;
                    }
                    prevTime = DateTime.Now;
                    chunk = reader.ReadBytes(CHUNK_SIZE);
                }

                // Close everything
                reader.Close();
                response.Close();
                writeStream.Close();

                return RESULT_CODE.RESULT_OK;

            }
            catch (WebException ex)
            {
                Logger.Log("Error downloading from '" + _uri +
                               "' - Message: " + ex.Message, Logger.DEBUGLEVEL.MED);
            }
            finally
            {
                // Also release the file and the connection when the download fails
                if (response != null)
                    response.Close();
                writeStream.Close();
            }

            // Reached only after a caught WebException; other exceptions propagate once the
            // finally block has closed the file.
            return RESULT_CODE.RESULT_UNKNOWN_ERROR;
        }
    }
}
