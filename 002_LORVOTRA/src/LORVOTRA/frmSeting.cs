/*
 * Settings dialog that fills its controls from UserConfig when it loads. On OK it writes the
 * values back, saves the file and closes with DialogResult.OK, while Cancel closes without writing
 * anything.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace LORVOTRA
{
    public partial class frmSeting : Form
    {
        public frmSeting()
        {
            this.InitializeComponent();
        }

        private void frmSeting_Load(object sender, EventArgs e)
        {
            this.txtServer.Text = UserConfig.Get("server", "value");
            this.txtUser.Text = UserConfig.Get("appAccount", "user");
            this.txtPassword.Text = General.Decrypto(UserConfig.Get("appAccount", "password"));
            this.txtShare.Text = UserConfig.Get("share", "value");
            // Copy destinations live in share1 to share10, and reading stops at the first empty
            // one.
            for (int i = 1; i <= 10; i++)
            {
                string share = UserConfig.Get("share" + i, "value");
                if (string.IsNullOrEmpty(share)) { break; }
                this.txtShares.AppendText(share + Environment.NewLine);
            }
            this.chkShutDown.Checked = UserConfig.Get("shutDown", "value") == "1";
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            UserConfig.Set("server", "value", this.txtServer.Text.Trim());
            UserConfig.Set("appAccount", "user", this.txtUser.Text.Trim());
            // Stored through General.Encrypto, to match the General.Decrypto used when the form
            // loads.
            UserConfig.Set("appAccount", "password", General.Encrypto(this.txtPassword.Text));
            UserConfig.Set("share", "value", this.txtShare.Text.Trim());
            // Lines are trimmed and blank lines dropped; example: three lines set share1 to share3
            // and write "" to share4 to share10 so removed entries do not linger, and any lines
            // after the tenth are dropped.
            string[] shares = this.txtShares.Lines.Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            for (int i = 1; i <= 10; i++)
            {
                UserConfig.Set("share" + i, "value", i <= shares.Length ? shares[i - 1] : "");
            }
            UserConfig.Set("shutDown", "value", this.chkShutDown.Checked ? "1" : "0");
            UserConfig.Save();
            LogisTrac.WriteLog("設定を保存しました。");
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
