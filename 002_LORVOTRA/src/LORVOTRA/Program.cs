using System;
using System.Windows.Forms;

namespace LORVOTRA
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// /quiet はタスクスケジューラ、/service は VTSERVICE からの起動です。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            RunMode mode = RunMode.WindowsInteract;
            if (args.Length > 0 && args[0] == "/quiet")
            {
                mode = RunMode.WindowsTaskSchedule;
            }
            else if (args.Length > 0 && args[0] == "/service")
            {
                mode = RunMode.WindowsService;
            }
            frmGwan form = new frmGwan(mode);
            // 先に表示する: /quiet と /service では Shown の中でフォームが閉じることがあり、
            // Mono の Application.Run はそのあと終わらない。
            form.Show();
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
        }
    }
}
