/*
 * Downloads, installs and configures a game mod and its per-server add-on packages, and loads and
 * saves the launcher's settings screens. CheckForUpdates refreshes the cached XML config files and
 * compares three build counters in Settings: the remote build, the downloaded build (ModBuildNo /
 * ServermodBuildNo) and the installed build (InstalledModBuild / InstalledServermodBuild). The
 * result decides which step runs next. DownloadBaseMod and DownloadServerMod fill the basemods and
 * servermods folders and raise the downloaded counters. UpdateBaseMod and UpdateServerMod rebuild
 * the game folder from a Freelancer copy plus the extracted archives, then raise the installed
 * counters. The custom settings GUI is built from INI values by LoadCustomModSettings, which
 * records each control in a shared map that SaveCustomModSettings later reads, so loading must
 * come before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using LanraRia.Data;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SevenZip;

namespace LanraRia
{
    /// <summary>
    /// Stateless apart from two static fields, so only one extraction and one custom-settings
    /// screen can be active at a time.
    /// </summary>
    static class SetupTools
    {
        /// <summary>
        /// Set by the ExtractionFinished event and polled by Extract; a single shared flag, so
        /// overlapping Extract calls would see each other's completion.
        /// </summary>
        static bool _extractFinished = false;
        /// <summary>
        /// Links each ModOption to the control built for it by CreateGuiElements, so SaveModOptions
        /// can read values back; cleared on every reload so Add does not meet an option key already
        /// present.
        /// </summary>
        static Dictionary<ModOption, FrameworkElement> _customSettingsGuiMap = new Dictionary<ModOption, FrameworkElement>();

        /// <summary>
        /// Write to Freelancer-INI file
        /// </summary>
        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        /// <summary>
        /// Read from Freelancer-INI file
        /// </summary>
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Check all local and remote mod data for basemod/servermod updates.
        /// </summary>
        static public MainLogic.MOD_STATE CheckForUpdates(bool override_time)
        {
            // The remaining steps report progress 0.3, 0.8 and 1.0, and the method can return
            // early at any check, so the bar may stop partway.
            MainLogic.SetTaskProgress(0.3f);
            MainLogic.SetTaskInfo("Updating mod config data...");

            // The cached file is re-downloaded when forced, missing, or older than 45 minutes;
            // e.g. a file written 50 minutes ago is refreshed, while one written 30 minutes ago is
            // reused.
            if (override_time || !File.Exists(@".\mod_data.xml") 
                || (File.Exists(@".\mod_data.xml") && (DateTime.Now - File.GetLastWriteTime(@".\mod_data.xml")).TotalMinutes > 45))
            {
                // The return value is ignored; if the download fails, an older mod_data.xml on
                // disk can still be loaded by the next call.
                DownloadModData();
            }

            // Without usable remote data, no build comparison is possible, so the state is
            // reported as unknown rather than OK.
            if (!Settings.LoadRemoteModData())
                return MainLogic.MOD_STATE.UNKNOWN_NO_INTERNET;

            // A newer launcher build takes priority over all mod checks, so the launcher is
            // updated before any mod work starts.
            if(Settings.RemoteModSettings.RemoteLauncherBuildNo > Constants.LAUNCHER_BUILD_NO)
                return MainLogic.MOD_STATE.LAUNCHER_OUTDATED;

            // Remote build newer than the downloaded archive means a download is needed; the -1
            // sentinel set elsewhere makes any remote build from 0 up count as newer.
            if (Settings.RemoteModSettings.RemoteModBuildNo > Settings.LocalModSettings.ModBuildNo)
                return MainLogic.MOD_STATE.BASEMOD_OUTDATED;
            
            // The archive is downloaded but not yet installed, e.g. ModBuildNo 12 against
            // InstalledModBuild -1 after the game files were deleted.
            if (Settings.LocalModSettings.ModBuildNo > Settings.LocalModSettings.InstalledModBuild)
                return MainLogic.MOD_STATE.BASEMOD_OUTDATED;

            MainLogic.SetTaskProgress(0.8f);
            MainLogic.SetTaskInfo("Updating servermod config data...");

            // Same freshness rule as the mod data, but with a 10-minute limit; this file is only
            // checked once the base mod is up to date.
            if (override_time || !File.Exists(@".\server_data.xml") 
                || (File.Exists(@".\server_data.xml") && (DateTime.Now - File.GetLastWriteTime(@".\server_data.xml")).TotalMinutes > 10))
            {
                DownloadServermodData();
            }

            if (!Settings.LoadRemoteServermodData())
                return MainLogic.MOD_STATE.UNKNOWN_NO_INTERNET;

            // Servermod builds use 0 rather than -1 as the "nothing" value, so any remote build of
            // 1 or more counts as newer.
            if (Settings.RemoteServermodSettings.RemoteServermodBuildNo > Settings.LocalModSettings.ServermodBuildNo)
                return MainLogic.MOD_STATE.SERVERMOD_OUTDATED;

            if (Settings.LocalModSettings.ServermodBuildNo > Settings.LocalModSettings.InstalledServermodBuild)
                return MainLogic.MOD_STATE.SERVERMOD_OUTDATED;
            
            MainLogic.SetTaskProgress(1.0f);
            return MainLogic.MOD_STATE.MOD_OK;
        }

        /// <summary>
        /// Download and install an updated launcher. Shut down the current launcher.
        /// </summary>
        static public RESULT_CODE UpdateLauncher()
        {
            // The installer is staged in the user's temp folder under a fixed name; any earlier
            // copy is deleted first so a stale file is never launched.
            string downloadPath = System.IO.Path.GetTempPath() + "fw_launcher_update.exe";
            System.IO.File.Delete(downloadPath);

            try
            {
                Download d = new Download(Settings.RemoteModSettings.LauncherUpdateURL, downloadPath);
                RESULT_CODE result = d.Run(true);

                if (result == RESULT_CODE.RESULT_OK)
                {
                    BoxPopup.DisplayInfo("Launcher update downloaded. The launcher update will now be installed!");
                    // Runs the downloaded installer as a separate process; the method returns
                    // without waiting for it to finish.
                    System.Diagnostics.Process.Start(downloadPath);
                }

                return result;
            }
            catch (Exception e)
            {
                Logger.Log("Error: '" + e.Message + "'...", Logger.DEBUGLEVEL.ALWAYS_LOG);
                return RESULT_CODE.RESULT_UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Wipes the installed game tree and leaves an empty .\game\ folder for CopyFlFiles and
        /// extraction to fill.
        /// </summary>
        static void DeleteModFiles()
        {
            MainLogic.SetTaskInfo("Cleaning game files...");
            MainLogic.SetTaskProgress(0.1f);

            // Mod on game hard drive: Invalidate mod data
            Settings.LocalModSettings.InstalledModBuild = -1;
            Settings.LocalModSettings.InstalledServermodBuild = 0;
            Settings.Save();

            Logger.Log("Deleting Mod Data folder..", Logger.DEBUGLEVEL.MED);
            if (Directory.Exists(@".\game\data\TOW"))
                Directory.Delete(@".\game\data\TOW", true);
            
            MainLogic.SetTaskProgress(0.4f);

            Logger.Log("Deleting Data folder..", Logger.DEBUGLEVEL.MED);
            if (Directory.Exists(@".\game\data"))
                Directory.Delete(@".\game\data", true);

            MainLogic.SetTaskProgress(0.7f);

            Logger.Log("Deleting DLL folder..", Logger.DEBUGLEVEL.MED);
            if (Directory.Exists(@".\game\dlls"))
                Directory.Delete(@".\game\dlls", true);

            MainLogic.SetTaskProgress(0.8f);

            Logger.Log("Deleting Exe folder..", Logger.DEBUGLEVEL.MED);
            if (Directory.Exists(@".\game\exe"))
                Directory.Delete(@".\game\exe", true);

            Logger.Log("Deleting Root Game folder..", Logger.DEBUGLEVEL.MED);
            // The subfolders are deleted one by one only so progress can advance; this recursive
            // delete removes whatever remains under .\game\.
            if (Directory.Exists(@".\game\"))
                Directory.Delete(@".\game\", true);
            
            // Recreated empty because later copy and extract steps write into this folder.
            Directory.CreateDirectory(@".\game\");
            Logger.Log("Cleaning complete!", Logger.DEBUGLEVEL.MED);
            MainLogic.SetTaskProgress(1.0f);
        }

        /// <summary>
        /// Setting ModBuildNo to -1 makes CheckForUpdates report BASEMOD_OUTDATED against any
        /// remote build, which forces a re-download.
        /// </summary>
        static void DeleteBasemodDownloads()
        {
            Settings.LocalModSettings.ModBuildNo = -1;
            Settings.Save();
            // The folder is recreated only if it existed; CheckDownloadFolders covers the case
            // where it was missing.
            if (Directory.Exists(@".\basemods\"))
            {
                Directory.Delete(@".\basemods\", true);
                Directory.CreateDirectory(@".\basemods\");
            }
        }

        /// <summary>
        /// Servermod counterpart of DeleteBasemodDownloads, using 0 as the "none downloaded" value
        /// to match the servermod counters.
        /// </summary>
        static void DeleteServermodDownloads()
        {
            Settings.LocalModSettings.ServermodBuildNo = 0;
            Settings.Save();
            if (Directory.Exists(@".\servermods\"))
            {
                Directory.Delete(@".\servermods\", true);
                Directory.CreateDirectory(@".\servermods\");
            }
        }

        /// <summary>
        /// Cancellation is checked only between the two deletes; once servermod deletion starts, it
        /// runs to the end.
        /// </summary>
        static public RESULT_CODE DeleteDownloadedFiles()
        {
            MainLogic.SetTaskProgress(0.1f);
            MainLogic.SetSetupProgress(0.1f);
            DeleteBasemodDownloads();

            if (MainLogic.CancellationPending)
                return RESULT_CODE.RESULT_ABORTED;

            MainLogic.SetTaskProgress(0.6f);
            MainLogic.SetSetupProgress(0.6f);
            DeleteServermodDownloads();

            return RESULT_CODE.RESULT_OK;
        }

        /// <summary>
        /// Removes the installed game but keeps the downloaded archives, so a reinstall can skip
        /// downloading.
        /// </summary>
        static public RESULT_CODE DeleteInstalledFiles()
        {
            MainLogic.SetSetupProgress(0.1f);
            DeleteModFiles();
            MainLogic.SetSetupProgress(0.8f);

            return RESULT_CODE.RESULT_OK;
        }

        /// <summary>
        /// Copies the unmodded data, dlls and exe folders from .\Freelancer into .\game; any
        /// exception stops the copy and returns false, which can leave .\game partly filled.
        /// </summary>
        static bool CopyFlFiles()
        {
            MainLogic.SetTaskInfo("Copying FL game files..");
            MainLogic.SetTaskProgress(0.1f);

            try
            {
                Logger.Log("Copying Data folder..", Logger.DEBUGLEVEL.MED);
                Tools.DirectoryCopy(@".\Freelancer\data", @".\game\data", true);
                MainLogic.SetTaskProgress(0.7f);

                Logger.Log("Copying DLL folder..", Logger.DEBUGLEVEL.MED);
                Tools.DirectoryCopy(@".\Freelancer\dlls", @".\game\dlls", true);
                MainLogic.SetTaskProgress(0.8f);

                Logger.Log("Copying Exe folder...", Logger.DEBUGLEVEL.MED);
                Tools.DirectoryCopy(@".\Freelancer\exe", @".\game\exe", true);
            }
            catch (Exception e)
            {
                Logger.Log("Error while copying Freelancer files: " + e.Message, Logger.DEBUGLEVEL.MED);
                return false;
            }

            Logger.Log("Copying complete!", Logger.DEBUGLEVEL.MED);
            MainLogic.SetTaskProgress(1.0f);
            return true;
        }

        /// <summary>
        /// Raised by SevenZipExtractor when the background extraction ends; releases the wait loop
        /// in Extract.
        /// </summary>
        static void ExtractionFinished(object sender, EventArgs e)
        {
            _extractFinished = true;
        }

        static void ExtractionProgress(object sender, ProgressEventArgs e)
        {
            // Converts the extractor's 0–100 percentage to the 0.0–1.0 range used by the task bar;
            // e.g. 45 becomes 0.45.
            MainLogic.SetTaskProgress(e.PercentDone / 100.0f);            
        }

        /// <summary>
        /// Turns the asynchronous BeginExtractArchive into a blocking call: the flag is cleared
        /// first, then polled every 500 ms until ExtractionFinished sets it.
        /// </summary>
        static void Extract(string srcArchive, string dstDirectory)
        {            
            // Must be reset before extraction begins, or a true left over from the previous
            // archive would end the wait at once.
            _extractFinished = false;
            
            // Points SevenZipSharp at the native 7z.dll in the working directory before the
            // extractor is created.
            SevenZipBase.SetLibraryPath(@".\7z.dll");
            SevenZipExtractor extractor = new SevenZipExtractor(srcArchive);            
            extractor.Extracting += new EventHandler<ProgressEventArgs>(ExtractionProgress);
            extractor.ExtractionFinished += new EventHandler<EventArgs>(ExtractionFinished);            
            extractor.BeginExtractArchive(dstDirectory);
            while (_extractFinished == false)
                System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// Unpacks the archive of the currently downloaded build over the freshly copied Freelancer
        /// files in .\game\, so mod files overwrite the originals.
        /// </summary>
        static void ExtractBaseMod()
        {
            Logger.Log("Extracting mod files...", Logger.DEBUGLEVEL.MED);
            MainLogic.SetTaskInfo("Extracting mod files...");
            MainLogic.SetTaskProgress(0.0f);
            // Uses ModBuildNo (the downloaded build), which is why UpdateBaseMod checks this
            // archive exists before deleting anything.
            Extract(GetBaseModFilePath(Settings.LocalModSettings.ModBuildNo), @".\game\");
            Logger.Log("Extraction complete!", Logger.DEBUGLEVEL.MED);
            MainLogic.SetTaskProgress(1.0f);
        }


        /// <summary>
        /// Full reinstall in a fixed order: check the archive, delete .\game, copy Freelancer,
        /// extract the mod, then record the installed build. The installed counter is only raised
        /// at the very end.
        /// </summary>
        static public RESULT_CODE UpdateBaseMod()
        {
            MainLogic.SetSetupProgress(0.1f);

            // Checked before deletion so a missing archive does not leave the user with no game at
            // all.
            if (!File.Exists(GetBaseModFilePath(Settings.LocalModSettings.ModBuildNo)))
            {
                Logger.Log("Error: Base mod zip file not found!", Logger.DEBUGLEVEL.MED);
                // Invalidate mod data in local mod data (Mod archive not found locally)
                Settings.LocalModSettings.ModBuildNo = -1;
                Settings.LocalModSettings.ServermodBuildNo = 0;
                Settings.Save();
                return RESULT_CODE.RESULT_UNKNOWN_ERROR;
            }

            DeleteModFiles();
            MainLogic.SetSetupProgress(0.3f);

            // An abort after deletion leaves .\game empty with InstalledModBuild at -1, so the
            // next update check asks for installation again.
            if (MainLogic.CancellationPending)
                return RESULT_CODE.RESULT_ABORTED;

            if (!CopyFlFiles())
            {
                BoxPopup.DisplayCriticalError("Error copying base Freelancer files. Is Freelancer and Selnelia correctly installed?");
                return RESULT_CODE.RESULT_UNKNOWN_ERROR;
            }

            MainLogic.SetSetupProgress(0.6f);

            if (MainLogic.CancellationPending)
                return RESULT_CODE.RESULT_ABORTED;
           
            ExtractBaseMod();

            // Recorded only after extraction has returned, so a crash mid-install leaves the -1
            // set by DeleteModFiles.
            Settings.LocalModSettings.InstalledModBuild = Settings.LocalModSettings.ModBuildNo;
            Settings.Save();
            MainLogic.SetSetupProgress(1.0f);
            
            return RESULT_CODE.RESULT_OK;
        }

        /// <summary>
        /// Hashes the file with MD5 and compares it, ignoring case, to the expected hex string.
        /// BitConverter yields uppercase pairs such as "9E-10-..." and the dashes are stripped to
        /// give 32 hex characters.
        /// </summary>
        static bool MD5Check(string filePath, string md5CheckHash)
        {
            MD5 md5Hash = MD5.Create();

            string hash;
            using (FileStream stream = File.OpenRead(filePath))
                hash = BitConverter.ToString(md5Hash.ComputeHash(stream)).Replace("-", "");

            // Passing true ignores case, so an expected hash given in lowercase still matches the
            // uppercase computed hash.
            if (String.Compare(hash, md5CheckHash, true) == 0)
                return true;
            else
                Logger.Log("Error: Base mod file validation failed, hash: " + hash, Logger.DEBUGLEVEL.ALWAYS_LOG);
            return false;
        }

        static string GetBaseModFilePath(int build)
        {
            // Archive name is derived only from the build number, e.g. build 12 gives
            // .\basemods\basemod_build12.7z; DownloadBaseMod and UpdateBaseMod rely on this same
            // name.
            return @".\basemods\basemod_build" + build + ".7z";                      
        }

        // For choosing closest server: Returns timeout (2147483647) when host is unreachable (i.e. it will be de-prioritized)
        static int PingDownloadServer(string hostname)
        {
            // Used to rank download mirrors: a successful reply returns its round-trip time in
            // milliseconds, and any failure returns Int32.MaxValue so that host sorts last.
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();

            // Use the default Ttl value which is 128,
            // but change the fragmentation behavior.
            System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();
            // Sets the don't-fragment flag on the echo request.
            options.DontFragment = true;

            // Create a buffer of 32 bytes of data to be transmitted.
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            // Waits at most 1000 ms per host, so ranking N mirrors can take up to N seconds per
            // ping round.
            int timeout = 1000;
            System.Net.NetworkInformation.PingReply reply;
            try
            {
                // PingException covers names that cannot be resolved; other exceptions are not
                // caught here and reach DownloadBaseMod's caller.
                reply = pingSender.Send(hostname, timeout, buffer, options);
            }
            catch (System.Net.NetworkInformation.PingException)
            {
                // A host name that can not be resolved is unreachable too
                return Int32.MaxValue;
            }
            // Timeouts and other non-success statuses rank the same as unreachable hosts.
            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                return (int)reply.RoundtripTime;
            else
                return Int32.MaxValue;
        }

        /// <summary>
        /// Obtains the remote base mod build and verifies it against the published MD5 hash. A
        /// verified file already on disk is reused. Otherwise mirrors are tried in order of ping or
        /// in random order until one download succeeds, the user aborts, or the list runs out.
        /// </summary>
        static public RESULT_CODE DownloadBaseMod()
        {
            string targetPath = GetBaseModFilePath(Settings.RemoteModSettings.RemoteModBuildNo);

            // A file under the final name only exists once a download finished, because downloads
            // are written to a .download file first.
            if (File.Exists(targetPath))
            {
                Logger.Log("Skipping base mod download, found downloaded file!", Logger.DEBUGLEVEL.MED);
                if (MD5Check(targetPath, Settings.RemoteModSettings.ModMD5Hash))
                {
                    // Raising ModBuildNo marks the archive as downloaded, which moves
                    // CheckForUpdates from the download step to the install check.
                    Settings.LocalModSettings.ModBuildNo = Settings.RemoteModSettings.RemoteModBuildNo;
                    Settings.Save();
                    return RESULT_CODE.RESULT_OK;
                }
                else
                {
                    // After a failed check, execution falls through to a normal download that
                    // overwrites the bad file.
                    Logger.Log("Failed validation of mod package file, now re-downloading..", Logger.DEBUGLEVEL.MED);
                }
            }

            var downloadList = new Queue<int>();
            if (!Settings.LocalModSettings.LauncherSettings.DownloadRandomServer)
            {
                // Maps mirror index to ping time; the queue built from it holds indices into
                // BasemodDlLocations, not URLs.
                Dictionary<int, int> hostPings = new Dictionary<int, int>();

                Logger.Log("Finding closest download servers via Ping-Test..", Logger.DEBUGLEVEL.MED);

                // Create pings
                for (int i = 0; i < Settings.RemoteModSettings.BasemodDlLocations.Count; i++)
                {
                    Uri uri = new Uri(Settings.RemoteModSettings.BasemodDlLocations[i].Url);
                    int ping = PingDownloadServer(uri.Host);
                    Logger.Log("Host: " + uri.Host + " Ping: " + ping, Logger.DEBUGLEVEL.MAX);
                    // The value stored for ranking comes from a second ping of the host, separate
                    // from the one logged above.
                    hostPings.Add(i, PingDownloadServer(uri.Host));
                }

                // Add to queue
                for (int i = 0; i < Settings.RemoteModSettings.BasemodDlLocations.Count; i++)
                {
                    // Repeatedly takes the fastest remaining mirror, giving a queue in ascending
                    // ping order; e.g. pings {0:80, 1:MaxValue, 2:20} produce the queue 2, 0, 1.
                    var smallestPing = hostPings.OrderBy(server => server.Value);
                    downloadList.Enqueue(smallestPing.First().Key);
                    hostPings.Remove(smallestPing.First().Key);
                }
            }
            else
            {
                // Randomize downloadList
                List<int> arr = new List<int>();
                
                // Each index is drawn at random from those not yet used and then removed, so every
                // mirror appears exactly once in a random order.
                for (int i = 0; i < Settings.RemoteModSettings.BasemodDlLocations.Count; i++)
                    arr.Add(i);

                Random rnd = new Random();
                while (arr.Count>0)
                {
                    int index = rnd.Next(0, arr.Count);
                    downloadList.Enqueue(arr[index]);
                    arr.RemoveAt(index);
                }
            }

            // Each pass tries one mirror; a failure or exception falls through to the loop
            // condition, so the next mirror is tried while any remain.
            do
            {
                int serverId = downloadList.Dequeue();
                string url = Settings.RemoteModSettings.BasemodDlLocations[serverId].Url;
                string name = Settings.RemoteModSettings.BasemodDlLocations[serverId].Name;

                Logger.Log("Querying download-server: '" + name + "' ...", Logger.DEBUGLEVEL.MED);

                try
                {
                    // The partial .download file name is the same for every mirror, so a resumable
                    // server can continue bytes left by an earlier attempt.
                    Download d = new Download(url, targetPath + ".download");
                    
                    // With "resumable only" enabled, non-resumable mirrors are skipped while
                    // others remain. The last remaining mirror is used anyway, so the setting
                    // never blocks a download entirely.
                    if(!d.Resumeable && Settings.LocalModSettings.LauncherSettings.DownloadResumeableOnly)
                    {
                        if (downloadList.Count > 0)
                        {
                            Logger.Log("Skipping download-server because it does not offer resume function..", Logger.DEBUGLEVEL.MED);
                            // In a do-while, continue jumps to the Count > 0 test, not past it;
                            // the skipped mirror is already dequeued.
                            continue;
                        }
                        else
                        {
                            Logger.Log("Did not find a resume-supported download location, downloading anyway...", Logger.DEBUGLEVEL.MED);
                        }
                    }                    

                    Logger.Log("Starting download of base mod (Build " + Settings.RemoteModSettings.RemoteModBuildNo + ") from " + name + "...", Logger.DEBUGLEVEL.MED);

                    RESULT_CODE result = d.Run(true);
                    if (result == RESULT_CODE.RESULT_OK)
                    {
                        Logger.Log("Download successful!", Logger.DEBUGLEVEL.MIN);
                        
                        // The final name appears only after a complete download, which keeps the
                        // existence check at the top of this method meaningful.
                        File.Copy(targetPath + ".download", targetPath, true);
                        File.Delete(targetPath + ".download");

                        // A hash mismatch fails the whole download without trying other mirrors;
                        // the bad file stays on disk and is re-checked, then replaced, on the next
                        // call.
                        if (!MD5Check(targetPath, Settings.RemoteModSettings.ModMD5Hash))
                            return RESULT_CODE.RESULT_UNKNOWN_ERROR;

                        Settings.LocalModSettings.ModBuildNo = Settings.RemoteModSettings.RemoteModBuildNo;
                        Settings.Save();
                        return result;
                    }
                    else if (result == RESULT_CODE.RESULT_ABORTED)
                    {
                        Logger.Log("Download of base mod files cancelled!", Logger.DEBUGLEVEL.MED);
                        return result;
                    }
                    Logger.Log("Error! Trying another host...", Logger.DEBUGLEVEL.MED);
                }
                catch (Exception e)
                {
                    Logger.Log("Error: '" + e.Message + "' - Trying another host...", Logger.DEBUGLEVEL.ALWAYS_LOG);
                }
            } while (downloadList.Count > 0);

            Logger.Log("Download of base mod files failed!", Logger.DEBUGLEVEL.MIN);
            return RESULT_CODE.RESULT_UNKNOWN_ERROR;
        }

        /// <summary>
        /// Servermod packages are keyed by base mod build, gameserver and servermod build; e.g.
        /// (12, 3, 7) gives bm_build12_server_id3_sm_build7.7z.
        /// </summary>
        static string GetServerModFileName(int basemod_build, int server_id, int servermod_build)
        {
            return "bm_build" + basemod_build + "_server_id" + server_id + "_sm_build" + servermod_build + ".7z";
        }

        /// <summary>
        /// Returns false instead of throwing when the package is missing, which lets
        /// UpdateServerMod roll back its download counter.
        /// </summary>
        static bool ExtractServerMod(int buildNo)
        {
            Logger.Log("Extracting server mod (Build " + buildNo + ") files...", Logger.DEBUGLEVEL.MED);
            MainLogic.SetTaskInfo("Extracting server mod (Build " + buildNo + ") files...");
            MainLogic.SetTaskProgress(0.0f);

            // Built from the current ModBuildNo and GameserverID, so changing either makes earlier
            // servermod packages no longer match.
            string serverModPath = @".\servermods\" + GetServerModFileName(Settings.LocalModSettings.ModBuildNo, Settings.LocalModSettings.GameserverID, buildNo);
            if (!File.Exists(serverModPath))
            {
                Logger.Log("Error: Could not find package file for server mod (Build " + buildNo + ")!", Logger.DEBUGLEVEL.MED);
                return false;
            }

            Extract(serverModPath, @".\game\");
            Logger.Log("Extraction complete!", Logger.DEBUGLEVEL.MED);
            MainLogic.SetTaskProgress(1.0f);
            return true;
        }

        /// <summary>
        /// Applies the downloaded servermod builds one at a time, in order, on top of the installed
        /// game. Each build is an incremental package, and the installed counter is saved after
        /// each one so an interruption resumes at the next build.
        /// </summary>
        static public RESULT_CODE UpdateServerMod()
        {
            // Number of builds to apply; when it is 0 the loop body never runs, so the division
            // below is never reached.
            int diff = Settings.LocalModSettings.ServermodBuildNo - Settings.LocalModSettings.InstalledServermodBuild;
            for (int i = Settings.LocalModSettings.InstalledServermodBuild + 1; i <= Settings.LocalModSettings.ServermodBuildNo; i++)
            {
                // Progress follows InstalledServermodBuild, which rises each pass; e.g. installed
                // 2, downloaded 5 (diff 3) gives 0, 0.33 and 0.67 for builds 3, 4 and 5.
                float progress = 1 - (float)(Settings.LocalModSettings.ServermodBuildNo - Settings.LocalModSettings.InstalledServermodBuild) / diff;
                MainLogic.SetSetupProgress(progress);

                if (!ExtractServerMod(i))
                {
                    // The downloaded counter is lowered to what is installed, so CheckForUpdates
                    // sees the remote build as newer and triggers a download of the missing
                    // package.
                    Settings.LocalModSettings.ServermodBuildNo = Settings.LocalModSettings.InstalledServermodBuild;
                    Settings.Save();
                    return RESULT_CODE.RESULT_UNKNOWN_ERROR;
                }
                Settings.LocalModSettings.InstalledServermodBuild = i;
                Settings.Save();
            }
            return RESULT_CODE.RESULT_OK;
        }

        /// <summary>
        /// Walks servermod builds from the one after the downloaded build up to the remote build.
        /// Packages already in .\servermods are counted as downloaded without fetching them.
        /// </summary>
        static public RESULT_CODE DownloadServerMod()
        {            
            int diff = Settings.RemoteServermodSettings.RemoteServermodBuildNo - Settings.LocalModSettings.ServermodBuildNo;
            for (int i = Settings.LocalModSettings.ServermodBuildNo + 1; i <= Settings.RemoteServermodSettings.RemoteServermodBuildNo; i++)
            {
                float progress = 1 - (float)(Settings.RemoteServermodSettings.RemoteServermodBuildNo - Settings.LocalModSettings.ServermodBuildNo) / diff;
                MainLogic.SetSetupProgress(progress);

                // Uses the same naming as ExtractServerMod, so a downloaded package is found under
                // exactly this name at install time.
                string targetFile = GetServerModFileName(Settings.LocalModSettings.ModBuildNo, Settings.LocalModSettings.GameserverID, i);

                // Presence of the final file is taken as a complete download, because new
                // downloads are written to a .download file and only copied over when they finish.
                if (File.Exists(@".\servermods\" + targetFile))
                {
                    Logger.Log("Skipping server mod (Build " + i + ") download, found downloaded file!", Logger.DEBUGLEVEL.MED);
                    Settings.LocalModSettings.ServermodBuildNo = i;
                    Settings.Save();
                }
                else
                {
                    try
                    {
                        // ServermodUrl is used as a prefix, so it must end in a path separator for
                        // the file name to append correctly.
                        string url = Settings.RemoteServermodSettings.ServermodUrl + targetFile;

                        Download d = new Download(url, @".\servermods\" + targetFile + ".download");
                        Logger.Log("Starting download of server mod (Build " + i + ") for gameserver '" + GetGameserverName() + "' ...", Logger.DEBUGLEVEL.MED);
                        RESULT_CODE result = d.Run(false);
                        if (result == RESULT_CODE.RESULT_OK)
                        {
                            Logger.Log("Download successful!", Logger.DEBUGLEVEL.MIN);
                            
                            // Staging then copying means an interrupted download never leaves a
                            // half-written package under the final name.
                            File.Copy(@".\servermods\" + targetFile + ".download", @".\servermods\" + targetFile, true);
                            File.Delete(@".\servermods\" + targetFile + ".download");

                            // Advanced one build at a time, so the counter always names the
                            // highest build whose package is on disk.
                            Settings.LocalModSettings.ServermodBuildNo = i;
                            Settings.Save();
                            return result;
                        }
                        else if (result == RESULT_CODE.RESULT_ABORTED)
                        {
                            Logger.Log("Download of server mod files cancelled!", Logger.DEBUGLEVEL.MED);
                            return result;
                        }
                        Logger.Log("Unknown Error!", Logger.DEBUGLEVEL.MED);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("Error: '" + e.Message + "'", Logger.DEBUGLEVEL.ALWAYS_LOG);
                        Logger.Log("Download of server mod files failed!", Logger.DEBUGLEVEL.MIN);
                        return RESULT_CODE.RESULT_UNKNOWN_ERROR;
                    }
                }
            }
            return RESULT_CODE.RESULT_OK;
        }

        /// <summary>
        /// Fetches mod_data.xml from a primary address, falling back to a backup address, into a
        /// .download staging file. The live file is replaced only after a successful fetch, so a
        /// failed attempt leaves the previous copy in place.
        /// </summary>
        static bool DownloadModData()
        {
            // Clears any staging file left by an earlier interrupted run before downloading.
            File.Delete(@".\mod_data.xml.download");

            Logger.Log("Downloading mod config data..", Logger.DEBUGLEVEL.MED);
            
            if(!Download.SimpleDownload("http://config.example/mod_data.xml", @".\mod_data.xml.download"))
            {
               Logger.Log("Downloading mod config data from backup URL..", Logger.DEBUGLEVEL.MED);
               if (!Download.SimpleDownload("http://backup.example/svn/trunk/mod_data.xml", @".\mod_data.xml.download"))
               {
                  // The partial staging file is removed so it is never mistaken for valid data.
                  File.Delete(@".\mod_data.xml.download");
                  Logger.Log("Download of mod config data failed!", Logger.DEBUGLEVEL.MED);
                  return false;
               }
            }

            File.Copy(@".\mod_data.xml.download", @".\mod_data.xml", true);
            File.Delete(@".\mod_data.xml.download");

            return true;
        }

        /// <summary>
        /// Returns null when remote data is not loaded or no server matches the configured ID, so
        /// callers such as log messages may receive null.
        /// </summary>
        static public string GetGameserverName()
        {
            GameServer gs = GetGameserverData();
            if (gs == null)
                return null;

            return gs.Name;
        }

        /// <summary>
        /// Linear search by Id through the remote server list; if several entries share an Id, the
        /// first one wins.
        /// </summary>
        static GameServer GetGameserverData()
        {
            if (Settings.RemoteModSettings == null)
                return null;

            // RemoteModSettings was null-checked above, but GameServers itself is assumed to be
            // non-null.
            foreach (GameServer gs in Settings.RemoteModSettings.GameServers)
            {
                if (gs.Id == Settings.LocalModSettings.GameserverID)
                    return gs;
            }
            
            return null;
        }

        /// <summary>
        /// Follows the same stage-then-copy pattern as DownloadModData, using the update address of
        /// the selected gameserver.
        /// </summary>
        static public bool DownloadServermodData()
        {
            File.Delete(@".\server_data.xml.download");            
            // The null-conditional yields null when no gameserver matches, and the method then
            // returns false before touching the network.
            string url = GetGameserverData()?.AutoupdateUrl;

            // A false here makes the later LoadRemoteServermodData depend on any server_data.xml
            // already on disk.
            if (url == null)
                return false;

            Logger.Log("Downloading servermod config data..", Logger.DEBUGLEVEL.MED);
            if (!Download.SimpleDownload(url, @".\server_data.xml.download"))
            {
                File.Delete(@".\server_data.xml.download");
                Logger.Log("Download of servermod config data failed!", Logger.DEBUGLEVEL.MED);
                return false;
            }

            File.Copy(@".\server_data.xml.download", @".\server_data.xml", true);
            File.Delete(@".\server_data.xml.download");

            return true;
        }

        /// <summary>
        /// Builds controls for a list of options into horizontal rows whose sizes come from
        /// layoutDef, reading each current value from its INI file. It recurses into a checkbox's
        /// child options so children share the same row layout and are enabled only while the
        /// parent is ticked.
        /// </summary>
        static void CreateGuiElements(StackPanel baseElement, StackPanel currentStackPanel, List<LanraRia.Data.RowDefinition> layoutDef, ref int rowId, ref int rowItems, List<ModOption> options, CheckBox parentCheckbox)
        {
            for (int i=0;i<options.Count;i++)
            {
                // rowId and rowItems are ref parameters, so child recursion advances the same row
                // counters as its parent.
                if (rowId >= layoutDef.Count)
                    throw new Exception("Custom Settings layout definition overflow!");
                // Starts a new row once the current one holds its ItemCount controls; e.g. layout
                // rows [2, 1] place options a and b in row 0, and c opens a new panel and becomes
                // row 1's item.
                if (rowItems >= layoutDef[rowId].ItemCount)
                {
                    currentStackPanel = new StackPanel();
                    currentStackPanel.Orientation = Orientation.Horizontal;
                    baseElement.Children.Add(currentStackPanel);
                    rowItems = 0;
                    rowId++;
                }
                // Only the input control is counted toward the row size; the labels added for
                // text, slider and selection options do not count.
                rowItems++;
                StringBuilder iniValue = new StringBuilder(255);
                // Reads at most 255 characters; DefaultValue is returned when the section or key
                // is missing, so a fresh INI shows the template defaults.
                GetPrivateProfileString(options[i].IniSection, options[i].IniKey, options[i].DefaultValue, iniValue, 255, options[i].IniFile);

                FrameworkElement resultElement = null;
                bool haveChildOptions = false;

                switch (options[i].Type)
                {
                    case "checkbox":
                        CheckBox checkBox = new CheckBox();
                        checkBox.Content = options[i].Name;
                        // A case-sensitive exact match with OnValue ticks the box; any other
                        // value, including OffValue or an unexpected string, leaves it unticked.
                        if (iniValue.ToString() == options[i].OnValue)
                        {
                            checkBox.IsChecked = true;
                        }
                        else
                        {
                            checkBox.IsChecked = false;
                        }

                        // Child options are only supported under checkboxes, because only this
                        // case sets haveChildOptions.
                        if (options[i].ChildOptions.Count > 0)
                            haveChildOptions = true;
                        resultElement = checkBox;
                        break;
                    case "text":
                        {
                            TextBox textBox = new TextBox();
                            Label l = new Label();
                            l.Content = options[i].Name + ": ";
                            l.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            // The label goes into the row before the control, which is added later
                            // under "Common settings", so each label sits left of its input.
                            currentStackPanel.Children.Add(l);

                            textBox.MaxLength = options[i].MaxLength;
                            textBox.Text = iniValue.ToString();
                            resultElement = textBox;
                        }
                        break;
                    case "slider":
                    {
                        Slider slider = new Slider();
                        Label l = new Label();
                        l.Content = options[i].Name + ": ";
                        l.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        currentStackPanel.Children.Add(l);

                        // Snap-to-tick with TickFrequency equal to Increment limits the slider to
                        // steps of Increment starting from Min.
                        slider.TickFrequency = options[i].Increment;
                        slider.Minimum = options[i].Min;
                        slider.Maximum = options[i].Max;
                        slider.IsSnapToTickEnabled = true;
                        slider.TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight;
                        slider.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;
                        slider.AutoToolTipPrecision = options[i].Decimals;
                        try
                        {
                            // The invariant culture matches the format SaveModOptions writes, e.g.
                            // "0.5" parses the same on any system locale.
                            slider.Value = double.Parse(iniValue.ToString(), System.Globalization.CultureInfo.InvariantCulture);                            
                        }
                        catch (Exception)
                        { }
                        resultElement = slider;
                    }
                        break;
                    case "selection":
                        {
                            ComboBox comboBox = new ComboBox();
                            Label l = new Label();
                            l.Content = options[i].Name + ": ";
                            l.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            currentStackPanel.Children.Add(l);
                            comboBox.IsEditable = options[i].Editable;
                            // Items are added in SelectionItems order, so a ComboBox index maps
                            // directly back to SelectionItems in SaveModOptions.
                            for (int j = 0; j < options[i].SelectionItems.Count(); j++)
                            {
                                ComboBoxItem cbitem = new ComboBoxItem();
                                cbitem.Content = options[i].SelectionItems[j].DisplayValue;
                                comboBox.Items.Add(cbitem);
                                // If no stored value matches, SelectedIndex stays -1 and nothing
                                // is shown as selected.
                                if (iniValue.ToString() == options[i].SelectionItems[j].Value)
                                {
                                    comboBox.SelectedIndex = j;
                                }
                            }
                            resultElement = comboBox;
                        }
                        break;
                }

                // Common settings
                if (resultElement != null)
                {
                    // An option type outside the four handled cases leaves resultElement null; it
                    // is logged and gets no control, and any label has already been skipped.
                    resultElement.Width = options[i].Width;
                    resultElement.Margin = new Thickness(5);
                    resultElement.VerticalAlignment = System.Windows.VerticalAlignment.Center;                   
                    currentStackPanel.Children.Add(resultElement);

                    // keep track of which options are bound to which GUI element, for later value extraction (saving)
                    _customSettingsGuiMap.Add(options[i], resultElement);
                }
                else
                    Logger.Log("Warning: Could not load setting data for '" + options[i].Name + "'", Logger.DEBUGLEVEL.MED);

                // Create bindings with parent elements

                // Parent checkbox?
                if (parentCheckbox != null && resultElement != null)
                {
                    // Binds IsEnabled to the parent checkbox's IsChecked, so a child control is
                    // greyed out while the parent is unticked and follows it live.
                    System.Windows.Data.Binding parentBinding = new System.Windows.Data.Binding();
                    parentBinding.Source = parentCheckbox;
                    parentBinding.Path = new PropertyPath("IsChecked");
                    resultElement.SetBinding(System.Windows.Controls.Control.IsEnabledProperty, parentBinding);
                }

                // Any child elements?
                if(haveChildOptions)
                    CreateGuiElements(baseElement, currentStackPanel, layoutDef, ref rowId, ref rowItems, options[i].ChildOptions, resultElement as CheckBox);
            }
        }

        /// <summary>
        /// Rebuilds both custom settings panels from the template. The existing controls and the
        /// option map are cleared first, so calling this again does not duplicate controls or map
        /// keys.
        /// </summary>
        static public void LoadCustomModSettings()
        {
            Settings.LoadCustomModSettingsTemplate();
            
            MainLogic.mainWindow.customMainSettings.Children.Clear();
            MainLogic.mainWindow.customAdvSettings.Children.Clear();

            _customSettingsGuiMap.Clear();

            // Without a template both panels stay empty and the map stays empty, so
            // SaveCustomModSettings has nothing to write.
            if (Settings.CustomModSettings == null)
            {
                return;
            }

            // Each panel starts with its own empty first row and zeroed counters; the main and
            // advanced layouts are counted independently.
            int rowId = 0;
            int rowItems = 0;
            StackPanel currentStackPanel = new StackPanel();
            currentStackPanel.Orientation = Orientation.Horizontal;
            MainLogic.mainWindow.customMainSettings.Children.Add(currentStackPanel);
            CreateGuiElements(MainLogic.mainWindow.customMainSettings, currentStackPanel, Settings.CustomModSettings.LayoutDefinitionMain, ref rowId, ref rowItems, Settings.CustomModSettings.MainOptions, null);

            currentStackPanel = new StackPanel();
            currentStackPanel.Orientation = Orientation.Horizontal;
            MainLogic.mainWindow.customAdvSettings.Children.Add(currentStackPanel);
            rowId = 0;
            rowItems = 0;
            CreateGuiElements(MainLogic.mainWindow.customAdvSettings, currentStackPanel, Settings.CustomModSettings.LayoutDefinitionAdv, ref rowId, ref rowItems, Settings.CustomModSettings.AdvOptions, null);
        }

        /// <summary>
        /// Converts each mapped control back to an INI string and writes it with
        /// WritePrivateProfileString. Options without a control, or whose control type does not
        /// match the option type, are logged and skipped.
        /// </summary>
        static void SaveModOptions(List<ModOption> options, StackPanel baseElement)
        {
            foreach (ModOption o in options)
            {
                string value = null;
                if (!_customSettingsGuiMap.ContainsKey(o))
                {
                    Logger.Log("Warning: Could not find GUI element for setting '" + o.Name + "'", Logger.DEBUGLEVEL.MED);
                    continue;
                }
                
                FrameworkElement guiElem = _customSettingsGuiMap[o];

                switch (o.Type)
                {
                    case "checkbox":
                        if (guiElem is CheckBox)
                        {
                            CheckBox chBo = guiElem as CheckBox;
                            // IsChecked is a nullable bool, so only an explicit true writes
                            // OnValue; false or null writes OffValue.
                            if (chBo.IsChecked == true)
                                value = o.OnValue;
                            else
                                value = o.OffValue;
                        }
                        break;
                    case "text":
                        if (guiElem is TextBox)
                        {
                            TextBox txBo = guiElem as TextBox;
                            value = txBo.Text;
                        }
                        break;
                    case "slider":
                        if (guiElem is Slider)
                        {
                            Slider ssBo = guiElem as Slider;
                            // Invariant formatting keeps a dot as the decimal separator, e.g. 0.5
                            // is written as "0.5" even on a comma locale, matching the parse on
                            // load.
                            value = ssBo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "selection":
                        if (guiElem is ComboBox)
                        {
                            ComboBox cbBo = guiElem as ComboBox;
                            int index = cbBo.SelectedIndex;
                            // -1 means nothing was picked from the list, e.g. free text typed into
                            // an editable box, so the typed text is saved as the raw value.
                            if (index == -1)
                            {
                                value = cbBo.Text;
                            }
                            else
                            {
                                // Depends on the ComboBox items having been added in
                                // SelectionItems order by CreateGuiElements.
                                value = o.SelectionItems[index].Value;
                            }
                        }
                        break;
                }

                if (value != null)
                    WritePrivateProfileString(o.IniSection, o.IniKey, value, o.IniFile);
                else
                    Logger.Log("Warning: Could not determine value for custom setting '" + o.Name + "'", Logger.DEBUGLEVEL.MED);
            }
        }

        /// <summary>
        /// Writes both panels back to their INI files; it relies on LoadCustomModSettings having
        /// filled the control map for the same template.
        /// </summary>
        static public void SaveCustomModSettings()
        {
            if (Settings.CustomModSettings == null)
            {
                return;
            }
            // Main Panel
            SaveModOptions(Settings.CustomModSettings.MainOptions, MainLogic.mainWindow.customMainSettings);
            // Adv Panel
            SaveModOptions(Settings.CustomModSettings.AdvOptions, MainLogic.mainWindow.customAdvSettings);
        }


        /// <summary>
        /// Shows the saved window mode and resolution. The current primary screen size is marked
        /// bold as the native entry, and added to the list if it is missing.
        /// </summary>
        static public void LoadGameSettings()
        {
            MainLogic.mainWindow.windowedMode.IsChecked = Settings.LocalModSettings.GameSettings.Windowed;

            // Built in the same "WIDTHxHEIGHT" form as the list entries, e.g. "1920x1080", so a
            // plain string compare finds the native entry.
            string ingameResolution = SystemParameters.PrimaryScreenWidth + "x" + SystemParameters.PrimaryScreenHeight;
            string gameResolution = Settings.LocalModSettings.GameSettings.Resolution;
            // The stored "ingame" token is shown to the user as the "Setup Ingame" entry;
            // SaveGameSettings maps it back.
            if (gameResolution == "ingame")
                gameResolution = "Setup Ingame";
            bool resolutionFoundNative = false;
            bool resolutionFoundSaved = false;
            foreach (var f in MainLogic.mainWindow.resolutionControl.Items)
            {
                if (f is ComboBoxItem)
                {
                    ComboBoxItem c = f as ComboBoxItem;
                    if (c.Content.ToString() == ingameResolution)
                    {
                        c.FontWeight = FontWeights.Bold;
                        resolutionFoundNative = true;
                    }
                    if (c.Content.ToString() == gameResolution)
                    {
                        // If several items carry the same text, the last match becomes the
                        // selection.
                        MainLogic.mainWindow.resolutionControl.SelectedIndex = MainLogic.mainWindow.resolutionControl.Items.IndexOf(c);
                        resolutionFoundSaved = true;
                    }
                }
            }
            // Add native resolution to list if it is not included
            if (!resolutionFoundNative)
            {
                ComboBoxItem c = new ComboBoxItem();
                c.FontWeight = FontWeights.Bold;
                c.Content = ingameResolution;
                MainLogic.mainWindow.resolutionControl.Items.Add(c);
            }
            // Use last resolution mode if it is unknown or does not exist
            if (!resolutionFoundSaved)
            {
                // A saved value that is not in the list is placed in the box as text instead of
                // being dropped.
                MainLogic.mainWindow.resolutionControl.Text = gameResolution;
            }     
        }

        /// <summary>
        /// Saves window mode and resolution. Text containing "ingame" in any case, or text that is
        /// not exactly two parts split on 'x', becomes the "ingame" token. A valid size is also
        /// written to the game's options INI under the user's documents folder.
        /// </summary>
        static public void SaveGameSettings()
        {
            Settings.LocalModSettings.GameSettings.Windowed = MainLogic.mainWindow.windowedMode.IsChecked.Value;
            
            string customS = MainLogic.mainWindow.resolutionControl.Text;
            // Checked before parsing, so "Setup Ingame" never reaches the split below.
            bool optIngame = customS.IndexOf("ingame", StringComparison.OrdinalIgnoreCase) >= 0;
            if (optIngame == true)
            {
                Settings.LocalModSettings.GameSettings.Resolution = "ingame";
            }
            else
            {
                // e.g. "1280x720" splits into "1280" and "720", and Display/size is written as
                // "1280,720"; "1280" alone gives one part and falls back to "ingame".
                var m = customS.Split('x');
                if (m.Count() != 2)
                {
                    Settings.LocalModSettings.GameSettings.Resolution = "ingame";
                }
                else
                {
                    Settings.LocalModSettings.GameSettings.Resolution = customS;
                    string s = m[0] + "," + m[1];
                    string ini = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    ini = ini + @"\My Games\Freelancer\FWPfOptions.ini";
                    WritePrivateProfileString("Display", "size", s, ini);
                }
            }

            // Resets the box to the display text for the token, so the control always shows "Setup
            // Ingame" rather than a rejected entry.
            if (Settings.LocalModSettings.GameSettings.Resolution == "ingame")
            {
                MainLogic.mainWindow.resolutionControl.Text = "Setup Ingame";
            }
            Settings.Save();
        }

        /// <summary>
        /// Copies the launcher option controls into LauncherSettings and saves them;
        /// DownloadResumeableOnly and DownloadRandomServer control mirror choice in
        /// DownloadBaseMod.
        /// </summary>
        static public void SaveLauncherSettings()
        {
            Settings.LocalModSettings.LauncherSettings.DebugLevel = MainLogic.mainWindow.logDebugOutput.SelectedIndex;
            Settings.LocalModSettings.LauncherSettings.DownloadResumeableOnly = MainLogic.mainWindow.resumeableDlOnly.IsChecked.Value;
            Settings.LocalModSettings.LauncherSettings.AutoConnectChat = MainLogic.mainWindow.connectChatStartup.IsChecked.Value;
            Settings.LocalModSettings.LauncherSettings.DownloadRandomServer = MainLogic.mainWindow.downloadRandomServer.IsChecked.Value;
            Settings.Save();

        }

        /// <summary>
        /// Reverses SaveLauncherSettings and also loads the transparency value, which is passed to
        /// MainLogic.GUI_TransparencyChanged as well as set on the slider.
        /// </summary>
        static public void LoadLauncherSettings()
        {
            MainLogic.mainWindow.logDebugOutput.SelectedIndex = Settings.LocalModSettings.LauncherSettings.DebugLevel;
            MainLogic.mainWindow.resumeableDlOnly.IsChecked = Settings.LocalModSettings.LauncherSettings.DownloadResumeableOnly;
            MainLogic.mainWindow.connectChatStartup.IsChecked = Settings.LocalModSettings.LauncherSettings.AutoConnectChat;
            MainLogic.mainWindow.downloadRandomServer.IsChecked = Settings.LocalModSettings.LauncherSettings.DownloadRandomServer;
            MainLogic.mainWindow.transparency.Value = Settings.LocalModSettings.LauncherSettings.Transparency;
            MainLogic.GUI_TransparencyChanged(Settings.LocalModSettings.LauncherSettings.Transparency);
        }

        /// <summary>
        /// Do some sanity checks before launching.
        /// </summary>
        static public void CheckDownloadFolders()
        {
            // The delete helpers only recreate these folders when they existed, and downloads
            // write straight into them, so they are created here if missing.
            if (!Directory.Exists(@".\basemods\"))
            {
                Directory.CreateDirectory(@".\basemods\");
                Logger.Log("Creating non-existing basemod download folder..", Logger.DEBUGLEVEL.ALWAYS_LOG);
            }
            if (!Directory.Exists(@".\servermods\"))
            {
                Directory.CreateDirectory(@".\servermods\");
                Logger.Log("Creating non-existing servermod download folder..", Logger.DEBUGLEVEL.ALWAYS_LOG);
            }
        }
    }
}
