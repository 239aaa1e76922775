/*
 * Tests the download step end to end, both through the program and by calling CurlClient directly
 * against a stub server and a stub curl.exe. Files must reach the sync folder and every copy
 * folder with their server timestamps, and an HTTP error must stop the download without a retry. A
 * partial file must be resumed, or counted as done when already whole, and a refused connection
 * must be retried. A last test checks that curl's progress rows are parsed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>更新 downloads through curl (FileDown, CurlClient), and the rules it rests on.</summary>
public class DownloadTests
{
    [Fact]
    public void DownloadFetchesEveryListedFileIntoTheSyncAndCopyFolders()
    {
        using (Sandbox box = new Sandbox())
        {
            // A fixed seed keeps the 3 MiB payload the same on every run.
            byte[] big = new byte[3 * 1024 * 1024];
            new Random(1).NextBytes(big);
            box.ServerFile("CDIMG/b/small.txt", "small");
            Directory.CreateDirectory(Path.Combine(box.ServerFiles, "CDIMG", "a"));
            File.WriteAllBytes(Path.Combine(box.ServerFiles, "CDIMG", "a", "big.bin"), big);
            DateTime time = new DateTime(2026, 1, 2, 3, 4, 5);
            File.SetLastWriteTime(Path.Combine(box.ServerFiles, "CDIMG", "a", "big.bin"), time);
            box.StartServer();
            string copy = Path.Combine(box.Root, "copy1");
            box.Config("<share1 value=\"" + copy + "\"/>");
            box.Lorvotra();
            box.WaitForLog("ダウンロードを準備できました。2個更新があります。");

            box.Click(Sandbox.MainWindow, 666, 27);

            // 3 * 1024 * 1024 + 5 bytes = 3145733 shows as 3.00 MiB, and the server's result
            // record gets the same byte count.
            box.WaitForLog("更新が完了しました。（2/2 files, 3.00 MiB）");
            foreach (string folder in new[] { box.Share, copy })
            {
                string bin = Path.Combine(folder, "CDIMG", "a", "big.bin");
                Assert.Equal(big, File.ReadAllBytes(bin));
                // The server file's timestamp must carry over to both copies.
                Assert.Equal(time, File.GetLastWriteTime(bin));
                Assert.Equal("small", File.ReadAllText(Path.Combine(folder, "CDIMG", "b", "small.txt")));
            }
            Assert.Contains("result.php: filenum=2 done=2 bytes=" + (big.Length + 5), box.Server.Text);

            // A second run finds everything current.
            box.Lorvotra();
            box.WaitForLog("すでに最新になっています。更新は必要ありません。");
        }
    }

    [Fact]
    public void AFileGoneFromTheServerStopsTheDownloadWithoutRetrying()
    {
        using (Sandbox box = new Sandbox())
        {
            string gone = box.ServerFile("CDIMG/gone.bin", "soon gone");
            box.StartServer();
            box.Config();
            box.Lorvotra();
            box.WaitForLog("ダウンロードを準備できました。1個更新があります。");
            // Deleting the file after the check makes the download itself hit a missing file.
            File.Delete(gone);

            box.Click(Sandbox.MainWindow, 666, 27);

            string log = box.WaitForLog("Error: HTTPエラー（gone.bin）");
            Assert.Contains("curl exited with code 22, reason=HTTP error", log);
            // A single GET shows that the failure with exit code 22 was not retried.
            Assert.Single(Regex.Matches(box.Server.Text, "GET /CDIMG/gone.bin").Cast<Match>());
        }
    }

    [Fact]
    public void DownloadResumesAPartialFile()
    {
        using (Sandbox box = new Sandbox())
        {
            // Bytes run from 1 to 251 and are never zero, so the zero-filled partial file shows
            // which part was kept.
            byte[] data = Enumerable.Range(0, 200000).Select(i => (byte)(i % 251 + 1)).ToArray();
            Directory.CreateDirectory(Path.Combine(box.ServerFiles, "CDIMG"));
            File.WriteAllBytes(Path.Combine(box.ServerFiles, "CDIMG", "data.bin"), data);
            box.StartServer();
            string saveFile = Path.Combine(box.Share, "data.bin.download");
            // A partial file of zeros: only a resumed download keeps them.
            File.WriteAllBytes(saveFile, new byte[50000]);
            List<DownloadInfo> progress = new List<DownloadInfo>();
            string error;

            Curl().DownloadFileByUrl(box.Server.Url + "CDIMG/data.bin", saveFile, out error, progress.Add, data.Length, true);

            Assert.Equal("", error);
            Assert.Equal(new byte[50000].Concat(data.Skip(50000)), File.ReadAllBytes(saveFile));
            // Only the 150000 resumed bytes count as received in this run, and the last progress
            // value reaches 200000 * 100 / 200000 = 100.
            Assert.Equal(data.Length - 50000, progress.Sum(x => x.ThisTimeReceivedBytes));
            Assert.Equal(100, progress.Last().HandingProgress);
            // The 206 Partial Content status shows that curl asked for a byte range.
            Assert.Contains("\"GET /CDIMG/data.bin HTTP/1.1\" 206", box.Server.Text);
        }
    }

    [Fact]
    public void APartAlreadyWholeInTheCacheCountsAsFetched()
    {
        using (Sandbox box = new Sandbox())
        {
            box.ServerFile("CDIMG/a/one.txt", "one");
            box.ServerFile("CDIMG/b/two.bin", "two, fetched whole before a run stopped");
            box.StartServer();
            box.Config();
            Directory.CreateDirectory(Path.Combine(box.Share, "CDIMG", ".cache", "b"));
            // The cached .download file already holds the whole second file, and the run must
            // still count it and finish 2/2.
            File.WriteAllText(Path.Combine(box.Share, "CDIMG", ".cache", "b", "two.bin.download"), "two, fetched whole before a run stopped");

            // With /quiet the run goes on to the download without a click.
            box.Lorvotra("/quiet");

            box.WaitForLog("更新が完了しました。（2/2 files");
            Assert.Equal("one", File.ReadAllText(Path.Combine(box.Share, "CDIMG", "a", "one.txt")));
            Assert.Equal("two, fetched whole before a run stopped", File.ReadAllText(Path.Combine(box.Share, "CDIMG", "b", "two.bin")));
        }
    }

    [Fact]
    public void ARefusedConnectionIsRetriedBeforeItFails()
    {
        using (Sandbox box = new Sandbox())
        {
            string error;
            Stopwatch watch = Stopwatch.StartNew();

            // With fileSize 1 and no file on disk nothing is skipped, so curl runs four times with
            // three one-second pauses between runs.
            Curl().DownloadFileByUrl("http://127.0.0.1:" + StubServer.FreePort() + "/x.bin", Path.Combine(box.Share, "x.bin"), out error, null, 1, true);

            Assert.StartsWith("curl exited with code 7, reason=Failed to connect to host", error);
            Assert.True(watch.Elapsed.TotalSeconds >= 3, "three retries a second apart");
        }
    }

    [Fact]
    public void ProgressLinesOfCurlAreRead()
    {
        CurlProgressInfo info;

        // This row splits into twelve fields: field 2 gives 42, and field 3, 41.0M, gives 41.0 *
        // 1024 * 1024 bytes.
        Assert.True(CurlClient.TryParseProgressLine(" 42 97.6M   42 41.0M    0     0  1000k      0  0:01:39  0:00:41  0:00:58 1024k", out info));

        Assert.Equal(42, info.Progress);
        Assert.Equal((long)(41.0 * 1024 * 1024), info.ReceivedBytes);
        Assert.Equal("97.6M", info.TotalText);
        Assert.Equal("1024k", info.CurrentSpeed);
        // The header rows fail: the first has twelve fields but "%" is not a number, and the
        // second has only six.
        Assert.False(CurlClient.TryParseProgressLine("  % Total    % Received % Xferd  Average Speed   Time    Time     Time  Current", out info));
        Assert.False(CurlClient.TryParseProgressLine("                                 Dload  Upload   Total   Spent    Left  Speed", out info));
    }

    private static CurlClient Curl()
    {
        // Points at a stub curl.exe under the sandbox's System32 folder, with a test account.
        return new CurlClient(Path.Combine(Sandbox.Stubs, "System32", "curl.exe"), "demo", "secret");
    }
}
