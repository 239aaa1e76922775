/*
 * Drives the settings dialog with real clicks and keystrokes at fixed window coordinates, then
 * checks UserConfig.xml and the log of the next run. The first test changes the password and adds
 * a second copy folder, saves, and confirms the stored password is encrypted and decrypts back to
 * the typed text. It then shows that cancelling leaves the file byte for byte unchanged. The
 * second test rewrites UserConfig.xml behind the running program and checks that the dialog,
 * opened after the reload interval, saves the new share1.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

/// <summary>設定 opens frmSeting with the saved settings; OK saves what is typed, キャンセル nothing.</summary>
public class SettingsTests
{
    [Fact]
    public void SettingsDialogSavesWhatIsTypedAndTheNextCheckUsesIt()
    {
        using (Sandbox box = new Sandbox())
        {
            box.ServerFile("CDIMG/new.txt", "new");
            box.StartServer();
            string copy1 = Path.Combine(box.Root, "copy1");
            string copy2 = Path.Combine(box.Root, "copy2");
            box.Config("<share1 value=\"" + copy1 + "\"/>");
            box.Lorvotra();
            box.WaitForLog("ダウンロードを準備できました。");

            box.Click(Sandbox.MainWindow, 666, 98);
            box.Click("設定", 250, 82);
            // End followed by twenty BackSpace presses clears the field before secret2 is typed,
            // which covers the six-character secret.
            box.Type("End " + string.Join(" ", new string[20].Select(x => "BackSpace")), "secret2");
            box.Click("設定", 250, 180);
            // ctrl+End then Return moves to the end of the field and starts a new line, so copy2
            // follows copy1 and is stored as share2.
            box.Type("ctrl+End Return", copy2);
            box.Click("設定", 158, 241);
            box.Click("設定", 398, 277);
            box.WaitForLog("設定を保存しました。");

            string file = Path.Combine(box.Install, "UserConfig.xml");
            XmlDocument config = new XmlDocument();
            config.Load(file);
            string password = config.DocumentElement["appAccount"].GetAttribute("password");
            Assert.Equal(box.Server.Url, config.DocumentElement["server"].GetAttribute("value"));
            Assert.Equal("demo", config.DocumentElement["appAccount"].GetAttribute("user"));
            // The stored password must differ from the typed text yet decrypt back to it through
            // General.Decrypto.
            Assert.NotEqual("secret2", password);
            Assert.Equal("secret2", General.Decrypto(password));
            Assert.Equal(copy1, config.DocumentElement["share1"].GetAttribute("value"));
            Assert.Equal(copy2, config.DocumentElement["share2"].GetAttribute("value"));
            Assert.Equal("", config.DocumentElement["share3"].GetAttribute("value"));
            Assert.Equal("1", config.DocumentElement["shutDown"].GetAttribute("value"));

            // A byte-for-byte copy is kept so the test can check that cancelling writes nothing.
            string saved = File.ReadAllText(file);
            box.Click(Sandbox.MainWindow, 666, 98);
            box.Click("設定", 200, 24);
            box.Type("End", "/changed");
            box.Click("設定", 493, 277);
            // Cancelling logs nothing the test could wait on, so a fixed second passes before the
            // comparison.
            Thread.Sleep(1000);
            Assert.Equal(saved, File.ReadAllText(file));

            // The server does not know the new password: the next check is refused.
            box.Lorvotra();
            box.WaitForLog("アカウント認証に失敗しました。");
        }
    }

    [Fact]
    public void SettingsChangedOnDiskArePickedUpWithinAMinute()
    {
        using (Sandbox box = new Sandbox())
        {
            box.StartServer();
            box.Config();
            box.Lorvotra();
            box.WaitForLog("すでに最新になっています。");
            string copy = Path.Combine(box.Root, "copy1");
            // Rewritten while LORVOTRA is running, so the program can only see the change through
            // its periodic reload.
            box.Config("<share1 value=\"" + copy + "\"/>");

            // timer1 reloads UserConfig.xml every 60 s; OK then saves what the dialog was given.
            Thread.Sleep(62000);
            box.Click(Sandbox.MainWindow, 666, 98);
            box.Click("設定", 398, 277);
            box.WaitForLog("設定を保存しました。");

            // The save kept the reloaded share1 rather than the settings the program loaded at
            // start.
            Assert.Contains("<share1 value=\"" + copy + "\"", File.ReadAllText(Path.Combine(box.Install, "UserConfig.xml")));
        }
    }
}
