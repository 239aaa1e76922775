/*
 * Reads the server and account settings to build a curl client and query the sync server's status,
 * and reads a process's owner through WMI.
 */
using System;
using System.Management;

namespace LORVOTRA
{
    public static class Helper
    {
        /// <summary>
        /// サーバーの状態（getstatus.php の JSON）を返す。serverDomain は "/" で終わるサーバーの URL。
        /// </summary>
        public static string GetStatus(out string serverDomain, out string errorMessage, RunMode mode, bool heartbeat)
        {
            errorMessage = string.Empty;
            serverDomain = UserConfig.Get("server", "value").Trim();
            if (string.IsNullOrEmpty(serverDomain))
            {
                errorMessage = "同期サーバーが設定されていません。設定を見直してください";
                return string.Empty;
            }
            if (!serverDomain.EndsWith("/"))
            {
                serverDomain += "/";
            }
            string url = serverDomain + Constants.GET_STATUS_SCRIPT_NAME + "?script=" + Constants.APP_VERSION
                + "&mode=" + mode + "&heartbeat=" + (heartbeat ? "1" : "0");
            string error;
            string status = GetCurlClient().RequestString(url, "GET", null, null, null, out error, true, true, 3);
            if (!string.IsNullOrEmpty(error))
            {
                // A 401 from the server becomes the account authentication message; any other
                // error passes through as curl's failure text, and the returned status is then
                // empty.
                errorMessage = error.Contains("http status code 401") ? "アカウント認証に失敗しました。" : error;
            }
            return status;
        }

        public static CurlClient GetCurlClient()
        {
            // Creates a new client on each call, so settings saved in between take effect; the
            // stored password goes through General.Decrypto first.
            return new CurlClient(CurlHelper.GetSystemCurlPath(), UserConfig.Get("appAccount", "user"), General.Decrypto(UserConfig.Get("appAccount", "password")));
        }

        /// <summary>
        /// プロセスの所有者（DOMAIN\user）。WMI で取得できなければ ""。
        /// </summary>
        public static string GetProcessUserName(int pid)
        {
            try
            {
                using (ManagementObject process = new ManagementObject("Win32_Process.Handle='" + pid + "'"))
                {
                    string[] owner = new string[2];
                    if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
                    {
                        return owner[1] + "\\" + owner[0];
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
