/*
 * Finds the curl.exe shipped in the Windows system folder, returning its full path, or null when
 * no file is there.
 */
using System;
using System.IO;


public static class CurlHelper
{
    public static string GetSystemCurlPath()
    {
        string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        string curlPath;
        // 如果是 32 位进程运行在 64 位系统上，访问 Sysnative 映射到真实 System32
        if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
        {
            curlPath = Path.Combine(windowsFolder, "Sysnative", "curl.exe");
        }
        else
        {
            curlPath = Path.Combine(windowsFolder, "System32", "curl.exe");
        }

        // Only this one path is checked, so null means no curl.exe at the chosen system folder,
        // not that curl is missing everywhere.
        return File.Exists(curlPath) ? curlPath : null;
    }
}
