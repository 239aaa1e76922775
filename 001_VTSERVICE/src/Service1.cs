using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;
using Microsoft.Win32;

namespace VTSERVICE
{
    /// <summary>
    /// Windows service that keeps LORVOTRA.exe running and starts it again in service mode once a
    /// day at the time set below.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Daily start time is 02:00:00; minute and second default to zero.
        /// </summary>
        private int iHour = 2;
        private int iMinute;
        private int iSecond;

        private string logPath;
        private DateTime lastSignalTime;
        private System.Timers.Timer timer;
        private IContainer components;

        public Service1()
        {
            InitializeComponent();
            // The log folder comes from this service's own registry ImagePath, so it sits beside
            // the installed exe.
            logPath = GetWindowsServiceInstallPath("LORVOTRA") + "\\Log\\VTSERVICE.LOG";
        }

        protected override void OnStart(string[] args)
        {
            var isDeleted = false;
            if (File.Exists(logPath))
            {
                try
                {
                    // Set before the delete, so the "cleared" line is logged even when the delete
                    // throws and is swallowed.
                    isDeleted = true;
                    File.Delete(logPath);
                }
                catch (Exception)
                {
                }
            }

            Log("===========================================");
            Log("サービスはすでに実行中です。");
            if (isDeleted)
            {
                Log("前回保存したログをクリアします。");
            }

            Log("プログラムの場所:" + GetWindowsServiceInstallPath("LORVOTRA"));

            Log("起動タイマー");
            // Ticks every 1000 ms; the handler launches on the first tick at or past 02:00:00, so a
            // tick that slips past that second still launches, and only once.
            lastSignalTime = DateTime.Now;
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = true;
            timer.Enabled = true;

            Log("起動lorvotra");
            StartApp("/quiet");
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var startTime = e.SignalTime.Date + new TimeSpan(iHour, iMinute, iSecond);
            var previousSignalTime = lastSignalTime;
            lastSignalTime = e.SignalTime;

            // SignalTime is local time, so this is the tick that reaches 02:00:00 on the local clock.
            if (previousSignalTime < startTime && e.SignalTime >= startTime)
            {
                Log("午前2時からLORVOTRA.exeを実行します。");
                // A LORVOTRA still running (such as the quiet run of the start) is ended, so the
                // daily start in service mode is not skipped.
                KillLgwan();
                System.Threading.Thread.Sleep(200);
                StartApp("/service");
            }
        }

        private void StartApp(string arguments)
        {
            var filepath = GetWindowsServiceInstallPath("LORVOTRA") + "\\LORVOTRA.exe";
            if (File.Exists(filepath))
            {
                Log("プログラムコマンドを起動" + filepath + " " + arguments);
                var processes = Process.GetProcessesByName("LORVOTRA");
                // Launches only when no LORVOTRA process exists; the nightly start ends a running
                // one first.
                if (processes.Length == 0)
                {
                    // The path is made real first, so that LORVOTRA.exe gets its own folder as its base.
                    Process.Start(Path.GetFullPath(filepath), arguments);
                }
            }
            else
            {
                Log("LORVOTRA.exeプログラムは存在しません。");
            }
        }

        protected override void OnStop()
        {
            Log("サービス終了");
            timer.Enabled = false;
        }

        protected override void OnPause()
        {
            timer.Enabled = false;
        }

        protected override void OnContinue()
        {
            // A 02:00:00 passed while paused is not made up for on resume.
            lastSignalTime = DateTime.Now;
            timer.Enabled = true;
        }

        private void KillLgwan()
        {
            var processes = Process.GetProcessesByName("LORVOTRA");
            if (processes.Length != 0)
            {
                foreach (var p in processes)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void Log(string message)
        {
            // Creates the Log folder on each write, so logging works on first start or after the
            // folder is removed.
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            using (var sw = new StreamWriter(logPath, true, System.Text.Encoding.UTF8))
            {
                // No separator is written, so the message follows the timestamp directly.
                sw.WriteLine(DateTime.Now.ToString() + message);
            }
        }

        private static string GetWindowsServiceInstallPath(string ServiceName = "LORVOTRA")
        {
            var regKeyPath = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
            var rk = Registry.LocalMachine.OpenSubKey(regKeyPath);
            var appPath = "";
            if (rk != null)
            {
                // ImagePath may be quoted and may carry arguments; only the quotes are removed
                // before the directory is taken.
                appPath = Convert.ToString(rk.GetValue("ImagePath"));
                rk.Close();
            }

            appPath = appPath.Replace("\"", String.Empty); //引用符（"）をトリム
            return Path.GetDirectoryName(appPath); //ファイル部分は取り除く
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "LORVOTRA";
        }
    }
}
