/*
 * Appends timestamped, redacted lines to a monthly log file under LOG in the app base folder.
 * WriteLog serializes writes with a lock and switches to a new file when the month changes or the
 * file is gone. On each switch it deletes LOG files older than KeepMonths. The file name prefix
 * depends on Constants.Mode, and GetLastWriteLogTime reports when logging was last called.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using LORVOTRA;

public class LogisTrac
{
    private static readonly object sync = new object();
    /// <summary>
    /// Updated before the lock is taken, so it records the latest call even when the write itself
    /// fails.
    /// </summary>
    private static DateTime LastWriteLogTime = DateTime.Now;

    private const int KeepMonths = 1;

    private static string CurrentLogFilePath = null;

    /// <summary>
    /// All exceptions are swallowed, so a failed write is dropped without notice.
    /// </summary>
    public static void WriteLog(string message)
    {
        DateTime now = DateTime.Now;
        LastWriteLogTime = now;

        lock (sync)
        {
            try
            {
                // 初始化或按月切换当前日志文件路径；日志文件不存在时（目录创建失败或被删除）也重新创建目录
                if (CurrentLogFilePath != GetLogFilePath(now) || !File.Exists(CurrentLogFilePath))
                {
                    CurrentLogFilePath = GetLogFilePath(now);

                    string dir = Path.GetDirectoryName(CurrentLogFilePath);

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // 切换日志文件时清理一次旧日志
                    DeleteOldLogs();
                }

                // 脱敏日志内容，防止敏感信息泄露
                message = LogMaskHelper.SanitizeLogMessage(message);

                string content =
                    now.ToString("yyyy-MM-dd HH:mm:ss")
                    + "  "
                    + message
                    + Environment.NewLine;

                File.AppendAllText(
                    CurrentLogFilePath,
                    content,
                    Encoding.UTF8
                );
            }
            catch
            {
            }
        }
    }

    private static string GetLogTag()
    {
        if (Constants.Mode != RunMode.WindowsService)
        {
            return "D";
        }
        else
        {
            return "S";
        }
    }

    // 获取当前月份日志文件路径
    private static string GetLogFilePath(DateTime dt)
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        string logDir = Path.Combine(baseDirectory, "LOG");

        // The prefix is D outside service mode and S inside it, followed by the year and month, so
        // each mode writes its own file per month.
        string logFile = GetLogTag() + dt.ToString("yyyyMM") + ".LOG";

        return Path.Combine(logDir, logFile);
    }

    // 删除过期日志
    private static void DeleteOldLogs()
    {
        try
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            string logDir = Path.Combine(baseDirectory, "LOG");

            if (!Directory.Exists(logDir))
            {
                return;
            }

            // Age is judged by LastWriteTime, and both D and S files are checked, so a file
            // written within the last month survives even if its name is for an earlier month.
            DateTime deadLine = DateTime.Now.AddMonths(-KeepMonths);

            foreach (string file in Directory.GetFiles(logDir, "*.LOG"))
            {
                try
                {
                    FileInfo fi = new FileInfo(file);

                    if (fi.LastWriteTime < deadLine)
                    {
                        fi.Delete();
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    public static DateTime GetLastWriteLogTime()
    {
        // Returns a fresh value built from the ticks, whose Kind is Unspecified rather than Local.
        return new DateTime(LastWriteLogTime.Ticks);
    }
}
