/*
 * Puts the current user's mouse-cursor registry settings back and then shows a small confirmation
 * window. At startup Program reads a scheme name from last.txt and calls Core.RestoreBackup. That
 * call writes back the values EnsureBackup saved in backup.txt, or clears the cursor values when
 * no backup exists. It then deletes that scheme entry and tells Windows to reload its cursors.
 * Both backup methods share RootDir, BackupFile and the tab-separated line format. Any exception
 * during restore is shown in a message box instead of the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CursorShop
{
    internal static class Core
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadCursorFromFile(string fileName);
        [DllImport("user32.dll")]
        private static extern bool DestroyCursor(IntPtr hCursor);

        public static string RootDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CursorPacks"); }
        }
        public static string BackupFile { get { return Path.Combine(RootDir, "backup.txt"); } }
        /// <summary>
        /// Cursor value names under Control Panel\Cursors; when no backup exists, each of them is
        /// deleted.
        /// </summary>
        public static readonly string[] Order = new string[] {
            "Arrow","Help","AppStarting","Wait","Crosshair","IBeam",
            "NWPen","No","SizeNS","SizeWE","SizeNWSE","SizeNESW","SizeAll",
            "UpArrow","Hand","Pin","Person"
        };

        public static void Refresh()
        {
            // 0x0057 is SPI_SETCURSORS, which makes Windows reload the system cursors from the
            // registry values just written.
            SystemParametersInfo(0x0057, 0, IntPtr.Zero, 0);
        }

        public static bool CanLoad(string path)
        {
            // A zero handle means the file could not be loaded as a cursor; a good handle is
            // destroyed at once so the check does not leak it.
            IntPtr h = LoadCursorFromFile(path);
            if (h == IntPtr.Zero) return false;
            DestroyCursor(h);
            return true;
        }

        public static void EnsureBackup()
        {
            // The backup is written only once, so later calls keep the earliest captured state
            // instead of overwriting it.
            if (File.Exists(BackupFile)) return;
            Directory.CreateDirectory(RootDir);
            StringBuilder sb = new StringBuilder();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors"))
            {
                if (k != null)
                {
                    foreach (string n in k.GetValueNames())
                    {
                        // Paths are read unexpanded and their kind is recorded, so a value such as
                        // %SystemRoot%\cursors\x.cur goes back as the same ExpandString text.
                        object v = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        bool exp = k.GetValueKind(n) == RegistryValueKind.ExpandString;
                        // Each line is name, tab, value, tab, then E for ExpandString or S
                        // otherwise.
                        sb.AppendLine(n + "\t" + (v == null ? "" : v.ToString()) + "\t" + (exp ? "E" : "S"));
                    }
                    // default scheme name
                    object d = k.GetValue("");
                    // The key's default value is stored under the pseudo-name "(default)" so the
                    // restore loop can tell it apart from named values.
                    sb.AppendLine("(default)\t" + (d == null ? "" : d.ToString()) + "\tS");
                }
            }
            File.WriteAllText(BackupFile, sb.ToString(), Encoding.UTF8);
        }

        public static void RestoreBackup(string schemeName)
        {
            if (File.Exists(BackupFile))
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Control Panel\Cursors"))
                {
                    foreach (string line in File.ReadAllLines(BackupFile, Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        // Skips blank lines and any line with an empty name, such as the default
                        // value if GetValueNames listed it; that value travels on the "(default)"
                        // line instead.
                        if (f.Length < 2 || f[0].Length == 0) continue;
                        string n = f[0], v = f[1];
                        bool exp = f.Length > 2 && f[2] == "E";
                        // A value saved as empty is deleted rather than written back as an empty
                        // string.
                        if (n == "(default)")
                            k.SetValue("", v, RegistryValueKind.String);
                        else if (v.Length == 0)
                            k.DeleteValue(n, false);
                        else
                            k.SetValue(n, v, exp ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                    }
                }
            }
            else
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Control Panel\Cursors"))
                {
                    // Without a backup, every listed cursor value is deleted so Windows falls back
                    // to its built-in cursors.
                    foreach (string name in Order) k.DeleteValue(name, false);
                    k.DeleteValue("precisionhair", false);
                    k.SetValue("", "Windows 默认", RegistryValueKind.String);
                }
            }
            // remove our scheme entry
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors\Schemes", true))
            {
                // An empty name, as when last.txt is missing, skips the deletion.
                if (k != null) { if (schemeName.Length > 0) k.DeleteValue(schemeName, false); }
            }
            // Runs after every registry change so all of them take effect together.
            Refresh();
        }

        public static Color Accent(string hex)
        {
            // FromHtml throws on text it cannot parse; the catch turns that into near-black.
            try { return ColorTranslator.FromHtml(hex); }
            catch { return Color.FromArgb(20, 20, 20); }
        }
    }

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                string name = "";
                string last = Path.Combine(Core.RootDir, "last.txt");
                // Without last.txt the name stays empty and no scheme entry is removed.
                if (File.Exists(last)) name = File.ReadAllText(last).Trim();
                // The restore runs before any UI is built, so the form appears only if it
                // succeeded.
                Core.RestoreBackup(name);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new RestoreForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("还原失败：\n\n" + ex.Message, "恢复系统默认指针", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    internal sealed class RestoreForm : Form
    {
        public RestoreForm()
        {
            Text = "恢复系统默认指针";
            ClientSize = new Size(400, 158);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;

            Panel bar = new Panel(); bar.Dock = DockStyle.Top; bar.Height = 6; bar.BackColor = Color.FromArgb(24, 24, 27);
            Controls.Add(bar);

            Label l1 = new Label();
            l1.Text = "已恢复";
            l1.Font = new Font("Microsoft YaHei", 17f, FontStyle.Bold);
            l1.ForeColor = Color.FromArgb(24, 24, 27);
            l1.AutoSize = true; l1.Location = new Point(24, 34);
            Controls.Add(l1);

            Label l2 = new Label();
            l2.Text = "指针已还原成切换前的样子（没有备份时回到 Windows 默认）。";
            l2.ForeColor = Color.FromArgb(120, 116, 108);
            l2.AutoSize = true; l2.Location = new Point(26, 78);
            Controls.Add(l2);

            Button ok = new Button();
            ok.Text = "完成";
            ok.FlatStyle = FlatStyle.System;
            ok.Size = new Size(96, 32);
            ok.Location = new Point(280, 112);
            ok.Click += delegate { Close(); };
            Controls.Add(ok);
            // Enter and Esc both close the window through the same button.
            AcceptButton = ok; CancelButton = ok;
        }
    }
}
