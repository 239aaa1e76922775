/*
 * End-to-end tests that run the program in a sandbox against a stub server, then read its log and
 * output files to check the update check. They cover which files are listed as updates and the
 * deletion of local files the server no longer has. They also cover clicking the status line and
 * the message shown for each way the check can fail.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>The check, the file list and the check's error paths.</summary>
public class CheckTests
{
    [Fact]
    public void CheckListsNewAndChangedFilesAndDeletesTheOnesGoneFromTheServer()
    {
        using (Sandbox box = new Sandbox())
        {
            DateTime time = new DateTime(2026, 1, 2, 3, 4, 5);
            box.ServerFile("CDIMG/new.txt", "new");
            box.ServerFile("CDIMG/sub/changed.txt", "changed", time);
            box.ServerFile("CDIMG/sub/near.txt", "near", time);
            box.ServerFile("CDIMG/same.txt", "same", time);
            // Each local copy gets a last-write offset in seconds from the server's time: 10
            // counts as changed, while 2 and 0 count as unchanged; gone.txt has no server copy at
            // all.
            foreach (var local in new[] { Tuple.Create("CDIMG/sub/changed.txt", 10), Tuple.Create("CDIMG/sub/near.txt", 2), Tuple.Create("CDIMG/same.txt", 0), Tuple.Create("CDIMG/gone.txt", 0) })
            {
                string path = Path.Combine(box.Share, local.Item1);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "old");
                File.SetLastWriteTime(path, time.AddSeconds(local.Item2));
            }
            box.StartServer();
            box.Config();

            box.Lorvotra();

            box.WaitForLog("ダウンロードを準備できました。2個更新があります。（クリックで一覧表示）");
            string list = File.ReadAllText(Path.Combine(box.Install, "update_file_list.html"));
            Assert.Contains("CDIMG/new.txt", list);
            Assert.Contains("CDIMG/sub/changed.txt", list);
            Assert.DoesNotContain("near.txt", list);
            Assert.DoesNotContain("same.txt", list);
            Assert.False(File.Exists(Path.Combine(box.Share, "CDIMG/gone.txt")));
            Assert.True(File.Exists(Path.Combine(box.Share, "CDIMG/same.txt")));
        }
    }

    [Fact]
    public void ClickingTheStatusLineTriesToOpenTheFileList()
    {
        using (Sandbox box = new Sandbox())
        {
            box.ServerFile("CDIMG/new.txt", "new");
            box.StartServer();
            box.Config();
            box.Lorvotra();
            box.WaitForLog("ダウンロードを準備できました。");

            box.Click(Sandbox.MainWindow, 60, 64);

            // Mono cannot shell-open a document: the form's own error box is the result here.
            box.WaitForLog("ファイル一覧を開けませんでした。");
        }
    }

    [Fact]
    public void CheckShowsEachErrorInTheStatusLine()
    {
        using (Sandbox box = new Sandbox())
        {
            box.ServerFile("CDIMG/new.txt", "new");
            CheckShows(box, "同期サーバーが設定されていません。");

            box.StartServer();
            // An account with no password makes the stub server refuse the request, and the
            // expected result is the authentication message that GetStatus maps a 401 to.
            box.Config(box.Server.Url, "<appAccount user=\"demo\"/>");
            CheckShows(box, "アカウント認証に失敗しました。");

            // FreePort names a port that nothing listens on, so curl fails to connect with exit
            // code 7.
            box.Config("http://127.0.0.1:" + StubServer.FreePort() + "/", "<appAccount user=\"demo\"/>");
            CheckShows(box, "curl exited with code 7");

            box.Config();
            // Starting in box.Root is enough to make the program report curl.exe as missing.
            CheckShows(box, "curl.exe が見つかりませんでした。", box.Root);

            box.Server.Dispose();
            box.StartServer("--salt other");
            box.Config();
            // These failures must stop the check before any download is prepared.
            Assert.DoesNotContain("ダウンロードを準備", CheckShows(box, "チェックコードが正しくありません。"));

            box.Server.Dispose();
            box.StartServer("--status ng");
            box.Config();
            Assert.DoesNotContain("ダウンロードを準備", CheckShows(box, "サーバーに接続できません。"));
        }
    }

    private static string CheckShows(Sandbox box, string message, string workingDirectory = null)
    {
        using (var app = box.Lorvotra("", workingDirectory))
        {
            box.WaitForLog(message);
            // The pause lets any message the program logs after the awaited one reach the log
            // before the program is killed and the log is read.
            Thread.Sleep(2000);
            app.Kill();
            app.WaitForExit();
            return box.Log();
        }
    }
}
