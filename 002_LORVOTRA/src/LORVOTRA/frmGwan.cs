/*
 * Drives one update run of a folder-synchronising updater window. Calc, on a background task,
 * checks the server status and its check code, fetches the server file list, compares it with the
 * local CDIMG tree under the configured share folder, deletes local files the server no longer
 * lists, queues new and changed files in DownloadList and prechecks disk space and write access.
 * DownloadFile waits for IsCalcDone and hands DownloadList to FileDown. CloseProcess ends the run:
 * it may launch a newer self-update installer, runs PostUpdate.BAT, and then closes, shuts down or
 * stays open depending on Constants.Mode. ErrorMessage, _SaveDir, ShareDirs and
 * CurrentServerDomain are the state shared between these stages, and every control change from a
 * worker thread goes through Invoke or BeginInvoke.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using LORVOTRA;
namespace LORVOTRA
{
    public partial class frmGwan : Form
    {
        /// <summary>
        /// Native call that reports the bytes free to the calling user on the volume holding a
        /// directory; SetLastError lets TryGetAvailableFreeBytes read the Win32 error code with
        /// Marshal.GetLastWin32Error when it returns false.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Sets the global run mode first, since the log, the watchdog and every later mode switch
        /// read Constants.Mode, then prepares logs, leftovers and the network limit before any form
        /// event runs.
        /// </summary>
        public frmGwan(RunMode runMode)
        {
            Constants.Mode = runMode;
            LogisTrac.WriteLog("#### LORVOTRA START #############################");

            if (Constants.Mode == RunMode.WindowsService)
            {
                // In service mode the share folder is probed by creating and deleting a file, and
                // the outcome is written as a flag: "+" when both steps succeed, "-" when any step
                // throws.
                try
                {

                    string path = UserConfig.Get("share", "value").TrimEnd('\\') + @"\TEST.FILE";
                    using (StreamWriter sw = File.CreateText(path))
                    {
                       
                    }
                    File.Delete(path);
                    CreateFlag("+");

                }
                catch (Exception)
                {
                    CreateFlag("-");

                }
            }

            LogisTrac.WriteLog("このプロセスは " + Helper.GetProcessUserName(Process.GetCurrentProcess().Id) + " のアカウントで実行しています。");

            LogisTrac.WriteLog("Main Window start to construct");
            this.InitializeComponent();
            // Prunes the D and S log sets so only the two files that sort last remain in each.
            DeleteLogs("D");
            DeleteLogs("S");

            try
            {

                // File.Delete does not throw for a missing file; a locked file throws, the error
                // is ignored and the file is left for a later start.
                File.Delete(Application.StartupPath + @"\" + OLD_APP_NAME);
                File.Delete(Application.StartupPath + @"\" + OLD_COMMON_LIB_NAME);
            }
            catch (Exception)
            {
            }
            
            // ShownCount keeps frmGwan_Shown from starting a second run, and IsCalcDone starts
            // false so DownloadFile waits for Calc.
            this.ShownCount = 0;
            this.IsCalcDone = false;

            //在任务计划模式下，如果日志一小时未更新，则退出
            if (Constants.Mode == RunMode.WindowsTaskSchedule)
            {
                // Watchdog for the scheduled-task mode. Every 3 seconds it compares the time of
                // the last log write with now. Once that gap reaches one hour it logs and closes
                // the form, which ends the run even if a download or wait is stuck. For example, a
                // last write at 10:00 makes the check at 11:00:02 fire.
                Task watchdog = new Task(() =>
                {

                    try
                    {

                        bool running = true;
                        while (running)
                        {
                           DateTime lastWriteLogTime=  LogisTrac.GetLastWriteLogTime();
                           if ((DateTime.Now- lastWriteLogTime).TotalHours>=1)
                           {
                                running = false;
                                LogisTrac.WriteLog("ログは1時間に更新されていません。プログラム自動オフ");
                                // Invoke is needed because the watchdog runs on a pool thread and
                                // Close must run on the thread that owns the form; any exception
                                // here, such as Invoke on a disposed form, ends the watchdog
                                // silently.
                                this.Invoke(new EventHandler((e, m) =>
                                {
                                    this.Close();
                                }));
                            }
                            else
                            {
                                Thread.Sleep(3000);
                            }

                        }
                    }
                    catch { }
                });


                watchdog.Start();
            }

            // Raises the number of concurrent connections ServicePointManager allows per host,
            // which applies to every HttpWebRequest the process makes after this point.
            ServicePointManager.DefaultConnectionLimit = 50;
            LogisTrac.WriteLog("Main Window constructed");
        }

        /// <summary>
        /// Keeps the two files that sort last among LOG\&lt;tag&gt;*.log and deletes the rest; with
        /// D1.log, D2.log and D3.log only D1.log is removed. A file that cannot be deleted is
        /// skipped, and two or fewer files leave the folder untouched.
        /// </summary>
        private static void DeleteLogs(string logTag)
        {
            var files = Directory.GetFiles(Application.StartupPath + @"\LOG", logTag + "*.log");
            Array.Sort(files);
            if (files.Length > 2)
            {
                for (int i = 0; i < files.Length - 2; i++)
                {
                    try
                    {
                        File.Delete(files[i]);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the given marker text to the file named by Constants.TEST_FILE_NAME, replacing
        /// earlier content; a failed write is ignored so the constructor carries on.
        /// </summary>
        private void CreateFlag(string text)
        {
            try
            {
                using (StreamWriter sw = File.CreateText(Constants.TEST_FILE_NAME))
                {
                    sw.Write(text);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Base URL of the sync server, set by Calc after a successful status check and read by
        /// DownloadFile as FileDown.BasicUrl; being static, it is shared by every frmGwan instance.
        /// </summary>
        public static string CurrentServerDomain
        {
            get; set;
        }

        /// <summary>
        /// Appends the version to the title and captures the label's original font and colour, so
        /// UpdateAppStateWithTip can switch between the plain look and the underlined link look;
        /// until this runs the tooltip object is null and no tooltip is set.
        /// </summary>
        private void frmGwan_Load(object sender, EventArgs e)
        {
            LogisTrac.WriteLog("Form_Load Event");
            this.Text = this.Text + Constants.APP_VERSION;
            lblSpeed.Text = "";

            // 记录初始UI状态
            _appStateDefaultFont = lblAppState.Font;
            _appStateDefaultForeColor = lblAppState.ForeColor;
            _appStateLinkFont = new Font(lblAppState.Font, FontStyle.Underline);

            _appStateToolTip = new ToolTip();
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            this.DownloadFile();
        }

        /// <summary>
        /// Blocks until Calc sets IsCalcDone or the form closes, pumping messages with DoEvents so
        /// Invoke calls from the Calc task can still run. 1,800,000 rounds of 20 ms give an upper
        /// bound of 36,000 seconds, ten hours. The flag is then reset so the next call waits for a
        /// fresh Calc, and only an enabled button with a non-empty list starts FileDown.
        /// </summary>
        public void DownloadFile()
        {
            for (int i = 0; i < 1800000; i++)
            {
                if (this.IsCalcDone)
                {
                    break;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            this.IsCalcDone = false;
            if (this.btnDownload.Enabled && this.DownloadList.Count > 0)
            {
                this.Invoke(new EventHandler(delegate (object e, EventArgs m)
                {
                    this.btnDownload.Enabled = false;
                    this.btnSetting.Enabled = false;
                    // Dropping Maximum to 0 first also forces Value to 0, so the bar restarts
                    // empty before the file count becomes the maximum that UpdateProgressBar
                    // counts up to.
                    this.pbSchedule.Maximum = 0;
                    this.pbSchedule.Maximum = this.DownloadList.Count;
                }));
                // FileDown gets the server base URL, the save root, a zero byte count, the start
                // time and a reference to this form, and then receives the download list together
                // with the extra share folders.
                FileDown fileDown = new FileDown
                {
                    BasicUrl = CurrentServerDomain,
                    BytesReceived = 0.0,
                    StartDownloadTime = DateTime.Now,
                    Window = this,
                    SaveDir = this._SaveDir
                };
                fileDown.StartDownLoad(this.DownloadList, this.ShareDirs);
            }
        }

        /// <summary>
        /// Set true by Calc when the list is ready and by frmGwan_FormClosing to release a waiting
        /// DownloadFile; DownloadFile resets it after each wait.
        /// </summary>
        public bool IsCalcDone { get; set; }

        /// <summary>
        /// Extra share folders, each ending in a backslash, filled from share1 to share10 by Calc
        /// and passed to FileDown.StartDownLoad.
        /// </summary>
        public List<string> ShareDirs { get; set; }

        /// <summary>
        /// Files to fetch, rebuilt by Calc and ClearDownLoadList. Their paths are relative to
        /// _SaveDir with forward slashes, and CloseProcess searches the list for the installer
        /// entry.
        /// </summary>
        public List<MyFileInfo> DownloadList = new List<MyFileInfo>();

        private static bool TryParseVersionText(string versionText, out System.Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            StringBuilder digits = new StringBuilder();
            bool found = false;
            foreach (char c in versionText)
            {
                if ((c >= '0' && c <= '9') || c == '.')
                {
                    digits.Append(c);
                    found = true;
                    continue;
                }
                if (found)
                {
                    break;
                }
            }

            string candidate = digits.ToString().Trim('.');
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            return System.Version.TryParse(candidate, out version);
        }

        /// <summary>
        /// Reads the FileVersion resource, falls back to ProductVersion when it is blank, and
        /// parses the text with TryParseVersionText; a missing or unreadable file makes it return
        /// false rather than throw.
        /// </summary>
        private static bool TryGetExeVersion(string exePath, out System.Version version)
        {
            version = null;
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                string versionText = !string.IsNullOrWhiteSpace(info.FileVersion) ? info.FileVersion : info.ProductVersion;
                return TryParseVersionText(versionText, out version);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Final step of a run, reached from Calc on success, on failure and in the up-to-date
        /// case. If the installer entry was in DownloadList and the downloaded copy has a higher
        /// file version than the running exe, that copy is started from the temp folder. It then
        /// runs PostUpdate.BAT through ExecCmd and either closes the form, shuts the machine down,
        /// or, in interactive mode, leaves the window open.
        /// </summary>
        public void CloseProcess()
        {
            MyFileInfo myFileInfo = this.DownloadList.Find((MyFileInfo p) => p.Path.IndexOf("LGWAN16/SETUP_LGWAN_NOADMIN.EXE") != -1);
            if (myFileInfo != null)
            {
                // The installer is run from a temp copy rather than from the save folder, and an
                // older temp copy is removed first; if that removal fails, the state line says so
                // and the method returns before ExecCmd and before any close or shutdown.
                string installerTempPath = General.GetTempPath() + @"SETUP_LGWAN_NOADMIN.EXE";
                try
                {
                    if (File.Exists(installerTempPath))
                    {
                        File.Delete(installerTempPath);
                    }
                }
                catch
                {
                    this.UpdateAppState("SETUP_LGWANNOAIIN. EXEを削除できません。", true);
                    return;
                }
                string installerPath = this._SaveDir + myFileInfo.Path;
                if (!File.Exists(installerPath))
                {
                    LogisTrac.WriteLog("自己更新のインストーラーが見つかりません。" + installerPath);
                }
                else
                {
                    System.Version installerVersion;
                    bool okInstaller = TryGetExeVersion(installerPath, out installerVersion);
                    System.Version currentVersion;
                    bool okCurrent = TryGetExeVersion(Application.ExecutablePath, out currentVersion);
                    if (!okInstaller || !okCurrent)
                    {
                        LogisTrac.WriteLog("自己更新のバージョン判定に失敗しました。更新をスキップします。");
                    }
                    else if (installerVersion.CompareTo(currentVersion) <= 0)
                    {
                        LogisTrac.WriteLog("自己更新をスキップします。インストーラーのバージョン(" + installerVersion + ")は現在(" + currentVersion + ")以下です。");
                    }
                    else
                    {
                        // The running exe is renamed to OLD_APP_NAME so the installer can write a
                        // new LORVOTRA.exe in its place, since Windows allows renaming a running
                        // image but not overwriting it; the constructor deletes the renamed file
                        // on the next start. The installer is started with /S and not waited for.
                        File.Copy(installerPath, installerTempPath, true);
                        File.Move(Application.StartupPath + @"\LORVOTRA.exe", Application.StartupPath + @"\" + OLD_APP_NAME);
                        LogisTrac.WriteLog("LORVOTRAの自己更新を行います。");
                        Process.Start(installerTempPath, "/S");
                    }
                }
            }
            // Mode decides how the process ends: scheduled task runs the batch and closes, service
            // runs the batch and then either shuts down or closes, and any other mode falls
            // through to ExecCmd and keeps the window.
            switch (Constants.Mode)
            {
                case RunMode.WindowsTaskSchedule:
                    this.ExecCmd();
                    this.Invoke(new EventHandler(delegate (object e, EventArgs m)
                    {
                        this.Close();
                    }));
                    return;
                case RunMode.WindowsService:
                    this.ExecCmd();
                    if (this.IsShutdown())
                    {
                        LogisTrac.WriteLog("自動的にコンピュータを閉じる");
                        // Polls every 200 ms until no process with the installer's name is left,
                        // so a running self-update is not cut off; "-s -t 1" then asks Windows to
                        // shut down after one second.
                        do
                        {
                            Thread.Sleep(200);
                        }
                        while (Process.GetProcessesByName("SETUP_LGWAN_NOADMIN").Length != 0);
                        LogisTrac.WriteLog("シャットダウンします。");
                        LogisTrac.WriteLog("更新作業が終わりました。");
                        Process.Start("shutdown.exe", "-s -t 1");
                        return;
                    }
                    this.Invoke(new EventHandler(delegate (object e, EventArgs m)
                    {
                        this.Close();
                    }));
                    return;
            }
            this.ExecCmd();
        }

        /// <summary>
        /// Assigns a new list instead of clearing the old one, so a reference already handed to
        /// FileDown keeps its contents.
        /// </summary>
        internal void ClearDownLoadList()
        {
            this.DownloadList = new List<MyFileInfo>();
        }

        /// <summary>
        /// Runs PostUpdate.BAT from the program folder when it exists: in scheduled-task mode with
        /// /quiet and without waiting, otherwise without arguments. The final status is shown
        /// through uploadLog whether or not the batch exists.
        /// </summary>
        private void ExecCmd()
        {
            string batchPath = Application.StartupPath + @"\PostUpdate.BAT";
            if (File.Exists(batchPath))
            {
                if (Constants.Mode == RunMode.WindowsTaskSchedule)
                {
                    LogisTrac.WriteLog("PostUpdate.BAT /quietを起動します。");
                    Process.Start(batchPath, "/quiet");
                }
                else
                {
                    LogisTrac.WriteLog("PostUpdate.BATを起動します。");
                    Process process = Process.Start(batchPath);
                    // Before a shutdown after a /service update the batch is waited for, so the shutdown does not cut it off.
                    if (Constants.Mode == RunMode.WindowsService && this.IsShutdown())
                    {
                        process.WaitForExit();
                    }
                }
            }
            LogisTrac.WriteLog("PostUpdate.BATが終了しました。");
            LogisTrac.WriteLog("更新作業が終わりました。");
            this.uploadLog();
        }

        /// <summary>
        /// Chooses the final state line in priority order: first ErrorMessage from Calc or the
        /// precheck, then FileDown.LastAppStatus, and only when both are empty the up-to-date text.
        /// In the up-to-date case Calc has already put that same text into ErrorMessage, so the
        /// first branch shows it.
        /// </summary>
        private void uploadLog()
        {
            if (!string.IsNullOrEmpty(this.ErrorMessage))
            {
                this.UpdateAppState(this.ErrorMessage, true);
                return;
            }

            if (!string.IsNullOrEmpty(FileDown.LastAppStatus))
            {
                this.UpdateAppState(FileDown.LastAppStatus, true);
                return;
            }

            this.UpdateAppState("すでに最新になっています。更新は必要ありません。", true);
        }

        /// <summary>
        /// Re-enables both buttons through BeginInvoke, which queues the change and returns at
        /// once, so a caller on a worker thread does not wait for the UI thread.
        /// </summary>
        public void EnabledButton()
        {
            base.BeginInvoke(new EventHandler(delegate (object e, EventArgs m)
            {
                this.btnDownload.Enabled = true;
                this.btnSetting.Enabled = true;
            }));
        }

        /// <summary>
        /// Failure or up-to-date message set by Calc; uploadLog shows it in preference to any other
        /// status, and an empty value means nothing was recorded.
        /// </summary>
        public string ErrorMessage
        {
            get; set;
        }

        /// <summary>
        /// Returns the bytes available to the caller on the directory's volume, clamping values
        /// above long.MaxValue to long.MaxValue so the cast never turns negative. A blank path, an
        /// API failure or an exception yields false, 0 bytes and a reason in error.
        /// </summary>
        private static bool TryGetAvailableFreeBytes(string directoryPath, out long availableBytes, out string error)
        {
            availableBytes = 0L;
            error = null;

            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                error = "directoryPath is empty";
                return false;
            }

            try
            {
                ulong freeBytesAvailable;
                ulong totalNumberOfBytes;
                ulong totalNumberOfFreeBytes;
                if (!GetDiskFreeSpaceEx(directoryPath, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes))
                {
                    int win32 = Marshal.GetLastWin32Error();
                    error = "GetDiskFreeSpaceEx failed. win32=" + win32;
                    return false;
                }

                availableBytes = freeBytesAvailable > (ulong)long.MaxValue ? long.MaxValue : (long)freeBytesAvailable;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Proves that the folder can be created and written to. It makes a uniquely named
        /// temporary file with FileMode.CreateNew, so an existing file is never overwritten, writes
        /// one byte and deletes the file. On failure the exception message is returned and a probe
        /// left behind is removed if possible.
        /// </summary>
        private static bool TryWriteProbeFile(string directoryPath, out string error)
        {
            error = null;
            string probePath = null;
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                probePath = Path.Combine(directoryPath, ".__lorvotra_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream fs = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.WriteByte(0);
                }

                File.Delete(probePath);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                try
                {
                    if (!string.IsNullOrWhiteSpace(probePath) && File.Exists(probePath))
                    {
                        File.Delete(probePath);
                    }
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Converts bytes to MiB with two decimals: 52,428,800 bytes gives "50.00", and zero or
        /// negative input gives "0.00".
        /// </summary>
        private static string FormatMiB(long bytes)
        {
            if (bytes <= 0)
            {
                return "0.00";
            }
            return ((double)bytes / 1024 / 1024).ToString("0.00");
        }

        /// <summary>
        /// Checks, in this order, that the target folder is named, is writable and has room. The
        /// first failing check sets userMessage, starting with "Error:" so TruncateErrorText
        /// shortens it on the label, and returns false.
        /// </summary>
        private bool CheckDiskSpaceAndWritePermission(string downloadDir, List<MyFileInfo> downloadList, out string userMessage)
        {
            userMessage = null;

            if (string.IsNullOrWhiteSpace(downloadDir))
            {
                userMessage = "Error: 保存先フォルダーが不正です。";
                return false;
            }

            string writeError;
            if (!TryWriteProbeFile(downloadDir, out writeError))
            {
                userMessage = "Error: フォルダーへ書き込めません。（" + downloadDir + "）";
                if (!string.IsNullOrWhiteSpace(writeError))
                {
                    userMessage += " " + writeError;
                }
                return false;
            }

            // required is the sum of the sizes of all listed files with a positive size; null
            // entries and non-positive sizes add nothing.
            long required = 0;
            try
            {
                if (downloadList != null)
                {
                    foreach (MyFileInfo fi in downloadList)
                    {
                        if (fi != null && fi.FileSize > 0)
                        {
                            required += fi.FileSize;
                        }
                    }
                }
            }
            catch
            {
            }

            // already counts the bytes of listed files that exist under _SaveDir, each capped at
            // its listed size, so a larger stale file cannot cover space that another file needs.
            // The local path uses LocalFilePath when it is set and Path otherwise.
            long already = 0;
            try
            {
                if (downloadList != null)
                {
                    foreach (MyFileInfo fi in downloadList)
                    {
                        if (fi == null || fi.FileSize <= 0)
                        {
                            continue;
                        }

                        string rel = string.IsNullOrWhiteSpace(fi.LocalFilePath) ? (fi.Path ?? "") : fi.LocalFilePath;
                        string local = this._SaveDir + rel;
                        if (File.Exists(local))
                        {
                            long len = 0;
                            try
                            {
                                len = new FileInfo(local).Length;
                            }
                            catch
                            {
                                len = 0;
                            }

                            if (len < 0)
                            {
                                len = 0;
                            }

                            if (len > fi.FileSize)
                            {
                                len = fi.FileSize;
                            }

                            already += len;
                        }
                    }
                }
            }
            catch
            {
            }

            // Example: files of 30 MiB and 20 MiB, with 10 MiB of the first already on disk, leave
            // 40 MiB remaining; adding the 50 MiB reserve means 90 MiB must be free.
            long remainingRequired = required - already;
            if (remainingRequired < 0)
            {
                remainingRequired = 0;
            }

            long reserve = 50L * 1024 * 1024;
            long needBytes = remainingRequired + reserve;

            long available;
            string diskError;
            if (!TryGetAvailableFreeBytes(downloadDir, out available, out diskError))
            {
                userMessage = "Error: ディスク空き容量を取得できません。（" + downloadDir + "）";
                if (!string.IsNullOrWhiteSpace(diskError))
                {
                    userMessage += " " + diskError;
                }
                return false;
            }

            if (available < needBytes)
            {
                userMessage = "Error: ディスクの空き容量が不足しています。（必要: " + FormatMiB(needBytes) + " MiB, 空き: " + FormatMiB(available) + " MiB）";
                return false;
            }

            return true;
        }

        public void Calc()
        {
            Action action = delegate
            {
                try
                {
                    // Without a system curl.exe nothing can be fetched, so the run stops here with
                    // only a message and IsCalcDone is not set.
                    if (CurlHelper.GetSystemCurlPath() == null)
                    {
                        this.UpdateAppState("curl.exe が見つかりませんでした。Windows のシステム環境をご確認ください。");
                        return;
                    }
                    // The share setting is the save root, and the temp folder is used when it is
                    // empty. _SaveDir gets a trailing backslash because local paths are built by
                    // plain concatenation, and the synced tree lives in its CDIMG subfolder.
                    string localDir = UserConfig.Get("share", "value").TrimEnd('\\');
                    if (string.IsNullOrEmpty(localDir)) { localDir = General.GetTempPath().TrimEnd('\\'); }
                    LogisTrac.WriteLog("同期フォルダー " + localDir);
                    this._SaveDir = localDir + @"\";
                    localDir = localDir + @"\" + "CDIMG";
                    // .cache sits inside CDIMG, is hidden, and is skipped by GetLocalFiles, so its
                    // contents never count as local files to delete or compare; a failure to
                    // create or hide it is ignored here.
                    string cacheDir = System.IO.Path.Combine(localDir, ".cache");
                    // Keep internal cache inside CDIMG
                    try
                    {
                        if (!Directory.Exists(cacheDir))
                        {
                            Directory.CreateDirectory(cacheDir);
                        }
                        try
                        {
                            FileAttributes attributes = File.GetAttributes(cacheDir);
                            if ((attributes & FileAttributes.Hidden) == 0)
                            {
                                File.SetAttributes(cacheDir, attributes | FileAttributes.Hidden);
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }

                    this.DownloadList = new List<MyFileInfo>();
                    string serverDomain = string.Empty;
                    string errorMessage = string.Empty;
                    this.UpdateAppState("サーバーの状態を確認しています。");
                    // GetStatus returns the status JSON text and the server base URL; a non-empty
                    // errorMessage stops the run with that message.
                    string status = Helper.GetStatus(out serverDomain, out errorMessage, Constants.Mode, false);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        this.UpdateAppState(errorMessage);
                    }
                    else
                    {
                        CurrentServerDomain = serverDomain;
                        if (string.IsNullOrEmpty(status))
                        {
                            this.UpdateAppState("通信異常、設定を見直してください");
                        }
                        else
                        {
                            LogisTrac.WriteLog("同期サーバー " + serverDomain);
                            JObject jobject = (JObject)JsonConvert.DeserializeObject(status);
                            if (jobject != null && jobject["status"].ToString() == "ok")
                            {
                                // The name and value text of every property before "c", in the
                                // order the server sent them, are concatenated, a fixed suffix is
                                // appended, and the lowercase MD5 hex must equal the "c" value.
                                // For {"status":"ok","delay":5,"c":...} the hashed text starts
                                // "statusokdelay5"; properties after "c" are not covered.
                                string checkText = string.Empty;
                                foreach (JProperty jproperty in jobject.Properties())
                                {
                                    if (jproperty.Name == "c")
                                    {
                                        break;
                                    }
                                    checkText = checkText + jproperty.Name + Convert.ToString(jproperty.Value);
                                }
                                checkText += "CHECK_CODE_SALT_PLACEHOLDER";
                                string md = MD5Util.GetMD5(checkText, "utf-8").ToLower();
                                if (Convert.ToString(jobject["c"]) != md)
                                {
                                    this.UpdateAppState("チェックコードが正しくありません。");
                                    return;
                                }
                                else
                                {
                                    if ((Constants.Mode != RunMode.WindowsInteract) && (Constants.Mode != RunMode.WindowsTaskSchedule))
                                    {
                                        int delaySeconds = Convert.ToInt32(jobject["delay"]);
                                        DateTime startTime = DateTime.Now.AddSeconds(delaySeconds);
                                        LogisTrac.WriteLog("更新" + delaySeconds.ToString() + "秒遅延して、" + startTime.ToString("HH:mm:ss") + " に予定しています。");
                                        // Modes other than interactive and scheduled task wait the
                                        // server-supplied delay here, counting down on the label.
                                        // A delay of 3 shows 2, 1 and 0 seconds left, each
                                        // followed by a one-second sleep, so the update starts
                                        // about 3 seconds later.
                                        int balanceSeconds = delaySeconds;
                                        for (int j = 0; j < delaySeconds; j++)
                                        {
                                            // 更新UI上显示的倒计时
                                            this.Invoke(new EventHandler((e, m) =>
                                            {
                                                balanceSeconds--;
                                                string countdownText = startTime.ToString("HH:mm:ss") + " に更新が始まります。残り ";
                                                this.lblAppState.Text = countdownText + balanceSeconds.ToString() + " 秒";
                                            }));
                                            // 等待 1 秒后继续
                                            Thread.Sleep(1000);
                                        }
                                    }
                                    this.UpdateAppState(jobject["message"].ToString());
                                }
                            }
                            else
                            {
                                // A status other than ok, or null JSON, ends the run through
                                // CloseProcess with a connection error.
                                this.ErrorMessage = "サーバーに接続できません。";
                                CloseProcess();
                                return;
                            }

                            CurlClient client = Helper.GetCurlClient();
                            // The request carries the app version and nolog=1. An error text is
                            // rethrown as a WebException without a response, so the catch below
                            // reports it as System Error.
                            string fileListUrl = serverDomain + "filelist.php?script=" + Constants.APP_VERSION + "&nolog=1";
                            string error = string.Empty;
                            status = client.RequestString(fileListUrl, "GET", null, null, null, out error, true, true, 3);
                            if (!string.IsNullOrEmpty(error))
                            {
                                throw new WebException(error);
                            }
                            else if (!string.IsNullOrEmpty(status))
                            {
                                this.UpdateAppState("必要な更新ファイルを確認しています。");
                                List<MyFileInfo> serverFiles = new List<MyFileInfo>();
                                // The reply is HTML. Cutting everything before <body> and
                                // everything from the last </html> onward leaves a body element
                                // that LoadXml can parse, which requires the table to be
                                // well-formed XML. With XmlResolver null, no external resources
                                // are fetched while parsing.
                                status = status.Remove(0, status.IndexOf("<body>"));
                                status = status.Remove(status.LastIndexOf("</html>"));
                                XmlDocument xmlDocument = new XmlDocument
                                {
                                    PreserveWhitespace = true,
                                    XmlResolver = null
                                };
                                xmlDocument.LoadXml(status);
                                // Each row holds the path, the size in bytes and the last
                                // modification time. Rows whose size is 0 or does not parse are
                                // logged and left out, so a local copy of such a path counts as no
                                // longer listed. A date that Convert.ToDateTime cannot read throws
                                // and ends the run in the general catch.
                                foreach (XmlNode row in xmlDocument.SelectNodes("body/table/tr"))
                                {
                                    XmlNodeList xmlNodeList = row.SelectNodes("td");
                                    string path = xmlNodeList[0].InnerText;
                                    long fileSize = 0L;
                                    long.TryParse(xmlNodeList[1].InnerText, out fileSize);
                                    string lastModificationTime = xmlNodeList[2].InnerText;
                                    if (fileSize > 0)
                                    {
                                        serverFiles.Add(new MyFileInfo
                                        {
                                            FileSize = fileSize,
                                            LastModificationTime = Convert.ToDateTime(lastModificationTime),
                                            Path = path
                                        });
                                    }
                                    else
                                    {
                                        LogisTrac.WriteLog(path + " is 0KB, skipping download.");
                                    }
                                }
                                // Up to ten extra shares, share1 to share10, are read, stopping at
                                // the first empty one, so share3 is ignored when share2 is empty;
                                // each share gets a CDIMG folder.
                                this.ShareDirs = new List<string>();
                                for (int i = 1; i <= 10; i++)
                                {
                                    string shareDir = UserConfig.Get("share" + i, "value").TrimEnd('\\');
                                    if (string.IsNullOrEmpty(shareDir)) { break; }
                                    LogisTrac.WriteLog("同期フォルダー " + shareDir);
                                    this.ShareDirs.Add(shareDir + @"\");
                                    shareDir += @"\" + "CDIMG";
                                    if (!Directory.Exists(shareDir))
                                    {
                                        Directory.CreateDirectory(shareDir);
                                    }
                                }
                                List<MyFileInfo> localFiles = new List<MyFileInfo>();
                                if (!Directory.Exists(localDir))
                                {
                                    Directory.CreateDirectory(localDir);
                                }
                                if (Directory.Exists(localDir))
                                {
                                    this.GetLocalFiles(localDir, localFiles);
                                }
                                // Local files the server no longer lists, matched by PathComparer,
                                // are deleted, except names ending in .download, which are kept;
                                // an exception stops the remaining deletions without an error.
                                IEnumerable<MyFileInfo> deletedFiles = localFiles.Except(serverFiles, new PathComparer());
                                try
                                {
                                    foreach (MyFileInfo myFileInfo in deletedFiles)
                                    {
                                        string localPath = this._SaveDir + "\\" + myFileInfo.Path;
                                        string fileName = "";
                                        try { fileName = System.IO.Path.GetFileName(myFileInfo.Path); } catch { }
                                        if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".download", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (File.Exists(localPath))
                                            {
                                                File.Delete(localPath);
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                // The download list is made of server files with no local
                                // counterpart by PathComparer, followed by server files that
                                // LastModificationTimeComparer matches with a local file.
                                IEnumerable<MyFileInfo> newFiles = serverFiles.Except(localFiles, new PathComparer());
                                this.DownloadList.AddRange(newFiles);
                                IEnumerable<MyFileInfo> changedFiles = serverFiles.Intersect(localFiles, new LastModificationTimeComparer());
                                this.DownloadList.AddRange(changedFiles);
                                // When there is nothing to do, the up-to-date text goes into
                                // ErrorMessage so uploadLog shows it, and CloseProcess finishes
                                // the run straight away.
                                if (this.DownloadList.Count == 0)
                                {
                                    this.ErrorMessage = "すでに最新になっています。更新は必要ありません。";
                                    this.IsCalcDone = true;
                                    this.CloseProcess();
                                }
                                else
                                {
                                    // 生成更新文件清单 HTML
                                    try
                                    {
                                        GenerateUpdateFileListHtml();
                                    }
                                    catch (Exception ex)
                                    {
                                        LogisTrac.WriteLog("ファイル一覧HTMLの生成に失敗しました。" + ex.Message);
                                    }
                                    // Precheck disk space and local write permission before downloading
                                    string precheckMessage;
                                    // The precheck tests the .cache folder for writability and
                                    // free space; a failure is kept in ErrorMessage and leaves the
                                    // download button disabled.
                                    bool canDownload = this.CheckDiskSpaceAndWritePermission(cacheDir, this.DownloadList, out precheckMessage);
                                    if (!canDownload)
                                    {
                                        this.ErrorMessage = precheckMessage;
                                        LogisTrac.WriteLog(precheckMessage);
                                    }

                                    this.Invoke(new EventHandler(delegate (object e, EventArgs m)
                                    {
                                        this.btnDownload.Enabled = canDownload;
                                        if (canDownload)
                                        {
                                            this.UpdateAppState("ダウンロードを準備できました。" + this.DownloadList.Count + "個更新があります。（クリックで一覧表示）");
                                        }
                                        else
                                        {
                                            this.UpdateAppState(precheckMessage);
                                        }
                                    }));
                                    // IsCalcDone is set only after the synchronous Invoke has
                                    // applied the button state, because DownloadFile reads
                                    // btnDownload.Enabled as soon as it sees the flag.
                                    this.IsCalcDone = true;
                                }
                            }
                        }
                    }
                }
                catch (WebException ex2)
                {
                    // A 401 from the server is reported as an account authentication failure. Any
                    // other WebException, with or without a response, becomes System Error with
                    // its message, and both routes end in CloseProcess.
                    if (ex2.Response != null)
                    {
                        if (((HttpWebResponse)ex2.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this.ErrorMessage = "アカウント認証に失敗しました。";
                        }
                        else
                        {
                            this.ErrorMessage = "System Error:" + ex2.Message;
                        }
                    }
                    else
                    {
                        this.ErrorMessage = "System Error:" + ex2.Message;
                    }
                    LogisTrac.WriteLog(ex2.Message);
                    this.CloseProcess();
                }
                catch (Exception ex3)
                {
                    this.ErrorMessage = "System Error:" + ex3.Message;
                    LogisTrac.WriteLog(ex3.Message);
                    this.CloseProcess();
                }
            };
            // The task is assigned to CalcTask before Start, so ExecUpdate, which reads the field
            // right after Calc returns, always finds it set.
            this.CalcTask = new Task(action);
            this.CalcTask.Start();
        }

        /// <summary>
        /// Recursively lists the files under path, skipping any .cache folder, and stores each path
        /// relative to _SaveDir with forward slashes so it compares with server paths. With
        /// _SaveDir D:\Share\, the file D:\Share\CDIMG\a\b.txt becomes CDIMG/a/b.txt. Only
        /// LastWriteTime is recorded; the size is not filled.
        /// </summary>
        private void GetLocalFiles(string path, List<MyFileInfo> localFileList)
        {
            string saveDir = this._SaveDir;
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
            {
                if (subDirectory != null
                    && subDirectory.Name != null
                    && !subDirectory.Name.Equals(".cache", StringComparison.OrdinalIgnoreCase))
                {
                    this.GetLocalFiles(subDirectory.FullName, localFileList);
                }
            }
            foreach (FileInfo fileInfo in directoryInfo.GetFiles())
            {
                localFileList.Add(new MyFileInfo
                {
                    Path = fileInfo.FullName.Replace('\\', '/').Replace(saveDir.Replace('\\', '/'), ""),
                    LastModificationTime = fileInfo.LastWriteTime
                });
            }
        }

        /// <summary>
        /// Writes update_file_list.html to the program folder, overwriting any earlier list, and
        /// remembers its path for the state label. It lists DownloadList sorted by path, ignoring
        /// case, with the size in bytes and the modification time. The user name comes from the
        /// appAccount setting, then from the process owner, then "Unknown", and is HTML-encoded
        /// like every path.
        /// </summary>
        private void GenerateUpdateFileListHtml()
        {
            string user = UserConfig.Get("appAccount", "user");
            if (string.IsNullOrWhiteSpace(user))
            {
                user = Helper.GetProcessUserName(Process.GetCurrentProcess().Id);
            }
            if (string.IsNullOrWhiteSpace(user))
            {
                user = "Unknown";
            }

            string now = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string htmlPath = System.IO.Path.Combine(Application.StartupPath, UpdateFileListHtmlFileName);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta http-equiv=\"Pragma\" content=\"no-cache\">");
            sb.AppendLine("<meta http-equiv=\"Cache-Control\" content=\"no-cache\">");
            sb.AppendLine("<meta http-equiv=\"Expires\" content=\"0\">");
            sb.AppendLine("<title>File List</title>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<p>Hello, Mr." + WebUtility.HtmlEncode(user) + " @ " + now + "</p>");
            sb.AppendLine("<p>Using CDIMG=CDIMG;UDATA=UDATA/" + WebUtility.HtmlEncode(user) + ";</p>");
            sb.AppendLine("<table>");
            // 按 Path 排序
            foreach (var f in this.DownloadList.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
            {
                string rawPath = f.Path ?? "";
                string href = WebUtility.HtmlEncode(rawPath);
                string label = WebUtility.HtmlEncode(rawPath);
                string size = f.FileSize.ToString();
                string date = f.LastModificationTime.ToString("yyyy-MM-dd HH:mm:ss");
                sb.AppendLine("<tr><td><a href='" + href + "'>" + label + "</a></td><td align='right'>" + size + "</td><td>" + date + "</td></tr>");
            }
            sb.AppendLine("</table></body>");
            sb.AppendLine("</html>");

            System.IO.File.WriteAllText(htmlPath, sb.ToString(), Encoding.UTF8);
            this._updateFileListHtmlPath = htmlPath;
        }

        private const string UpdateFileListHtmlFileName = "update_file_list.html";
        /// <summary>
        /// Path of the list written in this run, null until GenerateUpdateFileListHtml succeeds;
        /// readers then fall back to the default file name in the program folder, which may hold a
        /// list from an earlier run.
        /// </summary>
        private string _updateFileListHtmlPath;

        // For state line styling/behavior
        private Font _appStateDefaultFont;
        private Font _appStateLinkFont;
        private Color _appStateDefaultForeColor;
        private ToolTip _appStateToolTip;
        /// <summary>
        /// Opens the file list with the shell's default handler for .html files; a missing file
        /// gives an information box, and a failure to start is logged and reported.
        /// </summary>
        private void lblAppState_Click(object sender, EventArgs e)
        {
            // Always point to the local generated HTML file
            string path = this._updateFileListHtmlPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                path = System.IO.Path.Combine(Application.StartupPath, UpdateFileListHtmlFileName);
            }

            if (!System.IO.File.Exists(path))
            {
                MessageBox.Show("ファイル一覧が見つかりません。", "LORVOTRA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LogisTrac.WriteLog("ファイル一覧を開けませんでした。" + ex.Message);
                MessageBox.Show("ファイル一覧を開けませんでした。", "LORVOTRA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only messages starting with "Error", in any case, are shortened, to 59 characters plus
        /// an ellipsis. A 75-character error shows its first 59 characters followed by "…", while
        /// one of 60 characters or fewer stays unchanged.
        /// </summary>
        private static string TruncateErrorText(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            // Only Error messages are limited in width
            if (!message.StartsWith("Error", StringComparison.OrdinalIgnoreCase)) return message;

            int maxChars = 60;
            if (message.Length <= maxChars) return message;
            return message.Substring(0, maxChars - 1) + "…";
        }

        /// <summary>
        /// Shorthand for a state message whose tooltip is the message itself.
        /// </summary>
        public void UpdateAppState(string message, bool appendLog = true)
        {
            UpdateAppStateWithTip(message, null, appendLog);
        }

        /// <summary>
        /// Runs synchronously on the UI thread through Invoke, so a worker thread calling it waits
        /// until the label is updated. The label may be truncated, but the tooltip keeps the full
        /// text up to 511 characters plus an ellipsis. The log line is written after the UI change,
        /// and an Invoke failure is logged with its stack trace instead of being thrown.
        /// </summary>
        public void UpdateAppStateWithTip(string message, string tip, bool appendLog = true)
        {
            try
            {
                base.Invoke(new EventHandler(delegate (object e, EventArgs m)
                {
                    this.lblAppState.Text = TruncateErrorText(message);

                    // Update visuals: if the file list can be opened, make it look like a link
                    string path = this._updateFileListHtmlPath;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        path = System.IO.Path.Combine(Application.StartupPath, UpdateFileListHtmlFileName);
                    }

                    // The label looks and acts like a link only when a list file exists and the
                    // message contains the click hint that Calc adds to its ready message.
                    bool actionable = System.IO.File.Exists(path) && !string.IsNullOrEmpty(message) && message.Contains("クリックで一覧");

                    if (actionable)
                    {
                        this.lblAppState.Cursor = Cursors.Hand;
                        this.lblAppState.ForeColor = Color.Blue;
                        this.lblAppState.Font = _appStateLinkFont;
                    }
                    else
                    {
                        this.lblAppState.Cursor = Cursors.Default;
                        this.lblAppState.ForeColor = _appStateDefaultForeColor;
                        this.lblAppState.Font = _appStateDefaultFont;
                    }

                    if (_appStateToolTip != null)
                    {
                        string tipToUse = string.IsNullOrEmpty(tip) ? message : tip;
                        if (tipToUse == null) tipToUse = "";
                        if (tipToUse.Length > 512) tipToUse = tipToUse.Substring(0, 511) + "…";
                        _appStateToolTip.SetToolTip(this.lblAppState, tipToUse);
                    }
                }));

                if (appendLog)
                {
                    LogisTrac.WriteLog(message);
                }
            }
            catch (Exception ex)
            {
                LogisTrac.WriteLog(ex.Message + "\r\n\r\n" +  ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces the speed label text on the UI thread and blocks the caller until that is done.
        /// </summary>
        public void UpdateDownloadSpeed(string message)
        {
            this.Invoke(new EventHandler(delegate (object e, EventArgs m)
            {
                this.lblDownloadSpeed.Text = message;
            }));
        }

        /// <summary>
        /// An empty ETA clears the label instead of showing the prefix alone.
        /// </summary>
        public void UpdateRemainingTime(string etaText)
        {
            this.Invoke(new EventHandler(delegate (object e, EventArgs m)
            {
                if (string.IsNullOrEmpty(etaText))
                {
                    this.lblSpeed.Text = "";
                    return;
                }

                this.lblSpeed.Text = "残り時間: " + etaText;
            }));
        }

        /// <summary>
        /// Updates speed and remaining time in one UI call, so both labels change together.
        /// </summary>
        public void UpdateSpeedAndRemainingTime(string speedText, string etaText)
        {
            this.Invoke(new EventHandler(delegate (object e, EventArgs m)
            {
                // 只有在有“新的速度信息”时才更新速度文本，否则保留上一次的速度
                if (!string.IsNullOrEmpty(speedText))
                {
                    this.lblDownloadSpeed.Text = speedText;
                }
                else if (string.IsNullOrEmpty(this.lblDownloadSpeed.Text))
                {
                    // 初次还没下载时给一个默认值
                    this.lblDownloadSpeed.Text = "0.00 MiB/s";
                }

                // 残り時間 正常更新（没有就清空）
                this.lblSpeed.Text = string.IsNullOrEmpty(etaText) ? "" : ("残り時間: " + etaText);
            }));
        }

        /// <summary>
        /// Advances the bar by one per call on the UI thread. Once Value reaches Maximum, the next
        /// increment throws inside ProgressBar and is swallowed, so extra calls leave the bar full.
        /// </summary>
        public void UpdateProgressBar()
        {
            this.Invoke(new EventHandler(delegate (object e, EventArgs m)
            {
                try
                {
                    this.pbSchedule.Value++;
                }
                catch (Exception)
                {
                    return;
                }
            }));
        }

        /// <summary>
        /// Scheduled-task entry: one full update run with no heartbeat afterwards; CloseProcess
        /// closes the form when the run ends.
        /// </summary>
        public void quietRun()
        {
            this.ExecUpdate();
        }

        /// <summary>
        /// After one full update run, starts an endless background heartbeat. It sleeps an hour
        /// (3,600,000 ms), then queries the server status and logs ok, the server message or the
        /// error. Exceptions are logged and the loop continues.
        /// </summary>
        public void serviceRun()
        {
            this.ExecUpdate();
            Task task = new Task(delegate
            {
                while (true) //NOSONAR
                {
                    try
                    {
                        Thread.Sleep(3600000);
                        string serverDomain = string.Empty;
                        string errorMessage = string.Empty;
                        string status = Helper.GetStatus(out serverDomain, out errorMessage, Constants.Mode, true);
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            LogisTrac.WriteLog("HeartBeat " + errorMessage);
                        }
                        else if (string.IsNullOrEmpty(status))
                        {
                            LogisTrac.WriteLog("C 通信異常、設定を見直してください");
                        }
                        else
                        {
                            JObject jobject = (JObject)JsonConvert.DeserializeObject(status);
                            if (jobject != null)
                            {
                                if (jobject["status"].ToString() == "ok")
                                {
                                    LogisTrac.WriteLog("HeartBeat ハートビーティング確認");
                                }
                                else
                                {
                                    LogisTrac.WriteLog("HeartBeat " + jobject["message"].ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogisTrac.WriteLog("ERROR 1002:" + ex.Message);
                    }
                }
            });
            task.Start();
        }

        /// <summary>
        /// Called on the UI thread from frmGwan_Shown. DoEvents keeps the message loop turning
        /// while Calc runs, because Calc's Invoke calls would otherwise wait forever for this
        /// thread.
        /// </summary>
        private void ExecUpdate()
        {
            this.Calc();
            while (!this.CalcTask.IsCompleted)
            {
                Thread.Sleep(20);
                Application.DoEvents();
            }
            // Enabled here means Calc found files to fetch and the precheck passed.
            if (this.btnDownload.Enabled)
            {
                this.DownloadFile();
            }
        }

        private void btnSetting_Click(object sender, EventArgs e)
        {
            new frmSeting().ShowDialog();
        }

        /// <summary>
        /// Runs once per form lifetime. Interactive mode only calculates and leaves downloading to
        /// the button; scheduled-task mode calculates and downloads; service mode does the same and
        /// then keeps a heartbeat running.
        /// </summary>
        private void frmGwan_Shown(object sender, EventArgs e)
        {
            if (this.ShownCount == 0)
            {
                LogisTrac.WriteLog("Form_Shown Event");
                this.ShownCount++;
                if (Constants.Mode == RunMode.WindowsInteract)
                {
                    LogisTrac.WriteLog("Connet to server, calc task size");
                    this.Calc();
                    return;
                }
                if (Constants.Mode == RunMode.WindowsTaskSchedule)
                {
                    LogisTrac.WriteLog("/quietモード");
                    this.quietRun();
                    return;
                }
                if (Constants.Mode == RunMode.WindowsService)
                {
                    LogisTrac.WriteLog("/serviceモード");
                    this.serviceRun();
                }
            }
        }

        /// <summary>
        /// Setting IsCalcDone releases a DownloadFile that is still waiting, so closing does not
        /// leave that loop spinning.
        /// </summary>
        private void frmGwan_FormClosing(object sender, FormClosingEventArgs e)
        {
            LogisTrac.WriteLog("LORVOTRA 終了");
            this.IsCalcDone = true;
        }

        /// <summary>
        /// True only when the shutDown setting is exactly "1"; any other value means no shutdown.
        /// </summary>
        private bool IsShutdown()
        {
            return UserConfig.Get("shutDown", "value") == "1";
        }

        /// <summary>
        /// Task of the latest Calc; ExecUpdate polls IsCompleted on it, so Calc must be called
        /// before the field is read.
        /// </summary>
        private Task CalcTask;

        public int ShownCount { get; set; }

        /// <summary>
        /// Save root with a trailing backslash, set by Calc; CloseProcess, the precheck and
        /// GetLocalFiles prepend it to, or strip it from, relative paths.
        /// </summary>
        public string _SaveDir { get; set; }

        /// <summary>
        /// Name the running exe is renamed to during a self-update; the constructor deletes it on
        /// the next start.
        /// </summary>
        public const string OLD_APP_NAME = "LORVOTRA_OLD.exe";

        public const string OLD_COMMON_LIB_NAME = "Jallarix5.Common.Old.dll";

        /// <summary>
        /// Fires every 60 seconds, per the designer's interval, and reloads the user settings so
        /// that later reads, such as shutDown or the share folders, see changed values.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            UserConfig.ReLoadUserConfig(false);
        }
    }
}
