/*
 * A fixed-size dialog collects the install folder and two shortcut choices for the setup program.
 * The text box starts at the caller's default, and Browse can overwrite it from a folder picker.
 * The Install button, which Enter also presses, passes the typed text through
 * WindowsInstall.ProductLocation and then ValidateLocation. Only when both return does it store
 * the result in LocationPath and close the dialog. Cancel, which Escape also presses, closes
 * without setting LocationPath.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JalriNia.Setup
{
    /// <summary>
    /// Asks a first install for its folder and shortcuts. OK is returned only for a location that
    /// WindowsInstall.ValidateLocation accepts; a refused one shows its message here.
    /// </summary>
    internal sealed class InstallLocationWindow : Form
    {
        /// <summary>
        /// The text is read only when Install is pressed, so a path edited after a refusal is
        /// checked afresh on the next press.
        /// </summary>
        private readonly TextBox path;
        private readonly CheckBox desktop;
        private readonly CheckBox programs;
        private readonly Label message;

        internal InstallLocationWindow(string defaultLocation)
        {
            Text = "安装 Take A Walk";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 224);
            BackColor = Color.FromArgb(25, 40, 38);
            ForeColor = Color.FromArgb(211, 227, 212);
            Font = new Font("Microsoft YaHei UI", 9f);

            Label title = new Label { Text = "Take A Walk", ForeColor = Color.FromArgb(246, 222, 164), Bounds = new Rectangle(22, 16, 310, 29) };
            title.Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold);
            Label prompt = new Label { Text = "安装位置：", Bounds = new Rectangle(23, 54, 370, 20) };
            path = new TextBox { Text = defaultLocation, Bounds = new Rectangle(23, 76, 290, 24) };
            Button browse = new Button { Text = "浏览…", Bounds = new Rectangle(321, 75, 76, 26) };
            browse.Click += Browse;
            desktop = new CheckBox { Text = "创建桌面快捷方式", Checked = true, Bounds = new Rectangle(23, 110, 370, 22) };
            programs = new CheckBox { Text = "添加到开始菜单", Checked = true, Bounds = new Rectangle(23, 134, 370, 22) };
            // Stays empty until a refusal, and a later refusal overwrites it.
            message = new Label { ForeColor = Color.FromArgb(246, 222, 164), Bounds = new Rectangle(23, 160, 374, 20) };
            // Unlike cancel, this button has no DialogResult of its own, so a click only runs
            // Install, and the window closes only if Install sets OK.
            Button install = new Button { Text = "安装", Bounds = new Rectangle(237, 186, 76, 28) };
            install.Click += Install;
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(321, 186, 76, 28) };
            AcceptButton = install;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { title, prompt, path, browse, desktop, programs, message, install, cancel });
        }

        /// <summary>
        /// Null until Install succeeds; it then holds what ValidateLocation returned, not the raw
        /// text.
        /// </summary>
        internal string LocationPath { get; private set; }

        internal bool AddDesktop { get { return desktop.Checked; } }

        internal bool AddPrograms { get { return programs.Checked; } }

        private void Browse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = path.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
            }
        }

        private void Install(object sender, EventArgs e)
        {
            try
            {
                // If either call throws, this assignment and the next line are skipped, so
                // LocationPath stays null and the window stays open.
                LocationPath = WindowsInstall.ValidateLocation(WindowsInstall.ProductLocation(path.Text));
                DialogResult = DialogResult.OK;
            }
            catch (Exception error)
            {
                // Only a refused or unreadable location is shown here. Anything else propagates.
                if (!(error is IOException) && !(error is ArgumentException) && !(error is NotSupportedException) && !(error is UnauthorizedAccessException)) throw;
                message.Text = error.Message;
            }
        }
    }
}
