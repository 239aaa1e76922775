/*
 * Downloads a list of files through a shared curl client into temporary files under a save folder,
 * checks each one, then moves them to their final names and copies them to extra share folders.
 * StartDownLoad resets the counters, then starts one background task that runs every phase in
 * order and finally reports the outcome. DownLoadFile fetches a single file; its progress callback
 * adds to BytesReceived and keeps a smoothed speed and countdown for the window. All of this state
 * sits behind one lock. The first failure anywhere calls AbortFatal, which stops the transfer in
 * progress and makes every later phase return early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Diagnostics;
using Newtonsoft.Json;

namespace LORVOTRA
{
    /// <summary>
    /// One instance serves one download run. Its speed, ETA and abort fields are reset at the start
    /// of each StartDownLoad call, so the same instance can be run again.
    /// </summary>
    public class FileDown
    {
        /// <summary>
        /// Cleared when a run starts and set only when a run reaches the end without aborting, to a
        /// summary line that holds file counts and the total MiB.
        /// </summary>
        public static string LastAppStatus = string.Empty;

        private const int BUFFER_SIZE = 2048;

        // 平均速度の時定数（秒）。大きいほど「全体の平均に近く」なり、瞬間値の変動を抑える。
        private const double TaskSpeedTimeConstantSeconds = 12.0;
        // 速度サンプルのウィンドウ制御
        private const double MinSpeedSampleSeconds = 0.5;
        private const double MaxSpeedSampleSeconds = 2.5;
        /// <summary>
        /// A window must hold at least 16 KiB (16384 bytes) before it counts as a speed sample.
        /// Windows that reach MaxSpeedSampleSeconds count even with fewer bytes.
        /// </summary>
        private const double MinSpeedSampleBytes = 16 * 1024;
        // 残り(＝小ファイル等)が少ないときは短い窓でも更新してよい
        private const double TinySpeedSampleSeconds = 0.05;
        /// <summary>
        /// When 256 KiB (262144 bytes) or less of the whole run is left, a window as short as
        /// TinySpeedSampleSeconds is enough. This lets the speed still update near the end, when
        /// few bytes arrive.
        /// </summary>
        private const double TinyRemainingBytesThreshold = 256 * 1024;

        private static Semaphore sema = new Semaphore(1, 1);
        /// <summary>
        /// Guards BytesReceived, the speed and ETA fields, the abort message, the error list, the
        /// success counter and the active curl client. The download task and the progress callback
        /// both change these fields.
        /// </summary>
        private object sync = new object();

        // ===== [速度/ETA管理] FileDown インスタンス単位 =====
        private double _emaTaskSpeedBytesPerSecond;
        /// <summary>
        /// DateTime.MinValue means no sample anchor exists yet. The first callback that brings
        /// bytes seeds the speed from curl's own figure instead of measuring a window.
        /// </summary>
        private DateTime _lastSpeedSampleUtc = DateTime.MinValue;
        private double _lastSpeedSampleBytes;
        private double _lastTaskSpeedBytesPerSecond;
        private string _lastTaskSpeedText = "0.00 MiB/s";
        private string _lastEtaText = null;

        /// <summary>
        /// Smoothed countdown last shown, with the UTC time it was shown. A value of -1 means
        /// nothing has been shown yet, so the next estimate is used as it is.
        /// </summary>
        private double _etaDisplaySeconds = -1;
        private DateTime _etaDisplayUtc = DateTime.MinValue;

        // 失敗時の止め方（1ファイルでも失敗したら即時停止）
        private volatile bool _abort;
        private string _fatalErrorMessage; // UI向け（短文）
        /// <summary>
        /// The client that AbortFatal stops. It is set just before the task starts and cleared as
        /// soon as the download loop ends.
        /// </summary>
        private CurlClient _activeCurl;

        /// <summary>
        /// Increased under the lock for each file that passes the size and in-use checks. It is
        /// sent to the server as the done count.
        /// </summary>
        private int downloadSuccessFileCount;


        public DateTime StartDownloadTime { get; set; }
        /// <summary>
        /// Total bytes counted for the run. It starts at the bytes already present in leftover temp
        /// files, and the progress callback adds each new chunk to it.
        /// </summary>
        public double BytesReceived { get; set; }
        public string BasicUrl { get; set; }
        public frmGwan Window { get; set; }
        public string SaveDir { get; set; }
        public List<string> DownloadErrorFileList { get; set; }

        public string _Message { get; set; }

        /// <summary>
        /// Starts with an empty error list and a zero success count. StartDownLoad resets the
        /// timing fields again when a run begins.
        /// </summary>
        public FileDown()
        {
            this.downloadSuccessFileCount = 0;
            this.StartDownloadTime = DateTime.Now;
            this.DownloadErrorFileList = new List<string>();
        }

        // ===== [速度/ETA管理] 表示用ユーティリティ =====
        private static string FormatSpeedMiB(double bytesPerSecond)
        {
            // Zero or negative speeds show as 0.00. Positive speeds below 0.01 MiB/s show as
            // "<0.01" rather than rounding down to zero. For example, 1,572,864 B/s gives "1.50
            // MiB/s", and 5,000 B/s gives "<0.01 MiB/s".
            if (bytesPerSecond <= 0) return "0.00 MiB/s";
            double mib = bytesPerSecond / 1024.0 / 1024.0;
            if (mib > 0 && mib < 0.01) return "<0.01 MiB/s";
            return mib.ToString("0.00") + " MiB/s";
        }

        /// <summary>
        /// Turns a number of seconds into hh:mm:ss. NaN, infinity and negative values give the
        /// placeholder "--:--:--".
        /// </summary>
        private static string FormatRemainingTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return "--:--:--";
            // Hours come from TotalHours, so they are not limited to 0–23. For example, 3725 s
            // gives "01:02:05" and 90000 s gives "25:00:00".
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            return string.Format("{0:D2}:{1:D2}:{2:D2}",
                (int)t.TotalHours,
                t.Minutes,
                t.Seconds);
        }

        private bool IsAborted() { return _abort; }

        /// <summary>
        /// Records the first fatal error and stops the run. It sets the abort flag, stores the
        /// short user message, adds the file to DownloadErrorFileList, stops the active curl
        /// transfer, shows the message with a diagnostic tip, and writes the detail to the log. A
        /// blank message is replaced with a generic one.
        /// </summary>
        private void AbortFatal(string userMessage, string logDetail = null, string filePath = null)
        {
            if (string.IsNullOrWhiteSpace(userMessage))
                userMessage = "Error: 不明なエラーが発生しました。";

            CurlClient curl = null;
            lock (sync)
            {
                // Only the first caller gets past this check. Later failures, including ones
                // caused by the abort itself, are dropped, so the first cause stays on screen and
                // in the error list.
                if (_abort) return;
                _abort = true;
                _fatalErrorMessage = userMessage;
                if (!string.IsNullOrEmpty(filePath))
                    DownloadErrorFileList.Add(filePath);
                // The client is read under the lock, but AbortCurrentDownload is called outside
                // it. The progress callback needs the same lock, so calling inside it could make
                // the two wait on each other.
                curl = _activeCurl;
            }

            // 現在のダウンロードを即時停止
            try { if (curl != null) curl.AbortCurrentDownload(); } catch { }

            // UIの最終メッセージ（短文固定）
            try
            {
                // The tip text prefers the log detail over the user message. When the text holds a
                // curl exit code, the tip becomes curl's description of that code. The file path
                // is added on a new line.
                string diagSrc = string.IsNullOrEmpty(logDetail) ? userMessage : logDetail;
                string diag = diagSrc;
                int code;
                if (TryExtractCurlExitCode(diagSrc, out code))
                    diag = CurlClient.GetCurlExitCodeDescription(code);
                if (!string.IsNullOrEmpty(filePath))
                    diag = diag + "\r\n" + filePath;
                Window.UpdateAppStateWithTip(userMessage, diag, true);
            }
            catch { }

            // ログは原因追跡用（詳細OK）
            try
            {
                if (string.IsNullOrEmpty(logDetail)) LogisTrac.WriteLog(userMessage);
                else LogisTrac.WriteLog(logDetail);
            }
            catch { }
        }

        /// <summary>
        /// Finds the digits that follow "curl exited with code " (matched without regard to case)
        /// and parses them. For example, "curl exited with code 28, reason=timeout" gives 28. The
        /// key alone with no digits after it gives false.
        /// </summary>
        private static bool TryExtractCurlExitCode(string message, out int exitCode)
        {
            exitCode = 0;
            if (string.IsNullOrWhiteSpace(message)) return false;
            const string key = "curl exited with code ";
            int i = message.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            int j = i + key.Length;
            int k = j;
            while (k < message.Length && char.IsDigit(message[k])) k++;
            if (k == j) return false;
            return int.TryParse(message.Substring(j, k - j), out exitCode);
        }

        /// <summary>
        /// Builds the short message for the UI: a fixed category plus the file name in brackets. A
        /// curl exit code in the detail takes priority over any keyword match. The file label falls
        /// back to the full path when the file name can't be taken from it.
        /// </summary>
        private static string BuildUiFatalErrorMessage(string filePath, string rawDetail)
        {
            string fileLabel = "";
            if (!string.IsNullOrEmpty(filePath))
            {
                try { fileLabel = "（" + Path.GetFileName(filePath) + "）"; }
                catch { fileLabel = "（" + filePath + "）"; }
            }

            if (string.IsNullOrWhiteSpace(rawDetail))
                return "Error: ダウンロードに失敗しました。" + fileLabel;

            // curl の終了コード優先
            int code;
            if (TryExtractCurlExitCode(rawDetail, out code))
            {
                // Known curl exit codes map to short labels. Any other code gets the generic
                // communication-error label.
                switch (code)
                {
                    case 5: return "Error: プロキシ" + fileLabel;
                    case 6: return "Error: DNS" + fileLabel;
                    case 7: return "Error: 接続失敗" + fileLabel;
                    case 18: return "Error: 転送中断" + fileLabel;
                    case 22: return "Error: HTTPエラー" + fileLabel;
                    case 23: return "Error: 書込失敗" + fileLabel;
                    case 26: return "Error: 読込失敗" + fileLabel;
                    case 28: return "Error: タイムアウト" + fileLabel;
                    case 35: return "Error: TLS失敗" + fileLabel;
                    case 47: return "Error: リダイレクト失敗" + fileLabel;
                    case 52: return "Error: 応答なし" + fileLabel;
                    case 55: return "Error: 送信失敗" + fileLabel;
                    case 56: return "Error: 受信失敗" + fileLabel;
                    default: return "Error: 通信エラー" + fileLabel;
                }
            }

            // 検証・アクセス系
            if (rawDetail.IndexOf("サイズが一致しない", StringComparison.OrdinalIgnoreCase) >= 0 || rawDetail.IndexOf("サイズ", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Error: ファイル検証に失敗しました。" + fileLabel;
            // These keyword checks run only when no curl exit code was found. The first keyword
            // that matches decides the message.
            if (rawDetail.IndexOf("使用中", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Error: ファイルが使用中です。" + fileLabel;
            if (rawDetail.IndexOf("コピー", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Error: ファイルのコピーに失敗しました。" + fileLabel;
            if (rawDetail.IndexOf("リネーム", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Error: リネームに失敗しました。" + fileLabel;

            // Fallback used when no exit code or keyword matched.
            return "Error: ダウンロードに失敗しました。" + fileLabel;
        }

        private static string GetTestFault()
        {
            return null;
        }

        private static bool HasTestFault(string faultId)
        {
            return false;
        }

        /// <summary>
        /// ファイルダウンロード
        /// </summary>
        /// <param name="downloadFileList">ダウンロード必要なファイル</param>
        /// <param name="shareDirs">共有先フォルダ</param>
        public void StartDownLoad(List<MyFileInfo> downloadFileList, List<string> shareDirs)
        {
            // Cleared first, so a run that aborts or never starts leaves no status from the
            // previous run.
            LastAppStatus = string.Empty;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // When curl can't be found, the message is shown and the method returns before any
            // task starts or any state is reset.
            if (CurlHelper.GetSystemCurlPath() == null)
            {
                string message = "curl.exe が見つかりませんでした。Windows のシステム環境をご確認ください。";
                this.Window.UpdateAppState(message, true);

                return;
            }

            // The total size used for the progress and ETA figures is the sum of the declared
            // sizes of the files in the list.
            long totalDownloadBytes = downloadFileList.Sum(x => x.FileSize);

            // ETA/速度/進捗の初期化（複数回ダウンロードでも残留しないようにする）
            // レジューム時は、すでにローカルにある部分ファイルの容量を初期値に入れて
            // 完了済み扱い（前回セッションで取得済みのバイト）にする。
            long resumedExistingBytes = 0;
            // Counts bytes that earlier sessions left in the temp files, so the progress figure
            // and the remaining bytes include them. Each file's count is capped at its declared
            // size. For example, a 10 MiB file with a 12 MiB temp counts as 10 MiB, and a 4 MiB
            // temp counts as 4 MiB. A failure while scanning leaves whatever was counted so far.
            try
            {
                foreach (MyFileInfo fi in downloadFileList)
                {
                    string tmp = this.SaveDir + fi.LocalFilePath;
                    if (File.Exists(tmp))
                    {
                        long len = new FileInfo(tmp).Length;
                        if (len < 0) len = 0;
                        if (fi.FileSize > 0 && len > fi.FileSize) len = fi.FileSize;
                        resumedExistingBytes += len;
                    }
                }
            }
            catch { }

            // Resets the abort flag and all speed and ETA state under the lock. Without this,
            // values from an earlier run would leak into this run's display.
            lock (this.sync)
            {
                this._abort = false;
                this._fatalErrorMessage = null;
                this.StartDownloadTime = DateTime.Now;
                this.BytesReceived = resumedExistingBytes;
                this._emaTaskSpeedBytesPerSecond = 0;
                this._lastSpeedSampleUtc = DateTime.MinValue;
                this._lastSpeedSampleBytes = 0;
                this._lastTaskSpeedBytesPerSecond = 0;
                this._lastTaskSpeedText = "0.00 MiB/s";
                this._lastEtaText = null;
                this._etaDisplaySeconds = -1;
                this._etaDisplayUtc = DateTime.MinValue;
            }
            this.Window.UpdateSpeedAndRemainingTime(this._lastTaskSpeedText, "--:--:--");

            // One client is used for every file in the run. It is registered so that AbortFatal
            // can stop whichever transfer is in progress.
            CurlClient curl = Helper.GetCurlClient();
            lock (this.sync)
            {
                this._activeCurl = curl;
            }

            LogisTrac.WriteLog("ファイルのダウンロード");
            // The task runs these phases in order: download to temp files, rename to final paths,
            // copy to each share folder, compute statistics, set the status, notify the server,
            // and close the window. StartDownLoad returns as soon as the task starts.
            Task downloadTask = new Task(delegate
            {
                // ダウンロード(一時ファイル)
                foreach (MyFileInfo fileInfo in downloadFileList)
                {
                    // A fatal error in an earlier file ends the loop, so no further transfers
                    // start.
                    if (IsAborted()) break;
                    // 一行ログ（UI）を簡潔に保つ
                    string filePath = this.SaveDir + fileInfo.Path;
                    try
                    {
                        try
                        {
                            string prefix = null;
                            string remainText = null;
                            string speedText = null;
                            // Before each file starts, shows the bytes already in its temp file
                            // against its size, together with the run totals, the last speed and
                            // the last ETA. All of these are read under the lock. Display errors
                            // are ignored so they never stop the download.
                            lock (this.sync)
                            {
                                long thisFileDone = 0;
                                try
                                {
                                    string tmp = this.SaveDir + fileInfo.LocalFilePath;
                                    if (File.Exists(tmp)) thisFileDone = new FileInfo(tmp).Length;
                                }
                                catch { }

                                double thisMiB = thisFileDone / 1024.0 / 1024.0;
                                double thisFileMiB = fileInfo.FileSize / 1024.0 / 1024.0;
                                double totalMiB = this.BytesReceived / 1024.0 / 1024.0;
                                double totalDoneMiB = totalDownloadBytes / 1024.0 / 1024.0;
                                prefix = "ダウンロード： " + Path.GetFileName(filePath)
                                         + "（" + thisMiB.ToString("0.00") + "/" + thisFileMiB.ToString("0.00") + " MiB, done "
                                         + totalMiB.ToString("0.00") + "/" + totalDoneMiB.ToString("0.00") + " MiB）";

                                remainText = string.IsNullOrEmpty(this._lastEtaText) ? "--:--:--" : this._lastEtaText;
                                speedText = this._lastTaskSpeedText;
                            }

                            if (!string.IsNullOrEmpty(prefix))
                                this.Window.UpdateAppState(prefix, false);

                            // タイトルバー（短文）: 完了扱い中でも残りは出す
                            this.Window.UpdateSpeedAndRemainingTime(speedText, remainText);
                        }
                        catch { }

                        LogisTrac.WriteLog("更新: " + fileInfo.Path);
                        // DownLoadFile reports its own failures through AbortFatal and catches its
                        // own exceptions. The outer catch covers errors in the steps around it,
                        // such as logging.
                        this.DownLoadFile(curl, fileInfo, totalDownloadBytes);
                    }
                    catch (Exception exAll)
                    {
                        string shortName;
                        try { shortName = Path.GetFileName(fileInfo.Path); }
                        catch { shortName = fileInfo.Path; }
                        AbortFatal("Error: 例外が発生しました。（" + shortName + "）", exAll.ToString(), fileInfo.Path);
                        break;
                    }
                }

                // The active client is cleared before the abort check, so a later AbortFatal can't
                // stop a client that is no longer downloading. On abort, the task returns here and
                // the abort message stays as the final UI state.
                curl = null;
                lock (this.sync)
                {
                    this._activeCurl = null;
                }
                sw.Stop();
                if (IsAborted()) return;

                // ファイル容量
                string yourDownloadMegaBytes = String.Empty;

                //　速度
                string yourDownloadMegaSpeed = String.Empty;

                int downLoadSuccessCount = 0;
                LogisTrac.WriteLog("ファイルダウンロードしました。元のファイル名にリネームします。");
                // Rename phase: each verified temp file (LocalFilePath) is moved to its final path
                // (Path) inside SaveDir. The first failure aborts the whole run, which leaves any
                // remaining temp files where they are.
                foreach (MyFileInfo fileInfo in downloadFileList)
                {
                    if (IsAborted()) return;
                    if (fileInfo.DownloadSuccess)
                    {
                        string localFileName = fileInfo.LocalFilePath;
                        string localFilePath = this.SaveDir + localFileName;
                        string filePath = this.SaveDir + fileInfo.Path;
                        try
                        {
                            // Both the temp path and the final path must resolve inside SaveDir. A
                            // path that escapes the folder is treated as a rename failure.
                            if (!IsInsideDirectory(this.SaveDir, localFileName) || !IsInsideDirectory(this.SaveDir, fileInfo.Path))
                                throw new IOException("保存先のパスが保存フォルダの外を指しています。: " + fileInfo.Path);
                            CreateParentDirectory(filePath);
                            // An existing file at the final path is deleted first, because
                            // File.Move throws when the destination already exists.
                            if (File.Exists(filePath))
                                File.Delete(filePath);
                            if (HasTestFault("RENAME_FAIL")) throw new IOException("TEST: rename failed");
                            File.Move(localFilePath, filePath);
                            downLoadSuccessCount++;
                        }
                        catch (Exception exRename)
                        {
                            string shortName;
                            try { shortName = Path.GetFileName(fileInfo.Path); }
                            catch { shortName = fileInfo.Path; }
                            AbortFatal("Error: リネームに失敗しました。（" + shortName + "）", exRename.ToString(), fileInfo.Path);
                            return;
                        }
                    }
                }

                // Copies every renamed file to each share folder and overwrites files already
                // there. A missing source or a failed copy aborts the run, and files copied before
                // that point stay in place.
                foreach (string shareDir in shareDirs)
                {
                    if (IsAborted()) return;
                    this.Window.UpdateAppState("フォルダーを同期中 to " + shareDir, true);
                    foreach (MyFileInfo fileInfo in downloadFileList)
                    {
                        if (IsAborted()) return;
                        if (fileInfo.DownloadSuccess)
                        {
                            string src = this.SaveDir + fileInfo.Path;
                            string dest = shareDir + fileInfo.Path;
                            // The source is the final path that the rename phase just created. If
                            // it is missing, the rename phase did not finish for that file, so the
                            // run is treated as fatal.
                            if (File.Exists(src))
                            {
                                try
                                {
                                    if (!IsInsideDirectory(shareDir, fileInfo.Path))
                                        throw new IOException("コピー先のパスが共有フォルダの外を指しています。: " + fileInfo.Path);
                                    CreateParentDirectory(dest);
                                    if (HasTestFault("COPY_FAIL")) throw new IOException("TEST: copy failed");
                                    File.Copy(src, dest, true);
                                }
                                catch (Exception exCopy)
                                {
                                    string shortName;
                                    try { shortName = Path.GetFileName(fileInfo.Path); }
                                    catch { shortName = fileInfo.Path; }
                                    AbortFatal("Error: ファイルのコピーに失敗しました。（" + shortName + "）", exCopy.ToString(), fileInfo.Path);
                                    return;
                                }
                            }
                            else
                            {
                                string shortName;
                                try { shortName = Path.GetFileName(fileInfo.Path); }
                                catch { shortName = fileInfo.Path; }
                                AbortFatal("Error: コピー元が見つかりません。（" + shortName + "）", "source missing: " + src, fileInfo.Path);
                                return;
                            }
                        }
                    }
                }

                // The average is the bytes counted divided by the time since the run started. That
                // time includes renaming and copying, and the bytes include resumed ones. For
                // example, 100 MiB over 50 s gives "2.00 MiB/s". A zero result is shown as 0.01 so
                // the log never reports zero speed.
                try
                {
                    // ダウンロード速度を計測する
                    double sendTotalTime = (DateTime.Now - this.StartDownloadTime).TotalSeconds;
                    if (sendTotalTime <= 0) sendTotalTime = 1;
                    yourDownloadMegaBytes = (this.BytesReceived / 1024 / 1024).ToString("0.00");
                    yourDownloadMegaSpeed = (this.BytesReceived / sendTotalTime / 1024 / 1024).ToString("0.00");
                    if (yourDownloadMegaSpeed == "0.00") yourDownloadMegaSpeed = "0.01";
                    yourDownloadMegaSpeed += " MiB/s";

                }
                catch (Exception exSpeed)
                {
                    LogisTrac.WriteLog("更新完了状態のエラー," + exSpeed.Message);
                }

                if (IsAborted()) return;
                // Full success means every listed file was renamed. Only then are the empty cache
                // folders removed. Otherwise the download list in the window is cleared and the
                // status reports the partial or total failure.
                if (downLoadSuccessCount == downloadFileList.Count)
                {
                    TryCleanupCacheEmptyDirectories();
                    LastAppStatus = "更新が完了しました。（" + downLoadSuccessCount + "/" + downloadFileList.Count + " files, " + yourDownloadMegaBytes + " MiB）";
                }
                else
                {
                    if (downLoadSuccessCount > 0)
                    {
                        LogisTrac.WriteLog("一部ファイルの更新に失敗しました。失敗した一時ファイルを削除します。");
                        Window.ClearDownLoadList();
                        LastAppStatus = "一部更新が完了しました。（成功: " + downLoadSuccessCount + "/" + downloadFileList.Count + " files, " + yourDownloadMegaBytes + " MiB） 詳細はログをご確認ください。";
                    }
                    else
                    {
                        LogisTrac.WriteLog("ダウンロード失敗、全一時ファイルを削除します。");
                        Window.ClearDownLoadList();
                        LastAppStatus = "更新に失敗しました。（0/" + downloadFileList.Count + " files） 詳細はログをご確認ください。";
                    }
                }

                // サーバーへ通知
                try
                {
                    //upload
                    string filenum = downloadFileList.Count.ToString();

                    // The report sends the list size, the verified-file count, the bytes of
                    // successful files (declared sizes, not BytesReceived), and the stopwatch time
                    // in seconds. The stopwatch stopped when the download loop ended.
                    string done = this.downloadSuccessFileCount.ToString();
                    //return_bytes
                    string bytes = downloadFileList.Where(x => x.DownloadSuccess).Sum(x => x.FileSize).ToString();

                    //time
                    double totalDownloadSeconds = sw.Elapsed.TotalSeconds;

                    CurlClient curl2 = Helper.GetCurlClient();
                    // Sent only when a server domain is set. An error text from the request is
                    // turned into an exception so that it reaches the log below. A failed report
                    // never changes LastAppStatus.
                    if (frmGwan.CurrentServerDomain.Length > 0)
                    {
                        string successInfo = string.Format("filenum={0}&done={1}&bytes={2}&time={3}", filenum, done, bytes, totalDownloadSeconds);
                        string successUrl = frmGwan.CurrentServerDomain + "result.php?" + successInfo;
                        string err;
                        string result = curl2.RequestString(successUrl, "GET", null, null, null, out err, true, true, 3);
                        if (!string.IsNullOrEmpty(err)) throw new WebException(err);
                        LogisTrac.WriteLog("uploadLog result:" + result);
                    }
                }
                catch (Exception exEnd)
                {
                    LogisTrac.WriteLog("uploadLog error:" + exEnd.Message);
                }

                LogisTrac.WriteLog("ダウンロード速度:" + yourDownloadMegaSpeed);

                // タイトルバー終了表示（00:00:00を出してから終了）
                try
                {
                    // The ETA is forced to zero, so the title bar shows 00:00:00 before the window
                    // is closed.
                    lock (this.sync)
                    {
                        this._lastEtaText = "00:00:00";
                        this._etaDisplaySeconds = 0;
                        this._etaDisplayUtc = DateTime.UtcNow;
                    }
                    this.Window.UpdateSpeedAndRemainingTime(this._lastTaskSpeedText, "00:00:00");
                }
                catch { }

                // Reached only when no phase aborted. Aborted runs return earlier and leave the
                // window open with the error showing.
                this.Window.CloseProcess();
            });

            downloadTask.Start();
        }

        /// <summary>
        /// ダウンロード直後のキャッシュフォルダから空ディレクトリを再帰的に削除する
        /// （fileDownload の出力先 SaveDir\CDIMG\.cache のみを対象とし、
        ///  ユーザーの ShareDirs は触れない）
        /// </summary>
        private void TryCleanupCacheEmptyDirectories()
        {
            try
            {
                // With a null SaveDir the path becomes the relative CDIMG\.cache. Only the
                // children of the cache root are processed, so the root folder itself is never
                // removed.
                string cacheRoot = Path.Combine(this.SaveDir ?? "", "CDIMG", ".cache");
                if (string.IsNullOrWhiteSpace(cacheRoot) || !Directory.Exists(cacheRoot))
                    return;

                string[] children;
                try { children = Directory.GetDirectories(cacheRoot); }
                catch { return; }

                foreach (string child in children)
                {
                    DeleteEmptyDirectoriesRecursive(child);
                }
            }
            catch { }
        }

        /// <summary>
        /// サブフォルダを先にたどり、最終的に空になったディレクトリだけ削除。
        /// ファイルが残っているディレクトリ・空でないディレクトリはスキップ。
        /// </summary>
        private static void DeleteEmptyDirectoriesRecursive(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;

            string[] subDirs;
            try { subDirs = Directory.GetDirectories(dir); }
            catch { return; }

            foreach (string sub in subDirs)
            {
                DeleteEmptyDirectoriesRecursive(sub);
            }

            try
            {
                // This check runs after the subfolders have been handled, so a folder whose
                // children were all just deleted now counts as empty and is removed too.
                if (Directory.EnumerateFileSystemEntries(dir).Any())
                    return;
            }
            catch { return; }

            try
            {
                // Resets the folder's attributes to plain Directory before the non-recursive
                // delete, which clears flags such as read-only. A failure here is ignored and the
                // delete is still tried.
                try { File.SetAttributes(dir, FileAttributes.Directory); }
                catch { }
                Directory.Delete(dir, false);
            }
            catch { }
        }

        /// <summary>
        /// Joins the base and relative path by plain concatenation, so the relative path is
        /// expected to start with a separator. The result is true only when the full path lies
        /// strictly below the base. For example, base C:\Save with \a\b.txt gives true; with
        /// \..\x.txt it resolves to C:\x.txt and gives false. Any exception while resolving gives
        /// false.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string relativePath)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = Path.GetFullPath((baseDir ?? "") + relativePath);
                // The separator is trimmed and then added back to the root, so a sibling folder
                // such as C:\SaveOther can't match C:\Save. The base folder itself is never
                // counted as inside it.
                return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void CreateParentDirectory(string destFile)
        {
            string parent = Path.GetDirectoryName(destFile);
            if (!Directory.Exists(parent))
                Directory.CreateDirectory(parent);
        }

        /// <summary>
        /// ディレクトリコピー
        /// </summary>
        /// <param name="sourceDirPath"></param>
        /// <param name="saveDirPath"></param>
        public void CopyDirectory(String sourceDirPath, String saveDirPath)
        {
            try
            {
                if (!Directory.Exists(saveDirPath))
                {
                    Directory.CreateDirectory(saveDirPath);
                }
                foreach (String filePath in Directory.GetFiles(sourceDirPath))
                {
                    string fileName = saveDirPath + "\\" + Path.GetFileName(filePath);
                    File.Copy(filePath, fileName, true);
                }
                foreach (String folderPath in Directory.GetDirectories(sourceDirPath))
                {

                    CopyDirectory(folderPath, saveDirPath + "\\" + Path.GetFileName(folderPath));
                }
            }
            catch (Exception)
            {
                // A failed copy is passed on, so the caller does not take a partial copy for a whole one.
                throw;
            }
        }

        /// <summary>
        /// Fetches one file into its temp path and checks it. Every failure (path escape, curl
        /// error, size or in-use check, exception) goes to AbortFatal instead of being thrown, so
        /// the caller only needs to check IsAborted. A success sets DownloadSuccess and the file
        /// time.
        /// </summary>
        private void DownLoadFile(CurlClient curl, MyFileInfo fileInfo, long totalDownloadBytes)
        {
            try
            {
                if (IsAborted()) return;
                // Both the temp path and the final path are checked before any request is made. A
                // path that escapes SaveDir aborts the run without contacting the server.
                if (!IsInsideDirectory(this.SaveDir, fileInfo.LocalFilePath) || !IsInsideDirectory(this.SaveDir, fileInfo.Path))
                {
                    string pathErr = "保存先のパスが保存フォルダの外を指しています。(" + fileInfo.Path + ")";
                    AbortFatal(BuildUiFatalErrorMessage(fileInfo.Path, pathErr), pathErr, fileInfo.Path);
                    return;
                }
                string saveFile = this.SaveDir + fileInfo.LocalFilePath;
                string fileUrl = this.BasicUrl + fileInfo.Path;

                // ダウンロード
                string errMsg = "";

                if (HasTestFault("CURL_28")) {
                    AbortFatal(BuildUiFatalErrorMessage(fileInfo.Path, "curl exited with code 28, reason=timeout"), "curl exited with code 28, reason=timeout", fileInfo.Path);
                    return;
                }
                if (HasTestFault("CURL_22")) {
                    AbortFatal(BuildUiFatalErrorMessage(fileInfo.Path, "curl exited with code 22, reason=http error"), "curl exited with code 22, reason=http error", fileInfo.Path);
                    return;
                }
                if (HasTestFault("CURL_7")) {
                    AbortFatal(BuildUiFatalErrorMessage(fileInfo.Path, "curl exited with code 7, reason=connect failed"), "curl exited with code 7, reason=connect failed", fileInfo.Path);
                    return;
                }

                // Each progress call updates the shared totals and the speed/ETA state under the
                // lock. Then, outside the lock, it sends the status line and the title text to the
                // window.
                curl.DownloadFileByUrl(fileUrl, saveFile, out errMsg, delegate (DownloadInfo downloadinfo)
                {
                    if (IsAborted()) return;
                    string bottomMessage = null;
                    string speedText = null;
                    string remainText = null;
                    lock (this.sync)
                    {
                        // 累積
                        long thisReceived = downloadinfo.ThisTimeReceivedBytes;
                        if (thisReceived > 0)
                            this.BytesReceived += thisReceived;

                        double remaining = totalDownloadBytes - this.BytesReceived;
                        if (remaining < 0) remaining = 0;

                        // ===== [速度/ETA管理] 時間窓（EMA）で実測の平均速度を推定 =====
                        DateTime now = DateTime.UtcNow;
                        // The sample window advances only when bytes arrive. Callbacks with no new
                        // data don't move the anchor, so an idle stretch becomes part of the next
                        // window.
                        if (thisReceived > 0)
                        {
                            // 窓の長さと転送量で制御する（呼び出し回数では決めない）
                            if (_lastSpeedSampleUtc != DateTime.MinValue)
                            {
                                TimeSpan windowTs = now - _lastSpeedSampleUtc;
                                double windowSec = windowTs.TotalSeconds;
                                double windowBytes = this.BytesReceived - _lastSpeedSampleBytes;

                                bool ok = false;
                                // A window counts when it lasts at least 0.5 s and holds at least
                                // 16 KiB, or when it lasts at least 2.5 s. For example, 0.8 s with
                                // 40 KiB counts, 3 s with 8 KiB counts, and 0.3 s counts only when
                                // at most 256 KiB of the run is left and the window is at least
                                // 0.05 s.
                                if (windowSec > 0 && windowBytes > 0)
                                {
                                    // できるだけ 0.5〜2.5 秒に 1 サンプル寄せる
                                    if (windowSec >= MinSpeedSampleSeconds &&
                                        (windowBytes >= MinSpeedSampleBytes || windowSec >= MaxSpeedSampleSeconds))
                                        ok = true;
                                    else if (remaining <= TinyRemainingBytesThreshold && windowSec >= TinySpeedSampleSeconds)
                                        ok = true;
                                }

                                if (ok)
                                {
                                    double sampleSpeed = windowBytes / windowSec;
                                    // The weight grows with the length of the window. A 1 s window
                                    // gives alpha = 1 − e^(−1/12) ≈ 0.08, so the average moves
                                    // about 8% of the way toward the new sample. The first valid
                                    // sample replaces a zero average outright.
                                    double alpha = 1.0 - Math.Exp(-windowSec / TaskSpeedTimeConstantSeconds);
                                    if (_emaTaskSpeedBytesPerSecond <= 0)
                                        _emaTaskSpeedBytesPerSecond = sampleSpeed;
                                    else
                                        _emaTaskSpeedBytesPerSecond += alpha * (sampleSpeed - _emaTaskSpeedBytesPerSecond);
                                }
                            }
                            else
                            {
                                // First callback with data: there is no window to measure yet, so
                                // curl's reported speed seeds the average when it is positive.
                                if (downloadinfo.SpeedBytesPerSecond > 0)
                                    _emaTaskSpeedBytesPerSecond = downloadinfo.SpeedBytesPerSecond;
                            }

                            // 次のサンプルの起点は「受け取りが入った時刻」
                            _lastSpeedSampleUtc = now;
                            _lastSpeedSampleBytes = this.BytesReceived;
                        }

                        // 「実測の平均」速度（EMA）優先
                        double taskSpeed = (_emaTaskSpeedBytesPerSecond > 0) ? _emaTaskSpeedBytesPerSecond : _lastTaskSpeedBytesPerSecond;

                        // EMAが未計算なら補助で使う
                        if (taskSpeed <= 0 && downloadinfo.SpeedBytesPerSecond > 0)
                            taskSpeed = downloadinfo.SpeedBytesPerSecond;

                        if (taskSpeed > 0)
                        {
                            _lastTaskSpeedBytesPerSecond = taskSpeed;
                            // curl's own speed text, when provided, is shown in place of the MiB/s
                            // text computed here. The numeric speed is still the one used for the
                            // ETA.
                            _lastTaskSpeedText = !string.IsNullOrEmpty(downloadinfo.CurlSpeedText)
                                ? downloadinfo.CurlSpeedText
                                : FormatSpeedMiB(taskSpeed);
                            speedText = _lastTaskSpeedText;
                        }

                        // UI表示
                        double totalMiB = this.BytesReceived / 1024.0 / 1024.0;
                        double totalDoneMiB = totalDownloadBytes / 1024.0 / 1024.0;
                        double thisFileMiB = downloadinfo.ReceivedBytes / 1024.0 / 1024.0;
                        double thisFileLenMiB = fileInfo.FileSize / 1024.0 / 1024.0;
                        bottomMessage = "ダウンロード： " + Path.GetFileName(fileInfo.Path)
                                       + "（" + thisFileMiB.ToString("0.00") + "/" + thisFileLenMiB.ToString("0.00") + " MiB, total "
                                       + totalMiB.ToString("0.00") + "/" + totalDoneMiB.ToString("0.00") + " MiB）";

                        // 残り時間（平均速度 EMA があればそれを優先して算出）
                        double remainingForEta = totalDownloadBytes - this.BytesReceived;
                        if (remainingForEta < 0) remainingForEta = 0;

                        // Once the counted bytes reach the total, the ETA shows 00:00:00 and zero
                        // is stored as the shown value.
                        if (remainingForEta <= 0)
                        {
                            remainText = "00:00:00";
                            _lastEtaText = remainText;
                            _etaDisplaySeconds = 0;       // 0を保持しておくと、最後に00:00:00を表示→終了できる
                            _etaDisplayUtc = now;
                        }
                        else
                        {
                            double speedForEta = taskSpeed;
                            if (speedForEta > 0)
                            {
                                // The raw estimate is remaining bytes divided by speed, with a
                                // floor of 1 s, so the countdown never shows zero while bytes
                                // remain.
                                double rawRemaining = remainingForEta / speedForEta;
                                if (rawRemaining < 1) rawRemaining = 1;

                                double displayRemaining = rawRemaining;

                                // Smoothing: the last shown value counts down in real time. A rise
                                // that stays within a margin (15% of the counted-down value,
                                // between 5 and 30 s) is ignored, while a drop is always shown.
                                // For example, if 100 s was shown 4 s ago, it has counted down to
                                // 96 and the margin is 14.4. A raw 105 then shows 96, and a raw
                                // 120 shows 120.
                                if (_etaDisplayUtc != DateTime.MinValue && _etaDisplaySeconds >= 0)
                                {
                                    TimeSpan delta = now - _etaDisplayUtc;
                                    double elapsed = delta.TotalSeconds;
                                    if (elapsed < 0) elapsed = 0;

                                    double decayed = _etaDisplaySeconds - elapsed;
                                    if (decayed < 0) decayed = 0;

                                    double maxUp = Math.Min(30.0, Math.Max(5.0, decayed * 0.15));

                                    if (rawRemaining > decayed + maxUp)
                                        displayRemaining = rawRemaining;
                                    else
                                        displayRemaining = Math.Min(rawRemaining, decayed);

                                    if (displayRemaining < 1) displayRemaining = 1;
                                }

                                _etaDisplaySeconds = displayRemaining;
                                _etaDisplayUtc = now;
                                remainText = FormatRemainingTime(displayRemaining);
                                _lastEtaText = remainText;
                            }
                            else
                            {
                                // With no usable speed, the last shown ETA is repeated, or the
                                // placeholder if none exists yet.
                                remainText = string.IsNullOrEmpty(_lastEtaText) ? "--:--:--" : _lastEtaText;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(bottomMessage))
                        this.Window.UpdateAppState(bottomMessage, false);

                    this.Window.UpdateSpeedAndRemainingTime(speedText, remainText);
                }, fileInfo.FileSize, true);

                if (HasTestFault("CURL_28")) errMsg = "curl exited with code 28, reason=timeout";
                if (HasTestFault("CURL_22")) errMsg = "curl exited with code 22, reason=http error";
                if (HasTestFault("CURL_7")) errMsg = "curl exited with code 7, reason=connect failed";
                // A non-empty error from curl makes the file fatal. The UI gets the mapped short
                // message, and the log gets the raw text.
                if (!string.IsNullOrEmpty(errMsg))
                {
                    string uiMsg = BuildUiFatalErrorMessage(fileInfo.Path, errMsg);
                    AbortFatal(uiMsg, errMsg, fileInfo.Path);
                    return;
                }

                // The only check on content is the file's length: it must be at least the declared
                // size. A declared size of zero or less only requires that the file exists. An
                // exception during the checks marks the file as failed.
                if (string.IsNullOrEmpty(errMsg))
                {
                    // ファイルサイズだけチェックする
                    bool checkOk = false;
                    try
                    {
                        FileInfo fi = new FileInfo(saveFile);
                        if (fi.Exists)
                        {
                            if (fileInfo.FileSize > 0)
                                checkOk = fi.Length >= fileInfo.FileSize;
                            else
                                checkOk = true;
                        }

                        if (HasTestFault("SIZE_MISMATCH")) { checkOk = false; errMsg = "ダウンロードしたファイルのサイズが一致しません。"; }
                        if (HasTestFault("FILE_MISSING")) { checkOk = false; errMsg = "ダウンロードしたファイルが見つかりません。"; }
                        // A file that passed the size check but that FileHandleAPI.IsOpen reports
                        // as open counts as failed, with the in-use message.
                        if (checkOk == true && FileHandleAPI.IsOpen(saveFile) == true)
                        {
                            checkOk = false;
                            errMsg = "ファイルが他のプロセスにより使用中です。（" + fileInfo.Path + "）";
                        }
                        if (HasTestFault("FILE_IN_USE")) { checkOk = false; errMsg = "ファイルが他のプロセスにより使用中です。（" + fileInfo.Path + "）"; }
                    }
                    catch (Exception)
                    {
                        checkOk = false;
                    }

                    if (checkOk)
                    {
                        // DownloadSuccess is set under the lock. The rename phase moves only files
                        // that have this flag.
                        this.Window.UpdateProgressBar();
                        lock (this.sync)
                        {
                            this.downloadSuccessFileCount++;
                            fileInfo.DownloadSuccess = true;
                        }
                        // こうしないとFileInfoClassのLastModificationTimeに反映されない
                        FileInfo fi = new FileInfo(saveFile);
                        // The temp file gets the source's modification time. File.Move keeps this
                        // time, so the final file ends up with the same stamp.
                        fi.LastWriteTime = fileInfo.LastModificationTime;
                    }
                    else if (string.IsNullOrEmpty(errMsg))
                    {
                        // When the check failed without a specific reason, a generic
                        // size-or-missing message is used. Because it contains the size keyword,
                        // BuildUiFatalErrorMessage maps it to the verification-failure text.
                        errMsg = "ダウンロードしたファイルのサイズが一致しない、またはファイルが見つかりません。(" + fileInfo.Path + ")";
                    }
                }
                
                if (!string.IsNullOrEmpty(errMsg))
                {
                    string uiMsg = BuildUiFatalErrorMessage(fileInfo.Path, errMsg);
                    AbortFatal(uiMsg, errMsg, fileInfo.Path);
                }
            }
            catch (Exception ex)
            {
                string shortName;
                try { shortName = Path.GetFileName(fileInfo.Path); }
                catch { shortName = fileInfo.Path; }
                string uiMsg = "Error: 例外が発生しました。（" + shortName + "）";
                AbortFatal(uiMsg, ex.ToString(), fileInfo.Path);
            }
        }
    }
}
