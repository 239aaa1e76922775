/*
 * Runs VTSERVICE.exe under mono-service after registering it with the sc-create.sh stub, then
 * checks what the service writes to VTSERVICE.LOG and what the LORVOTRA runs it launches write to
 * their own monthly logs. Each test gets the lock file path from Register; mono-service records
 * the service's process id there, and the first test uses that id to stop the service with kill.
 * The two timing tests start mono-service under libfaketime, so the service's clock reaches two in
 * the morning within seconds of starting.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>VTSERVICE under mono-service, registered with stubs/sc-create.sh.</summary>
public class ServiceTests
{
    [Fact]
    public void ServiceStartClearsItsLogStartsQuietRunAndStopLogsTheEnd()
    {
        using (Sandbox box = new Sandbox())
        {
            box.StartServer();
            box.Config();
            // A stale VTSERVICE.LOG is planted so the test can see the service clear it on start.
            Directory.CreateDirectory(Path.Combine(box.Install, "Log"));
            File.WriteAllText(Path.Combine(box.Install, "Log", "VTSERVICE.LOG"), "last time\n");
            string lockFile = Register(box);

            // mono-service returns once the service is launched, so WaitForExit only covers that
            // launch while the service keeps running.
            box.Start("mono-service", "-l:" + lockFile + " \"" + Path.Combine(box.Install, "VTSERVICE.exe") + "\"").WaitForExit();

            string log = box.WaitForLog("前回保存したログをクリアします。", name: "VTSERVICE.LOG");
            // The planted line is gone, and the log names the install folder.
            Assert.DoesNotContain("last time", log);
            Assert.Contains("プログラムの場所:" + box.Install, log);
            // The quiet run's lines go to the D log, which the default tag reads.
            box.WaitForLog("/quietモード");
            box.WaitForLog("LORVOTRA 終了");

            // Sending the default signal to the process id in the lock file stops the service,
            // after which its end must be logged.
            Sandbox.Run("sh", "-c \"kill $(cat " + lockFile + ")\"");
            box.WaitForLog("サービス終了", name: "VTSERVICE.LOG");
        }
    }

    [Fact]
    public void ServiceStartsServiceRunAtTwoInTheMorning()
    {
        using (Sandbox box = new Sandbox())
        {
            box.StartServer();
            box.Config();
            string lockFile = Register(box);

            // The clock starts at 01:59:50 so the quiet run of the start has closed by 02:00:00.
            box.Start("env", "LD_PRELOAD=/usr/lib/x86_64-linux-gnu/faketime/libfaketime.so.1 \"FAKETIME=@2026-12-15 01:59:50\" mono-service -l:" + lockFile + " \"" + Path.Combine(box.Install, "VTSERVICE.exe") + "\"").WaitForExit();

            box.WaitForLog("LORVOTRA 終了");
            // The 30 s limit bounds how long the faked clock may take to reach the nightly start.
            box.WaitForLog("午前2時からLORVOTRA.exeを実行します。", name: "VTSERVICE.LOG", seconds: 30);
            // The nightly run uses /service, so its lines are in the S log.
            box.WaitForLog("/serviceモード", "S");
        }
    }

    [Fact]
    public void NightlyStartEndsARunningLorvotraEvenWhenNoTickFallsOnTwoOClock()
    {
        using (Sandbox box = new Sandbox())
        {
            box.StartServer();
            box.Config();
            string lockFile = Register(box);
            // Mono runs LORVOTRA.exe as "mono-sgen", so a process named LORVOTRA stands for a run still going at 02:00.
            string running = Path.Combine(box.Root, "LORVOTRA");
            // A copy of sleep named LORVOTRA gives a process with the matching name, which runs
            // for 600 s unless something ends it.
            File.Copy("/bin/sleep", running);
            Process lorvotra = box.Start(running, "600");

            // The clock runs ten times too fast while the timer keeps real seconds: no tick falls on 02:00:00 itself.
            box.Start("env", "LD_PRELOAD=/usr/lib/x86_64-linux-gnu/faketime/libfaketime.so.1 FAKETIME_DONT_FAKE_MONOTONIC=1 \"FAKETIME=@2026-12-15 01:59:50 x10\" mono-service -l:" + lockFile + " \"" + Path.Combine(box.Install, "VTSERVICE.exe") + "\"").WaitForExit();

            box.WaitForLog("午前2時からLORVOTRA.exeを実行します。", name: "VTSERVICE.LOG", seconds: 30);
            // The service must end that process within 10 s of logging the nightly start.
            Assert.True(lorvotra.WaitForExit(10000), "the running LORVOTRA is ended");
            box.WaitForLog("/serviceモード", "S");
        }
    }

    private static string Register(Sandbox box)
    {
        // Registers the install's VTSERVICE.exe; the lock file path is only computed here, and
        // mono-service -l fills it in each test.
        box.Start(Path.Combine(Sandbox.Stubs, "sc-create.sh"), "\"" + Path.Combine(box.Install, "VTSERVICE.exe") + "\"").WaitForExit();
        return Path.Combine(box.Root, "vtservice.lock");
    }
}
