/*
 * Shared settings for the LORVOTRA program: the run mode, server script names, Windows sc.exe
 * output fragments for service checks, a job semaphore, and values computed once at type load.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Vitie5.Common;

namespace LORVOTRA
{
    public class Constants
    {
        /// <summary>
        /// Mutable at run time; LogisTrac reads it to choose its log file prefix.
        /// </summary>
        public static RunMode Mode = RunMode.WindowsForm;

        public const string GET_STATUS_SCRIPT_NAME = "getstatus.php";
        public const string REPORT_SCRIPT_NAME = "report.php";

        public const string GET_FILE_SCRIPT_NAME = "getfile.php";
        public const string UPLOAD_FILE_SCRIPT_NAME = "upload.php";
        public const string UPLOAD_LOG_MESSAGE_SCRIPT_NAME = "synclog.php";

        public const string TASK_EXECUTION_TIME = "200";
        /// <summary>
        /// Starts with a count of zero and a maximum of one: a Wait blocks until some Release, and
        /// a second Release before a Wait throws SemaphoreFullException.
        /// </summary>
        public static readonly Semaphore JOB_TASK_SYNC_SEMAPHORE = new Semaphore(0, 1);
        public static readonly string APP_VERSION = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public const string SERVICE_NAME = "LORVOTRA";

        public const string PERMISSION_OPERATION_SUCCESS = "successful";

        public const string NO_SERVICE = "[SC] EnumQueryServicesStatus:OpenService FAILED 1060:";
        public const string SERVICE_RUNNING = "RUNNING";
        public const string SERVICE_STOPPED = "STOPPED";
        public const string INSTALL_SERVICE_SUCCESS = "[SC] CreateService SUCCESS";
        public const string SET_ACCOUNT_SUCCESS = "[SC] ChangeServiceConfig SUCCESS";
        public const string DELETE_ACCOUNT_SUCCESS = "[SC] DeleteService SUCCESS";

        /// <summary>
        /// Built from Application.StartupPath when the class is first used; the LOG folder is not
        /// created here.
        /// </summary>
        public static readonly string TEST_FILE_NAME = Application.StartupPath + @"\LOG\" + "TEST.FILE"; 
    }
}
