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
            Application.Run(new frmGwan(mode));
        }
    }
}
