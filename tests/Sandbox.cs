/*
 * Builds a throwaway test environment for the end-to-end tests: a temp root holding install, share
 * and server folders, a copy of the built binaries, and a StubServer child process serving the
 * server folder. Tests create a Sandbox, may seed ServerFile entries, and call StartServer before
 * Config(extra), because that overload reads Server.Url. They then launch programs through Start
 * or Lorvotra, which give every process the same environment pointing at the stubs. Progress is
 * observed by polling the log files under the install folder with Log and WaitForLog, and Click
 * and Type drive the GUI through xdotool. Dispose stops the server, kills the processes whose
 * command lines mention Root and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A throwaway install folder with a copy of the built programs, a sync folder and the server stand-in
/// serving a folder of its own. The programs start as the README starts them: with mono, from stubs/,
/// MONO_IOMAP=all, the stub library on LD_LIBRARY_PATH and stubs/ on PATH.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Resolved once per test run by walking up from the test assembly's folder until a folder
    /// holding LORVOTRA.sln is found.
    /// </summary>
    public static readonly string Repo = FindRepo();
    public static readonly string Stubs = Path.Combine(Repo, "stubs");
    /// <summary>
    /// Title prefix that Click matches against the main window's name.
    /// </summary>
    public const string MainWindow = "頂 for LGWAN";

    /// <summary>
    /// A fresh GUID per instance keeps the sandboxes of different tests apart; Dispose uses this
    /// path as its pkill pattern, so it must stay unique.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lorvotra-" + Guid.NewGuid().ToString("N"));
    public string Install => Path.Combine(Root, "install");
    public string Share => Path.Combine(Root, "share");
    public string ServerFiles => Path.Combine(Root, "server");
    /// <summary>
    /// Null until StartServer is called; Config() without a server argument and Dispose both read
    /// it.
    /// </summary>
    public StubServer Server;

    public Sandbox()
    {
        foreach (string dir in new[] { Install, Share, ServerFiles })
        {
            Directory.CreateDirectory(dir);
        }
        // Only .exe, .dll and .config files are copied from bin, so the install folder starts with
        // no log folder and no UserConfig.xml.
        foreach (string file in Directory.GetFiles(Path.Combine(Repo, "bin")).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".config")))
        {
            File.Copy(file, Path.Combine(Install, Path.GetFileName(file)));
        }
    }

    public void StartServer(string options = "")
    {
        Server = new StubServer(ServerFiles, options);
    }

    public string ServerFile(string relative, string text, DateTime? writeTime = null)
    {
        string path = Path.Combine(ServerFiles, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        // Without an explicit time the file is stamped one hour in the past, e.g. a call at 10:00
        // gives it 09:00.
        File.SetLastWriteTime(path, writeTime ?? DateTime.Now.AddHours(-1));
        return path;
    }

    /// <summary>
    /// The password attribute holds General.Encrypto of the stub server's password, matching the
    /// demo / secret account that StubServer is started with.
    /// </summary>
    public string Account => "<appAccount user=\"demo\" password=\"" + General.Encrypto("secret") + "\"/>";

    public void Config(string server, string sections)
    {
        // Overwrites UserConfig.xml whole on each call; server goes in as is as the value
        // attribute, and sections are appended as raw XML inside the config element.
        File.WriteAllText(Path.Combine(Install, "UserConfig.xml"), "<config><server value=\"" + server + "\"/>" + sections + "</config>");
    }

    public void Config(string extra = "")
    {
        // Needs StartServer first, since Server.Url is read; share points at the sandbox's sync
        // folder.
        Config(Server.Url, Account + "<share value=\"" + Share + "\"/>" + extra);
    }

    public Process Start(string program, string arguments, string workingDirectory = null)
    {
        ProcessStartInfo info = new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? Stubs
        };
        // Every launched process gets these variables; SHUTDOWN_LOG and MONO_REGISTRY_PATH keep
        // the stubs' shutdown record and Mono's registry inside Root, so Dispose removes them too.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Stubs, "kernel32");
        info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        info.EnvironmentVariables["SHUTDOWN_LOG"] = Path.Combine(Root, "shutdown.log");
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
        return Process.Start(info);
    }

    public Process Lorvotra(string arguments = "", string workingDirectory = null)
    {
        // The log tag is S for a /service run and D for anything else, followed by the current
        // yyyyMM; e.g. "/quiet" gives D plus the year and month, and Log matches files whose names
        // start with that.
        string log = (arguments == "/service" ? "S" : "D") + DateTime.Now.ToString("yyyyMM");
        for (int attempt = 1; ; attempt++)
        {
            // Counts the start markers already in the monthly log, so a new run's marker can be
            // told apart from those of earlier runs in the same file.
            int starts = Regex.Matches(Log(log), "LORVOTRA START").Count;
            // What Mono prints (an exception before the first log line) goes to app.out for WaitForLog's message.
            Process app = Start("sh", "-c 'exec mono \"" + Path.Combine(Install, "LORVOTRA.exe") + "\" " + arguments + " >> \"" + Path.Combine(Root, "app.out") + "\" 2>&1'", workingDirectory);
            // Polls every 100 ms until this run adds a start marker or the process exits; an exit
            // without a marker is a failed start, which the loop retries.
            while (Regex.Matches(Log(log), "LORVOTRA START").Count == starts && !app.HasExited)
            {
                Thread.Sleep(100);
            }
            // Xvfb here now and then refuses Mono's second X connection at start-up ("Could not open
            // display") before the first log line: such a start is made again.
            if (Regex.Matches(Log(log), "LORVOTRA START").Count > starts || attempt == 3)
            {
                // Returned once a new start marker appears, or after the third attempt whatever
                // its state, so the caller's WaitForLog then reports the failure along with
                // app.out.
                return app;
            }
        }
    }

    /// <summary>The text of the newest LOG/{tag}*.LOG (Windows' LOG and Log are one folder; here IOMAP picks either).</summary>
    public string Log(string tag = "D", string name = null)
    {
        // Matches the folder name without regard to case, so LOG, Log and log are all read.
        foreach (string dir in Directory.GetDirectories(Install).Where(d => Path.GetFileName(d).Equals("log", StringComparison.OrdinalIgnoreCase)))
        {
            // With name set, only that exact file name matches (e.g. VTSERVICE.LOG or TEST.FILE);
            // otherwise the name must start with tag and end in .LOG, so D plus yyyyMM selects one
            // month's file.
            foreach (string file in Directory.GetFiles(dir).Where(f => name != null ? Path.GetFileName(f) == name : Path.GetFileName(f).StartsWith(tag) && f.EndsWith(".LOG")))
            {
                // Opened with ReadWrite and Delete sharing, so the file can be read while the
                // running program still holds it open for writing.
                using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        // An empty string means no matching file yet, which the polling loops treat as text not
        // found.
        return "";
    }

    public string WaitForLog(string text, string tag = "D", string name = null, int seconds = 60)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Rechecks every 200 ms until the text appears or the time limit passes, 60 s by default.
        while (!Log(tag, name).Contains(text) && watch.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(200);
        }
        string log = Log(tag, name);
        string output = File.Exists(Path.Combine(Root, "app.out")) ? File.ReadAllText(Path.Combine(Root, "app.out")) : "";
        // On a timeout, the assertion message carries the whole log and whatever Mono wrote to
        // app.out, so start-up crashes show in the test output.
        Assert.True(log.Contains(text), "the log lacks \"" + text + "\":\n" + log + "\nLORVOTRA printed:\n" + output);
        return log;
    }

    /// <summary>Clicks at (x, y) inside the window whose title starts with title, as a person would (xdotool under Xvfb).</summary>
    public void Click(string title, int x, int y)
    {
        string window = null;
        // Up to 50 tries, 200 ms apart, or about 10 s, for the window to appear; the Thread.Sleep
        // sits in the loop's increment step and so runs after each search.
        for (int i = 0; i < 50 && window == null; i++, Thread.Sleep(200))
        {
            // Lists the visible windows and keeps the first one whose title starts with title,
            // asking xdotool for each id's name in turn.
            window = Run("xdotool", "search --onlyvisible --name \"\"").Split('\n')
                .FirstOrDefault(w => w.Length > 0 && Run("xdotool", "getwindowname " + w).StartsWith(title));
        }
        Assert.True(window != null, "no window " + title);
        // getwindowgeometry --shell prints KEY=value lines, and the window-relative x and y are
        // added to the window's X and Y; e.g. a window at 100,50 clicked at 666,98 puts the mouse
        // at 766,148.
        Dictionary<string, int> geometry = Run("xdotool", "getwindowgeometry --shell " + window).Split('\n')
            .Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
        Run("xdotool", "mousemove " + (geometry["X"] + x) + " " + (geometry["Y"] + y));
        Thread.Sleep(300);
        Run("xdotool", "mousedown 1");
        Thread.Sleep(100);
        Run("xdotool", "mouseup 1");
        Thread.Sleep(300);
    }

    public void Type(string keys, string text)
    {
        // Presses the named keys first, e.g. End and then twenty BackSpace, then types text, with
        // 50 ms between keystrokes.
        Run("xdotool", "key --delay 50 " + keys);
        Run("xdotool", "type --delay 50 \"" + text + "\"");
    }

    public static string Run(string program, string arguments)
    {
        // Only standard output is redirected, and it is read to the end before waiting, so the
        // call blocks until the program finishes; the result is trimmed of surrounding whitespace.
        using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }

    public void Dispose()
    {
        if (Server != null)
        {
            Server.Dispose();
        }
        Run("pkill", "-f " + Root);
        Thread.Sleep(300);
        Run("rm", "-rf " + Root);
    }

    private static string FindRepo()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs one parent at a time; TrimEnd('/') stops GetDirectoryName from returning the same
        // folder for a path that ends in a slash.
        while (!File.Exists(Path.Combine(dir, "LORVOTRA.sln")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return dir;
    }
}

/// <summary>stubs/server/server.py on a free loopback port, account demo / secret.</summary>
internal sealed class StubServer : IDisposable
{
    /// <summary>
    /// Chosen before the server starts and passed on its command line.
    /// </summary>
    public readonly int Port = FreePort();
    private readonly StringBuilder output = new StringBuilder();
    private readonly Process process;

    public StubServer(string root, string options)
    {
        // Starts the Python stub with the root folder, the port and the fixed demo / secret
        // account; options are appended as is, e.g. "--delay 2".
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Sandbox.Stubs, "server", "server.py") + "\" --root \"" + root + "\" --port " + Port + " --user demo --password secret " + options)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // Both streams feed one buffer under its lock, because the handlers run on other threads;
        // Text reads it under the same lock.
        DataReceivedEventHandler append = (s, e) => { lock (output) { output.AppendLine(e.Data); } };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Waits up to 100 × 100 ms, about 10 s, for the stub to print serving; the constructor
        // returns after that even if it never did.
        for (int i = 0; i < 100 && !Text.Contains("serving"); i++)
        {
            Thread.Sleep(100);
        }
    }

    public string Url => "http://127.0.0.1:" + Port + "/";

    public string Text
    {
        get { lock (output) { return output.ToString(); } }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back and then released for
        // the server to take.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Only a process that is still running is killed.
        if (!process.HasExited)
        {
            process.Kill();
        }
    }
}
