/*
 * Checks the unattended modes of LORVOTRA.exe end to end against the stub server. A /quiet run
 * downloads, runs PostUpdate.BAT and exits, and a /service run writes the TEST.FILE flag, honours
 * the server's delay and asks for a shutdown. The self-update must download and run an installer
 * only when it is newer, and the log must mask secrets and drop old files. PostUpdate writes a
 * shell script under the .BAT name that records its arguments in postupdate.txt, so a test can see
 * whether it ran and with what. The self-update test compiles a small installer at run time whose
 * only effect is to write its arguments to setup.txt.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Xunit;

/// <summary>/quiet, /service, the self-update and the log, with nobody at the window.</summary>
public class UnattendedTests
{
    [Fact]
    public void QuietRunDownloadsRunsPostUpdateAndCloses()
    {
        using (Sandbox box = new Sandbox())
        {
            box.ServerFile("CDIMG/new.txt", "new");
            box.StartServer();
            // No share section: the sync folder falls back to TEMP beside the exe.
            box.Config(box.Server.Url, box.Account);
            PostUpdate(box);

            // 60 s bounds the whole run; a run that stays open fails here.
            Assert.True(box.Lorvotra("/quiet").WaitForExit(60000), "/quiet closes by itself");

            // The downloaded file keeps its CDIMG relative path under the fallback folder.
            Assert.Equal("new", File.ReadAllText(Path.Combine(box.Install, "TEMP", "CDIMG", "new.txt")));
            // The batch received /quiet as its argument.
            Assert.Equal("/quiet", File.ReadAllText(Path.Combine(box.Root, "postupdate.txt")).Trim());
            string log = box.Log("D");
            Assert.Contains("/quietモード", log);
            Assert.Contains("更新が完了しました。（1/1 files", log);
        }
    }

    [Fact]
    public void ServiceRunWritesTheFlagWaitsTheDelayDownloadsAndShutsDown()
    {
        using (Sandbox box = new Sandbox())
        {
            box.ServerFile("CDIMG/new.txt", "new");
            // --delay 2 goes to the stub, and the run's log must report that two-second delay.
            box.StartServer("--delay 2");
            box.Config("<shutDown value=\"1\"/>");
            // A batch that takes its time has ended before the shutdown.
            PostUpdate(box, "sleep 2\n");

            box.Lorvotra("/service");

            string log = box.WaitForLog("シャットダウンします。", "S");
            // TEST.FILE in the log folder holds + when the sync folder can be written.
            Assert.Equal("+", box.Log(name: "TEST.FILE"));
            Assert.Contains("更新2秒遅延して", log);
            Assert.Equal("new", File.ReadAllText(Path.Combine(box.Share, "CDIMG", "new.txt")));
            Assert.True(File.Exists(Path.Combine(box.Root, "postupdate.txt")));
            Sandbox.Run("sleep", "1");
            Assert.Contains("shutdown.exe -s -t 1", File.ReadAllText(Path.Combine(box.Root, "shutdown.log")));

            // A sync folder that cannot be written gets "-".
            File.Delete(Directory.GetFiles(box.Install, "TEST.FILE", SearchOption.AllDirectories)[0]);
            // The share path lies under postupdate.txt, which is a file, so that folder cannot be
            // created; this config also has no server or account.
            File.WriteAllText(Path.Combine(box.Install, "UserConfig.xml"), "<config><share value=\"" + Path.Combine(box.Root, "postupdate.txt", "share") + "\"/></config>");
            box.Lorvotra("/service");
            // Waits until TEST.FILE exists and holds a dash.
            box.WaitForLog("-", name: "TEST.FILE");
            Assert.Equal("-", box.Log(name: "TEST.FILE"));
        }
    }

    [Fact]
    public void SelfUpdateStartsOnlyANewerInstaller()
    {
        using (Sandbox box = new Sandbox())
        {
            string installer = Path.Combine(box.ServerFiles, "LGWAN16", "SETUP_LGWAN_NOADMIN.EXE");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = installer },
                "[assembly: System.Reflection.AssemblyFileVersion(\"99.0.0.0\")]\n" +
                "class Setup { static void Main(string[] args) { System.IO.File.WriteAllText(@\"" + Path.Combine(box.Root, "setup.txt") + "\", string.Join(\" \", args)); } }");
            Assert.False(built.Errors.HasErrors);
            box.StartServer();
            box.Config();
            string exe = Path.Combine(box.Install, "LORVOTRA.exe");
            string old = Path.Combine(box.Install, "LORVOTRA_OLD.exe");

            Assert.True(box.Lorvotra("/quiet").WaitForExit(60000));
            Sandbox.Run("sleep", "2");

            Assert.Contains("LORVOTRAの自己更新を行います。", box.Log("D"));
            Assert.True(File.Exists(Path.Combine(box.Install, "TEMP", "SETUP_LGWAN_NOADMIN.EXE")));
            // The installer was started with /S as its only argument.
            Assert.Equal("/S", File.ReadAllText(Path.Combine(box.Root, "setup.txt")));
            // The exe no longer sits at its usual name; the copy at LORVOTRA_OLD.exe is what the
            // next steps use.
            Assert.False(File.Exists(exe));

            // The installer would put a new LORVOTRA.exe in place; one no newer than it is skipped,
            // and the next start removes LORVOTRA_OLD.exe.
            File.Copy(old, exe);
            // The server's installer is replaced by LORVOTRA_OLD.exe itself, whose version is no
            // newer than the exe, so this start must skip the update.
            File.Copy(old, installer, true);
            Assert.True(box.Lorvotra("/quiet").WaitForExit(60000));

            Assert.Contains("自己更新をスキップします。", box.Log("D"));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(exe));
        }
    }

    [Fact]
    public void LogMasksSecretsAndKeepsOneMonth()
    {
        using (Sandbox box = new Sandbox())
        {
            box.StartServer();
            box.Config();
            string logDir = Path.Combine(box.Install, "LOG");
            Directory.CreateDirectory(logDir);
            // Two planted logs, one last written two months ago and one ten days ago; only the
            // older one must be removed by the run.
            string stale = Path.Combine(logDir, "D202001.LOG");
            string recent = Path.Combine(logDir, "S202611.LOG");
            File.WriteAllText(stale, "old");
            File.SetLastWriteTime(stale, DateTime.Now.AddMonths(-2));
            File.WriteAllText(recent, "recent");
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-10));

            Assert.True(box.Lorvotra("/quiet").WaitForExit(60000));

            // The current month's D log is the one this run wrote.
            string log = box.Log("D" + DateTime.Now.ToString("yyyyMM"));
            // The curl command is logged with its credentials replaced by ***, and neither the
            // password nor the server address appears anywhere in the log.
            Assert.Contains("curl -u *** ", log);
            Assert.DoesNotContain("secret", log);
            Assert.DoesNotContain("127.0.0.1", log);
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(recent));
        }
    }

    private static void PostUpdate(Sandbox box, string first = "")
    {
        string bat = Path.Combine(box.Install, "PostUpdate.BAT");
        // Despite the .BAT name this is a shell script, made executable below; first adds commands
        // ahead of the line that writes the arguments to postupdate.txt.
        File.WriteAllText(bat, "#!/bin/sh\n" + first + "echo \"$@\" > " + Path.Combine(box.Root, "postupdate.txt") + "\n");
        Sandbox.Run("chmod", "+x " + bat);
    }
}
