/*
 * Connects the embedded browser page to desktop-side work: it finds stale game files, downloads
 * them in parallel into a temp folder, unpacks or copies them into the game folder, and reports
 * progress back through page scripts. startDownload starts a thread that calls
 * startGameDownloadAsync, which hands each file to downloadGameData under a semaphore;
 * pauseDownload cancels the shared ctsDownload token and stopDownload resets the counters. The
 * per-game dictionaries total_size, processed_size and files_left are shared between these methods
 * and the download progress callbacks, and processed_size is locked inside downloadGameData. The
 * other methods launch the game, send account requests on background threads and return the
 * replies to a page callback named by the caller, or show a folder picker.
 */
using CefSharp;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        /// <summary>
        /// Asks the update endpoint in mode get_last_update and walks result_arr. For the entry
        /// whose game field equals the enum name, it parses last_update as a long and stores it as
        /// that game's version. If no entry matches, the stored version is left as it was. Network,
        /// JSON and parse errors are logged and swallowed, so the caller gets no signal.
        /// </summary>
        void setGameLastVersion(Games.GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            try
            {
                dynamic result_arr = JObject.Parse(serverRequest.makeRequest(
                JObject.FromObject(new serverRequest.list_game_files_request
                {
                    mode = "get_last_update"
                }).ToString(Formatting.None),
                serverRequest.get_game_update,
                game.ToString() + "_last_update_version"))["result_arr"];
                // String.Equals is an ordinal, case-sensitive comparison, so a server entry
                // differing only in case from the enum name is ignored.
                foreach (var item in result_arr)
                    if (game.ToString().Equals((string)item.game))
                        Games.Version(game, long.Parse((string)item.last_update));
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }
        /// <summary>
        /// Runs one full update pass for a game: a fast file check, a disk space and lock check,
        /// then a parallel download and a final cleanup. It is async void, so startDownload cannot
        /// await it or observe its failures; every exit path therefore sets the status itself or
        /// calls startGameDownloadAsyncFinallyActions. In offline mode it returns before touching
        /// the UI or the status.
        /// </summary>
        async void startGameDownloadAsync(Games.GameType gameType)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType);
            if (serverRequest.offlineMode)
            {
                Logger.Debug("Is offline mode");
                return;
            }
            // The method runs on a background thread, so the button and back-control changes are
            // marshalled to the UI thread through Invoke.
            _form.Invoke(new Action(() =>
            {
                _form.btnPause.BackgroundImage = Properties.Resources.stop_download;
                _form.btnPause.BackgroundImageLayout = ImageLayout.None;
                _form.btnPause.Enabled = true;
                _form.back.Visible = false;
                _form.back.Enabled = false;
            }));
            // Resets the speed calculation state for this run: a 10-second update window, the
            // current time as the reference point, and zero bytes counted so far.
            updateDuration = new TimeSpan(0, 0, 10);
            lastSpeedCalculateTime = DateTime.Now;
            lastProcessedSizeForSpeedCalc = 0L;
            try
            {
                Games.Status(gameType, Games.GameStatus.checking);
                // Leftover temp files are removed from the game folder, and the temp folder is
                // recreated empty, so files from an earlier interrupted run are not reused.
                deleteTempFiles(Games.GamePath(gameType));
                if (Directory.Exists(Games.GameTempPath(gameType)))
                    Directory.Delete(Games.GameTempPath(gameType), true);
                DirectoryInfo tmpDFolder = Directory.CreateDirectory(Games.GameTempPath(gameType));
                // The Fast-mode check result is wrapped in a concurrent queue, but the code below
                // only enumerates it and never dequeues, so Count stays the full file count.
                ConcurrentQueue<game_file_data_from_server> filesToDownload =
                    new ConcurrentQueue<game_file_data_from_server>(
                        get_files_to_update(
                            gameType,
                            fenlator.GameCheckMode.Fast));
                if (filesToDownload.IsEmpty)
                {
                    Logger.Debug("Nothing to download");
                    Games.Status(gameType, Games.GameStatus.readytoplay);
                    return;
                }
                Games.Status(gameType, Games.GameStatus.downloading);
            
                Logger.Debug("Число файлов для закачки, " + gameType.ToString() + ". " + filesToDownload.Count.ToString());
                // Both counters are reset before summing. The total is built from zip_size, the
                // transfer size, because progress events report downloaded bytes and not unpacked
                // bytes.
                total_size[gameType] = 0L;
                processed_size[gameType] = 0L;
                foreach (game_file_data_from_server data in filesToDownload)
                {
                    total_size[gameType] += data.zip_size;
                }
                var diskspacefree = userFunctions.get_free_space(Games.GamePath(gameType));
                var memoryspacefree = userFunctions.get_free_space(AppDomain.CurrentDomain.BaseDirectory);
                // The byte total is converted to whole megabytes, and 500 MB of headroom is added.
                // Example: 3221225472 bytes gives 3072 MB, and 3072 + 500 = 3572 MB. Integer
                // division drops any partial megabyte.
                var spacetoinstall = ((total_size[gameType] / 1024) / 1024) + 500; //Mb
                if (diskspacefree <= spacetoinstall)
                {
                    Games.Status(gameType, Games.GameStatus.needupdate);
                    // The needed space is shown in GB when it exceeds 1024 MB. Example: 3572 /
                    // 1024 gives 3.48828125GB in the page message.
                    Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('" +
                      "Недостаточно места на диске. Освободите пожалуйста не менее " + (spacetoinstall > 1024 ? ((double)spacetoinstall / 1024).ToString() + "GB" : spacetoinstall.ToString() + "MB") + " на диске для игры" +
                      "')");
                    return;
                }

                // Blocks the screensaver for the length of the download before the progress bar
                // gets its first value.
                fenlator.ScreenSaverDisabler.prevent_screensaver(true);
                Games.Status(gameType, Games.GameStatus.downloading);
                Form1.chromeBrowser.ExecuteScriptAsync("setDownloadDataAmount('" + getGameLoadPercent(gameType) + "')");
                string gamePath = Games.GamePath(gameType);
                // Before any network work, each existing target file is opened with
                // FileShare.None. If another process, such as a running game client, holds the
                // file, this throws an IOException. The user then gets a localized message, the
                // run is finalized, and nothing is downloaded.
                foreach (game_file_data_from_server file in filesToDownload)
                {
                    string filePathDestination = gamePath + file.local_name;
                    if (File.Exists(filePathDestination))
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(filePathDestination);
                            using (FileStream fs = fi.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                            {
                                fs.Close();
                            }
                        }
                        catch (IOException ex)
                        {
                            Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                            if (Settings.Instance().Lang == Settings.Language.ru)
                                Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('" +
                                "Нет доступа к файлу " + filePathDestination.Replace("\\", "\\\\") +
                                ", закройте пожалуйста клиент игры, попробуйте завершить вручную все процессы клиента игры или перезагрузите ваш компьютер. " +
                                "')");
                            else
                                Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('" +
                                "File " + filePathDestination.Replace("\\", "\\\\") +
                                ", is blocked, please close the game client, try to end manually all the processes of the game client or restart your computer. " +
                                "')");
                            startGameDownloadAsyncFinallyActions(gameType, tmpDFolder);
                            return;
                        }
                    }
                }
                // An empty download server URL cannot form any file URL, so the run is finalized
                // and ends here.
                string download_server = serverRequest.get_url_download_server();
                if (download_server.Equals(""))
                {
                    Logger.Debug("download_server is empty");
                    startGameDownloadAsyncFinallyActions(gameType, tmpDFolder);
                    return;
                }
                // Records how many files this run will transfer.
                files_left[gameType] = (uint)filesToDownload.Count;
                // The semaphore caps concurrent downloadGameData calls at MaxDownloadThreads. Each
                // lambda waits for a slot first and releases it in finally, so a failed or
                // cancelled download still frees its slot.
                SemaphoreSlim semaphoreSlim = new SemaphoreSlim(Settings.Instance().MaxDownloadThreads); //how many tasks must run in parallel

                // A new token source is created for each run and stored in the shared field, so
                // pauseDownload always cancels the most recent run.
                ctsDownload = new CancellationTokenSource();
                // ToList starts every lambda at once, and the semaphore then lets only the allowed
                // number proceed. The ContinueWith body runs whether the tasks succeeded, failed
                // or were cancelled, and it ignores the bool results, so finalization always
                // happens once the whole batch settles.
                await Task.WhenAll(filesToDownload.Select(async data =>
                {
                    await semaphoreSlim.WaitAsync();
                    try
                    {
                        // Each file downloads into the temp folder under the last segment of its
                        // server name. downloadGameData then moves it from there to its final
                        // place.
                        return await downloadGameData(gameType, download_server, data, tmpDFolder.FullName + "\\" + Path.GetFileName(data.server_name), ctsDownload.Token);
                    }
                    finally
                    {
                        semaphoreSlim.Release();
                    }
                }).ToList()).ContinueWith(results =>
                {
                    startGameDownloadAsyncFinallyActions(gameType, tmpDFolder);
                });
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                start_game_check(gameType, fenlator.GameCheckMode.Fast);
                startGameDownloadAsyncFinallyActions(gameType, new DirectoryInfo(Games.GameTempPath(gameType)));
            }
        }

        /// <summary>
        /// Downloads one file to destinationFilePath, the temp path, and then places it at
        /// filePathDestination, the final path under the game folder. Compressed packages are
        /// extracted and plain files are copied. It returns true on success or cancellation. On any
        /// other error it returns false after removing this file's bytes from processed_size.
        /// </summary>
        async Task<bool> downloadGameData(Games.GameType gameType, string download_server, game_file_data_from_server data, string destinationFilePath, CancellationToken ct)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType, download_server, data, destinationFilePath);
            HttpClientDownloadWithProgress client = null;
            try
            {
                Logger.Debug("Start download, server_name=" + data.server_name + ", local_name=" + data.local_name);
                // Clears the per-file byte count so that the progress delta logic below starts
                // from zero on every attempt.
                data.already_downloaded = 0;
                string downloadUrl = download_server + data.server_name;

                Logger.Debug("Url: " + downloadUrl);

                string filePathDestination = Games.GamePath(gameType) + data.local_name;
                try
                {
                    // If the URL check fails, the page is told and an exception is thrown. The
                    // catch waits 5 seconds before rethrowing, so the outer catch and the
                    // semaphore release are delayed by that pause. Exceptions thrown by CheckURL
                    // itself get the same delay.
                    if (!(serverRequest.CheckURL(downloadUrl)))
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('Checking file " + downloadUrl + " failed! Please check your internet connection or inform administator!')");
                        throw new Exception("Checking file " + downloadUrl + " failed!");
                    }
                }
                catch (Exception ex)
                {
                    Thread.Sleep(5000);
                    throw ex;
                }


                client = new HttpClientDownloadWithProgress(downloadUrl, destinationFilePath);
                // totalBytesDownloaded is cumulative for this file, so only the growth since the
                // last report is added to the shared total. Example: reports of 100 and then 250
                // add 100 (already_downloaded is still 0) and then 150.
                client.ProgressChanged += (long totalFileSize, long totalBytesDownloaded, double progressPercentage, ref bool isNeedToAbort) =>
                {
                    // Several downloads update the same dictionary entry at the same time, so the
                    // read-modify-write on processed_size is done under the lock.
                    lock (processed_size)
                    {
                        if (data.already_downloaded <= 0)
                        {
                            processed_size[gameType] += totalBytesDownloaded;
                        }
                        else
                        {
                            processed_size[gameType] += totalBytesDownloaded - data.already_downloaded;
                        }
                    }
                    // already_downloaded belongs to this file's record and is set after the lock,
                    // ready for the next delta.
                    data.already_downloaded = totalBytesDownloaded;
                };
                // The token comes from ctsDownload. If cancellation surfaces as an
                // OperationCanceledException, it is handled by the catch that returns true.
                await client.StartDownload(ct);
                client?.Dispose();

                // If no progress event fired, the file's whole zip_size is counted here so the
                // total can still reach 100%. Example: zip_size 2048 with no events adds 2048.
                if (data.already_downloaded == 0)
                {
                    data.already_downloaded = data.zip_size;
                    lock (processed_size) processed_size[gameType] += data.already_downloaded;
                }

                Logger.Debug("Downloaded: " + data.local_name);

                // The outdated file is deleted before the new copy is placed. Its attributes are
                // reset to Normal first, so read-only files can be deleted. A failure is shown to
                // the user and rethrown, which makes this method return false.
                if (File.Exists(filePathDestination))
                {
                    try
                    {
                        Logger.Debug("Delete not actual file: " + filePathDestination);
                        File.SetAttributes(filePathDestination, System.IO.FileAttributes.Normal);
                        File.Delete(filePathDestination);
                    }
                    catch (Exception ex)
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('Cannot delete file " + filePathDestination.Replace("\\", "\\\\") + "! Please check antivirus or file system!')");
                        throw ex;
                    }
                }
                
                // A leftover .tmp sibling of the target is also removed, for the same reason and
                // with the same failure handling.
                if (File.Exists(filePathDestination + ".tmp"))
                {
                    try
                    {
                        File.SetAttributes(filePathDestination + ".tmp", System.IO.FileAttributes.Normal);
                        File.Delete(filePathDestination + ".tmp");
                    }
                    catch (Exception ex)
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('Cannot delete file " + filePathDestination.Replace("\\", "\\\\") + ".tmp! Please check antivirus or file system!')");
                        throw ex;
                    }
                }


                // A file size larger than its transfer size marks a compressed package. Example:
                // size 5000 and zip_size 2000 means extraction. Equal sizes mean the file was sent
                // as is and is copied.
                if (data.size > data.zip_size)
                {
                    ZipFile zip = ZipFile.Read(destinationFilePath);
                    try
                    {
                        foreach (ZipEntry e in zip)
                        {
                            // Any stale .tmp file beside each archive entry is removed before the
                            // entry is written. Entries are extracted into the target's directory
                            // and overwrite existing files without prompting.
                            if (File.Exists(Path.GetDirectoryName(filePathDestination) + "\\" + e.FileName + ".tmp"))
                            {
                                File.SetAttributes(Path.GetDirectoryName(filePathDestination) + "\\" + e.FileName + ".tmp", System.IO.FileAttributes.Normal);
                                File.Delete(Path.GetDirectoryName(filePathDestination) + "\\" + e.FileName + ".tmp");
                            }

                            e.Extract(Path.GetDirectoryName(filePathDestination), ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                    catch (Exception ex)
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync("backendModal.showBackendMessage('Unpacking file " + destinationFilePath.Replace("\\", "\\\\") + " failed! Please check antivirus or file system!')");
                        throw ex;
                    }
                    finally
                    {
                        // The archive is disposed before the temp file is deleted, because the
                        // open archive would keep the file locked. This runs whether extraction
                        // succeeded or threw.
                        zip.Dispose();
                        File.Delete(destinationFilePath);
                        Logger.Debug("Extract finished: " + filePathDestination);
                    }
                }
                else
                {
                    // The copy branch creates any missing parent folders first. File.Copy is
                    // called without overwrite, which relies on the target having been deleted
                    // above. The downloaded copy stays in the temp folder.
                    string directoryPath = Path.GetDirectoryName(filePathDestination);
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    File.Copy(destinationFilePath, filePathDestination);
                }
                // The target's modification time is set to the server's Unix timestamp string,
                // parsed as a double.
                File.SetLastWriteTime(filePathDestination, userFunctions.UnixTimeStampToDateTime(double.Parse(data.file_time_last_writed)));
                Logger.Debug("done " + data.server_name);

                // Pushes the updated overall percentage to the page after each finished file.
                Form1.chromeBrowser.ExecuteScriptAsync("setDownloadDataAmount('" + getGameLoadPercent(gameType) + "')");

                return true;
            }
            catch (OperationCanceledException)
            {
                // On cancellation the bytes already counted stay in processed_size, so a paused
                // run keeps its shown progress. The method also reports success.
                Logger.Debug("Task aborted by user");
                return true;
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                // For other failures, this file's partial bytes are removed from the shared total
                // so that a later attempt does not count them twice.
                lock (processed_size) processed_size[gameType] -= data.already_downloaded;
                return false;
            }
        }

        /// <summary>
        /// Parses the game name case-insensitively, cancels the running batch through the shared
        /// token, and marks the game as paused. An unknown name makes Enum.Parse throw, which is
        /// only logged, and nothing is cancelled.
        /// </summary>
        public void pauseDownload(string gameName)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName);
            try
            {
                var gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);
                ctsDownload?.Cancel();
                Games.Status(gameType, Games.GameStatus.paused);
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }
        /// <summary>
        /// Only resets the byte counters and sets the status to needupdate. Transfers that are
        /// running are cancelled through pauseDownload's token, not here.
        /// </summary>
        public void stopDownload(string gameName)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName);
            try
            {
                var gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);
                total_size[gameType] = 0L;
                processed_size[gameType] = 0L;
                Games.Status(gameType, Games.GameStatus.needupdate);
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }
        /// <summary>
        /// Runs a hidden cmd taskkill /f for each listed image name. Verb runas requests elevation,
        /// and it only takes effect because UseShellExecute is true. The processes are not awaited.
        /// If one launch fails, for example because elevation is declined, the error is logged and
        /// the next name is still tried.
        /// </summary>
        void freeproc()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            string[] processList = { "l2.exe", "LaunchRes.exe" };
            for (int i = 0; i < processList.Length; i++)
            {
                try
                {
                    Process process = new Process();
                    // Configure the process using the StartInfo properties.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = "CMD.exe",
                        Arguments = "/C taskkill /im " + processList[i] + " /f",
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas"
                    };
                    process.StartInfo = startInfo;
                    process.Start();
                }
                catch (Exception ex)
                {
                    JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }
        }
        /// <summary>
        /// Returns to the page at once and does the work on a new thread. CreateDirectory does
        /// nothing if the folder already exists. If the game folder holds no files or folders, an
        /// install_game event is sent before the download starts.
        /// </summary>
        public void startDownload(string gameName)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName);
            try
            {
                var gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        var files = Directory.CreateDirectory(Games.GamePath(gameType));
                        deleteTempFiles(Games.GamePath(gameType));
                        if (files.GetFiles().Length + files.GetDirectories().Length == 0)
                        {
                            send_ga("install_game_" +gameType.ToString(),"");
                        }
                        // startGameDownloadAsync is async void, so this thread ends at its first
                        // await, and errors after that point are not caught here.
                        startGameDownloadAsync(gameType);
                    }
                    catch (Exception ex)
                    {
                        JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }
        /// <summary>
        /// Logs the call with the password masked, then does the work on a new thread. The steps
        /// are: send a start event, launch the game, record the account in history, then apply
        /// GameStartAction. Minimizing is done through the form's wrapper properties. Closing goes
        /// through Invoke, because the form must be closed on its UI thread. Any other setting
        /// leaves the window as it is.
        /// </summary>
        public void startGame(string gameName, string account, string password, string proxy = "")
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName, account, "***", proxy);
            Thread thread = new Thread(() =>
            {
                try
                {
                    var gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);
                    send_ga("start_" + gameType.ToString(), "");
                    Games.RunGame(gameType, account, password, proxy);
                    GameAccountHistories.Instance().StartingGame(gameType, account);
                    switch (Settings.Instance().GameStartAction)
                    {
                        case Settings.AppState.minimize:
                            {
                                _form.Form1WindowState = FormWindowState.Minimized;
                            }
                            break;
                        case Settings.AppState.minimizeandtray:
                            {
                                _form.Form1WindowState = FormWindowState.Minimized;
                                _form.Form1ShowInTaskbar = false;
                            }
                            break;
                        case Settings.AppState.close:
                            {
                                _form.Invoke(new Action(() =>
                                {
                                    _form.Close();
                                }));
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            });
            thread.Start();
        }
        /// <summary>
        /// Sets the status from a file check. If updates are needed and the game folder holds any
        /// file or subfolder, the status is needupdate. If updates are needed and the folder is
        /// empty, it is needinstall. If no files need updating, it is readytoplay. Any exception,
        /// including DirectoryNotFoundException when the folder is missing, sets needinstall.
        /// </summary>
        public void start_game_check(Games.GameType gameType, fenlator.GameCheckMode gameCheckMode)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType, gameCheckMode);
            try
            {
                Games.Status(gameType, Games.GameStatus.checking);
                if (get_files_to_update(gameType, gameCheckMode).Count > 0)
                {
                    DirectoryInfo d = new DirectoryInfo(Games.GamePath(gameType));
                    if (d.GetFiles().Length + d.GetDirectories().Length > 0)
                    {
                        Games.Status(gameType, Games.GameStatus.needupdate);
                    }
                    else
                    {
                        Games.Status(gameType, Games.GameStatus.needinstall);
                    }
                }
                else
                {
                    Games.Status(gameType, Games.GameStatus.readytoplay);
                }
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                Games.Status(gameType, Games.GameStatus.needinstall);
            }
        }
        /// <summary>
        /// Sends the password change on a new thread. Each request carries the session cookies,
        /// launcher keys, hardware id, language, pin and current server id. The reply is escaped
        /// and passed to the named page function as one single-quoted string argument. The callback
        /// name itself is inserted into the script unescaped.
        /// </summary>
        public void changePassword(string password_old, string password_new, string password_confirm, string pin, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), "***", "***", "***", "***", callback_function);
            Thread thread = new Thread(() =>
            {
                try
                {
                    string result = "";

                    RestRequest request = new RestRequest("app/change_password");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    request.AddParameter("password_old", password_old);
                    request.AddParameter("password_new", password_new);
                    request.AddParameter("password_new_confirm", password_confirm);
                    request.AddParameter("pin", pin);
                    request.AddParameter("sid", Form1.global_game_server);
                    result = serverRequest.makeApiRequest(request, "");
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeStringValue(result) + "')");

                }
                catch (Exception ex)
                {
                    JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Same request pattern as changePassword, aimed at the game-account endpoint, with the
        /// game account name added.
        /// </summary>
        public void change_password_game_account(string game_account, string password_old, string password_new, string password_confirm, string pin, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game_account, "***", "***", "***", "***", callback_function);
            Thread thread = new Thread(() =>
            {
                try
                {
                    string result = "";

                    RestRequest request = new RestRequest("app/change_password_game_account");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    request.AddParameter("account", game_account);
                    request.AddParameter("password_old", password_old);
                    request.AddParameter("password_new", password_new);
                    request.AddParameter("password_new_confirm", password_confirm);
                    request.AddParameter("pin", pin);
                    request.AddParameter("sid", Form1.global_game_server);
                    result = serverRequest.makeApiRequest(request, "");
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeStringValue(result) + "')");

                }
                catch (Exception ex)
                {
                    JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Same pattern again, sending only the game account and pin to the forgot-password
        /// endpoint.
        /// </summary>
        public void forgot_password_game_account(string game_account, string pin, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game_account, "***", callback_function);
            Thread thread = new Thread(() =>
            {
                try
                {
                    string result = "";

                    RestRequest request = new RestRequest("app/forgot_password_game_account");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    request.AddParameter("account", game_account);
                    request.AddParameter("pin", pin);
                    request.AddParameter("sid", Form1.global_game_server);
                    result = serverRequest.makeApiRequest(request, "");
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeStringValue(result) + "')");

                }
                catch (Exception ex)
                {
                    JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Sends the code as the cod parameter, together with the recipient choice, account and
        /// character names, using the same request and callback pattern.
        /// </summary>
        public void sendBonusCode(string code,
            string select_recipient,
            string account_name,
            string char_name,
            string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), code, select_recipient, account_name, char_name, callback_function);
            Thread thread = new Thread(() =>
            {
                try
                {
                    string result = "";

                    RestRequest request = new RestRequest("app/get_bonus_cod");
                    request.AddCookie("session_id", Settings.Instance().SessionId);
                    request.AddCookie("id_mw", Settings.Instance().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", userFunctions.getHardwareUid());
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    request.AddParameter("cod", code);
                    request.AddParameter("select_recipient", select_recipient);
                    request.AddParameter("account_name", account_name);
                    request.AddParameter("char_name", char_name);
                    request.AddParameter("sid", Form1.global_game_server);
                    result = serverRequest.makeApiRequest(request, "");
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeStringValue(result) + "')");

                }
                catch (Exception ex)
                {
                    JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            });
            thread.Start();
        }

        /// <summary>
        /// A shell folder dialog needs an STA thread, so a dedicated STA thread is created; the
        /// dialog itself is shown through Invoke with the form as owner. Join blocks the caller
        /// until the user closes it. The returned JSON has status "cancel", or a current_path that
        /// ends with a backslash. Example: C:\Games becomes C:\Games\.
        /// </summary>
        public string folderBrowserDialog()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            try
            {
                string json = "";
                Thread thread = new Thread(() =>
                {
                    FolderBrowserDialog fbd = new FolderBrowserDialog();
                    // Only allow selection of file system folders
                    fbd.RootFolder = Environment.SpecialFolder.MyComputer;
                    // Show 'Make New Folder' button
                    fbd.ShowNewFolderButton = true;

                    DialogResult result = DialogResult.Cancel;
                    _form.Invoke(new Action(() =>
                    {
                        result = fbd.ShowDialog(_form);
                    }));

                    FrontendAPI.set_folder_patch js_function_data = default(FrontendAPI.set_folder_patch);
                    if (result == DialogResult.Cancel)
                    {
                        // user cancelled
                        js_function_data.status = "cancel";
                    }
                    else
                    {
                        // valid folder seleect
                        js_function_data.current_path = fbd.SelectedPath;
                        if (js_function_data.current_path != null && !js_function_data.current_path.EndsWith(@"\"))
                        {
                            js_function_data.current_path += @"\";
                        }
                    }
                    json = JObject.FromObject(js_function_data).ToString(Formatting.None);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                return json;
            }
            catch (Exception ex)
            {
                JaldeNia.Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                // An exception on the calling thread returns an empty string instead of JSON.
                return "";
            }

        }

        /// <summary>
        /// Logs the URL and returns whatever userFunctions.openLink returns.
        /// </summary>
        public string openLink(string url)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), url);
            return userFunctions.openLink(url);
        }


        /// <summary>
        /// Puts a backslash before every slash, backslash, double quote and single quote, so the
        /// value can sit inside the single-quoted script literals built above. Example: It's "a\b"
        /// becomes It\'s \"a\\b\". All other characters are copied unchanged. A null value throws
        /// when value.Length is read.
        /// </summary>
        public static string EscapeStringValue(string value)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), value);
            char c;
            int i;
            const Char backSlash = '\\';
            const Char slash = '/';
            const Char doubleQuote = '"';
            const Char singleQuote = '\'';
            StringBuilder sb = new StringBuilder(value.Length);
            for (i = 0; i < value.Length; ++i)
            {
                c = value[i];

                switch (c)
                {
                    case slash:
                        sb.AppendFormat("{0}{1}", backSlash, slash);
                        break;
                    case backSlash:
                        sb.AppendFormat("{0}{0}", backSlash);
                        break;
                    case doubleQuote:
                        sb.AppendFormat("{0}{1}", backSlash, doubleQuote);
                        break;
                    case singleQuote:
                        sb.AppendFormat("{0}{1}", backSlash, singleQuote);
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
