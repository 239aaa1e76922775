/*
 * Runs curl.exe as a child process for HTTP requests and file downloads, and retries failed runs.
 * The command line is built from the shared credential and redirect options. RequestString
 * captures curl's output once per attempt and splits off the status code that -w appends.
 * DownloadFileByUrl lets curl write the file itself and turns curl's progress lines into
 * DownloadInfo callbacks. The running stream session is kept in a field so that
 * AbortCurrentDownload, called from another thread, can stop it, and the volatile _aborted flag
 * makes even a clean exit count as a failure that is not retried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// curl.exe で HTTP を行うクライアント。curl の実行は CurlProcessRunner、失敗の判定は CurlFailureClassifier。
/// </summary>
public class CurlClient
{
    /// <summary>
    /// Counts retries after the first try, so a download runs curl at most four times, one second
    /// apart, unless a failure is classified as immediate.
    /// </summary>
    private const int DownloadRetries = 3;

    private readonly string _curlPath;
    private readonly string _user;
    private readonly string _password;
    private readonly CurlProcessRunner _runner = new CurlProcessRunner();
    /// <summary>
    /// Holds the running download's session and is null between runs; readers copy it to a local
    /// first, because the download thread nulls it after Dispose.
    /// </summary>
    private CurlProcessRunner.StreamSession _session;
    /// <summary>
    /// Set by AbortCurrentDownload on another thread and read after curl exits, hence volatile;
    /// every DownloadFileByUrl call clears it first.
    /// </summary>
    private volatile bool _aborted;

    public CurlClient(string curlPath, string user, string password)
    {
        _curlPath = curlPath;
        _user = user;
        _password = password;
    }

    /// <summary>
    /// url の本文を返す。失敗したら "" を返し、error に "curl exited with code N, reason=…" を入れる。
    /// </summary>
    public string RequestString(string url, string method, string postData, string contentType, string[] headers, out string error, bool followRedirects, bool silent, int retries)
    {
        error = string.Empty;
        List<string> args = CreateArguments(followRedirects);
        if (silent)
        {
            args.Add("-sS");
        }
        // With --fail, curl exits with a nonzero code on HTTP error statuses, and -w writes the
        // status code after the body so it can be split off below.
        args.AddRange(new[] { "--fail", "-w", "%{http_code}", "-X", method });
        if (!string.IsNullOrEmpty(contentType))
        {
            args.AddRange(new[] { "-H", "Content-Type: " + contentType });
        }
        foreach (string header in headers ?? new string[0])
        {
            args.AddRange(new[] { "-H", header });
        }
        if (postData != null)
        {
            // The body never goes on the command line: @- makes curl read it from standard input,
            // which CreateStartInfo redirects only when postData is present.
            args.AddRange(new[] { "--data-binary", "@-" });
        }
        args.Add(url);

        // attempt runs from 0 up to retries, so retries = 3 allows up to four runs; a failure
        // classified as immediate ends the loop at once.
        for (int attempt = 0; ; attempt++)
        {
            CurlProcessRunner.CaptureResult result = _runner.ExecuteCapture(CreateStartInfo(args, postData != null), postData, null, null);
            // -w "%{http_code}" で本文の後ろに3桁の HTTP ステータスが付く。
            string stdout = result.StdoutText ?? "";
            int httpStatusCode = 0;
            // Example: output "OK200" splits into the body "OK" and status 200; if the last three
            // characters do not parse, the output is kept whole and the status stays 0.
            if (stdout.Length >= 3 && int.TryParse(stdout.Substring(stdout.Length - 3), out httpStatusCode))
            {
                stdout = stdout.Substring(0, stdout.Length - 3);
            }
            if (result.ExitCode == 0)
            {
                return stdout;
            }
            if (attempt >= retries || CurlFailureClassifier.IsImmediateRequestFailure(result, httpStatusCode))
            {
                error = CurlFailureClassifier.BuildFailureMessage(result, httpStatusCode);
                return "";
            }
            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// url を saveFile に保存する。resume が true なら途中のファイルから続ける（-C -）。成功なら error は ""。
    /// </summary>
    public void DownloadFileByUrl(string url, string saveFile, out string error, Action<DownloadInfo> progress, long fileSize, bool resume)
    {
        error = string.Empty;
        _aborted = false;
        // curl には MONO_IOMAP が効かないので、実際のパスにして渡す。
        string fullPath = Path.GetFullPath(saveFile);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        for (int attempt = 0; ; attempt++)
        {
            // Size already on disk, used both to skip a finished file and as the baseline for
            // ThisTimeReceivedBytes; without resume curl starts over, so the baseline is 0.
            long lastReceived = resume && File.Exists(fullPath) ? new FileInfo(fullPath).Length : 0;
            // 途中のファイルがすでに fileSize に達していれば、-C - はサーバーに 416 を返されるので curl を呼ばない。
            if (fileSize > 0 && lastReceived >= fileSize)
            {
                return;
            }
            // Filled in by the output callback when a line is classified as an immediate failure,
            // and checked after curl exits so that failure is reported without retry.
            int immediateCode = 0;
            string immediateMessage = null;
            // Restarted on each attempt, so TimeSpent covers only the current run.
            Stopwatch watch = Stopwatch.StartNew();
            List<string> args = CreateArguments(true);
            args.AddRange(new[] { "--fail", "-o", fullPath });
            if (resume)
            {
                args.AddRange(new[] { "-C", "-" });
            }
            args.Add(url);
            _session = _runner.StartStreaming(CreateStartInfo(args, false), null, null, delegate (string line)
            {
                CurlProgressInfo info;
                int code;
                string message;
                // On an immediate failure the session is stopped at once instead of waiting for
                // curl to finish.
                if (CurlFailureClassifier.TryClassifyImmediateFailure(line, out code, out message))
                {
                    immediateCode = code;
                    immediateMessage = message;
                    CurlProcessRunner.StreamSession current = _session;
                    if (current != null)
                    {
                        current.Abort();
                    }
                }
                else if (progress != null && TryParseProgressLine(line, out info))
                {
                    // Received bytes come from the file's size on disk, which includes any resumed
                    // part; example: fileSize 200000 with 150000 bytes on disk gives
                    // HandingProgress 75, and with no fileSize curl's own percent is used.
                    long received = File.Exists(fullPath) ? new FileInfo(fullPath).Length : 0;
                    long speed;
                    TryParseSize(info.CurrentSpeed, out speed);
                    progress(new DownloadInfo
                    {
                        CurlReceived = info.ReceivedText,
                        CurlTotal = info.TotalText,
                        CurlAverageDload = info.AverageSpeed,
                        CurlSpeedText = (speed / 1024.0 / 1024.0).ToString("0.00") + " MiB/s",
                        TimeSpent = watch.Elapsed,
                        HandingProgress = fileSize > 0 ? (int)(received * 100 / fileSize) : info.Progress,
                        ReceivedBytes = received,
                        ThisTimeReceivedBytes = received - lastReceived,
                        SpeedBytesPerSecond = speed
                    });
                    // Moving the baseline makes ThisTimeReceivedBytes a per-line delta, so its sum
                    // over one run equals the bytes added in that run.
                    lastReceived = received;
                }
            }, null);
            _session.WaitOne(Timeout.Infinite);
            CurlProcessRunner.ExecutionResult result = _session.Result;
            _session.Dispose();
            // Cleared before the checks below so that AbortCurrentDownload no longer reaches a
            // disposed session.
            _session = null;

            if (immediateMessage != null)
            {
                error = CurlFailureClassifier.BuildFailureMessage(immediateCode, 0, immediateMessage);
                return;
            }
            // A zero exit after AbortCurrentDownload still counts as a failure.
            if (result.ExitCode == 0 && !_aborted)
            {
                return;
            }
            // An abort is never retried, and neither is a failure the classifier marks as
            // immediate.
            if (_aborted || attempt >= DownloadRetries || CurlFailureClassifier.IsImmediateRequestFailure(result, 0))
            {
                error = CurlFailureClassifier.BuildFailureMessage(result, 0);
                return;
            }
            LogisTrac.WriteLog("ダウンロードを再試行します。" + CurlFailureClassifier.BuildFailureMessage(result, 0));
            Thread.Sleep(1000);
            // Every later attempt resumes, so bytes already written are kept even when the caller
            // asked for a fresh download.
            resume = true;
        }
    }

    /// <summary>
    /// Meant to be called from another thread while DownloadFileByUrl waits; the flag is set before
    /// the session is stopped, so the waiting loop sees the abort once curl ends.
    /// </summary>
    public void AbortCurrentDownload()
    {
        _aborted = true;
        CurlProcessRunner.StreamSession current = _session;
        if (current != null)
        {
            current.Abort();
        }
    }

    /// <summary>
    /// Maps a curl exit code to a short English reason; codes not listed give "curl error".
    /// </summary>
    public static string GetCurlExitCodeDescription(int code)
    {
        switch (code)
        {
            case 0: return "OK";
            case 5: return "Couldn't resolve proxy";
            case 6: return "Couldn't resolve host";
            case 7: return "Failed to connect to host";
            case 18: return "Partial file";
            case 22: return "HTTP error";
            case 23: return "Write error";
            case 26: return "Read error";
            case 28: return "Operation timed out";
            case 35: return "SSL connect error";
            case 47: return "Too many redirects";
            case 52: return "Empty reply from server";
            case 55: return "Failed sending data";
            case 56: return "Failure receiving data";
            default: return "curl error";
        }
    }

    /// <summary>
    /// curl の進捗行（"100  1024  100  1024    0     0  1000k      0 --:--:-- --:--:-- --:--:-- 1000k"）を読む。
    /// </summary>
    internal static bool TryParseProgressLine(string line, out CurlProgressInfo info)
    {
        info = null;
        // Splitting on runs of spaces gives a data row twelve fields: [1] total, [2] percent
        // received, [3] received, [6] average download speed, [11] current speed. The header row
        // also has twelve fields, but its third is "%", so the int parse rejects it.
        string[] parts = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int percent;
        long received;
        if (parts.Length != 12 || !int.TryParse(parts[2], out percent) || !TryParseSize(parts[3], out received))
        {
            return false;
        }
        info = new CurlProgressInfo
        {
            Progress = percent,
            ReceivedBytes = received,
            ReceivedText = parts[3],
            TotalText = parts[1],
            AverageSpeed = parts[6],
            CurrentSpeed = parts[11]
        };
        return true;
    }

    /// <summary>
    /// "1024"、"97.6M" のような curl のサイズ表記（k, M, G, T, P は 1024 倍ずつ）をバイト数にする。
    /// </summary>
    internal static bool TryParseSize(string text, out long bytes)
    {
        bytes = 0;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // Only the last character is checked, and only lowercase k; a plain number gives unit -1
        // and so a factor of 1024^0 = 1.
        int unit = "kMGTP".IndexOf(text[text.Length - 1]);
        double value;
        // The invariant culture keeps "97.6" parsing on locales that use a decimal comma.
        if (!double.TryParse(unit >= 0 ? text.Substring(0, text.Length - 1) : text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        // Example: "97.6M" gives 97.6 * 1024^2 = 102341017.6, which is truncated to 102341017.
        bytes = (long)(value * Math.Pow(1024, unit + 1));
        return true;
    }

    /// <summary>
    /// Builds the leading options shared by both requests: -u user:password only when a user is
    /// set, and -L when redirects are followed.
    /// </summary>
    private List<string> CreateArguments(bool followRedirects)
    {
        List<string> args = new List<string>();
        if (!string.IsNullOrEmpty(_user))
        {
            args.AddRange(new[] { "-u", _user + ":" + _password });
        }
        if (followRedirects)
        {
            args.Add("-L");
        }
        return args;
    }

    private ProcessStartInfo CreateStartInfo(List<string> args, bool redirectInput)
    {
        // 空白、引用符、円記号を含む引数だけを引用符で囲む（Windows でも Mono でも同じ引数に分かれる形）。
        string arguments = string.Join(" ", args.Select(x => x.Length > 0 && x.IndexOfAny(new[] { ' ', '"', '\\' }) < 0 ? x : "\"" + x.Replace("\"", "\\\"") + "\""));
        LogisTrac.WriteLog("curl " + arguments);
        // Output and error are always redirected for the runner to read; input is redirected only
        // when a request body is piped in.
        return new ProcessStartInfo(_curlPath, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = redirectInput,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
    }
}
