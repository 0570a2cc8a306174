/*
 * The main window that Program.Main runs when there are no arguments. The user picks a client
 * edition, the projects folder, a backup folder, whether .epro2 archives are included and the
 * language, then starts a scan or a repair. The batch runs on a worker thread through
 * Program.RunExclusive, so the window stays responsive; each log line is marshalled back to the
 * read-only log box as it comes, and the summary is shown when the batch ends. Every stored choice
 * is saved in Preferences at once. A language change calls L.Use on the UI thread and sets every
 * text again; the worker calls L.Use itself because L.Use changes only the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DorviNix {
    internal sealed class RepairWindow : Form {
        private readonly List<ClientInstall> clients;
        private readonly Preferences preferences;
        private readonly Label clientLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label languageLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label folderLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label backupLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label summary = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly ComboBox clientBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly ComboBox languageBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly TextBox folderBox = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox backupBox = new TextBox { Dock = DockStyle.Fill, Text = RepairEngine.DefaultBackupRoot };
        private readonly TextBox logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        // The command line always enables archives, so the window starts with them included.
        private readonly CheckBox archivesBox = new CheckBox { AutoSize = true, Checked = true };
        private readonly Button browseButton = new Button { AutoSize = true };
        private readonly Button scanButton = new Button { AutoSize = true };
        private readonly Button repairButton = new Button { AutoSize = true };
        private ClientInstall current;
        /// <summary>
        /// Set while the client list is refilled, so the refill is not taken for a user's choice.
        /// </summary>
        private bool filling;

        internal RepairWindow(List<ClientInstall> clients, Preferences preferences) {
            this.clients = clients;
            this.preferences = preferences;
            current = ClientInstall.Preferred(clients, null, preferences.Client);
            ClientSize = new Size(760, 520);
            MinimumSize = new Size(560, 400);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 8, Padding = new Padding(8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int row = 0; row < 7; row++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(clientLabel, 0, 0);
            layout.Controls.Add(clientBox, 1, 0);
            layout.Controls.Add(languageLabel, 0, 1);
            layout.Controls.Add(languageBox, 1, 1);
            layout.Controls.Add(folderLabel, 0, 2);
            layout.Controls.Add(folderBox, 1, 2);
            layout.Controls.Add(browseButton, 2, 2);
            layout.Controls.Add(backupLabel, 0, 3);
            layout.Controls.Add(backupBox, 1, 3);
            layout.Controls.Add(archivesBox, 1, 4);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.Add(scanButton);
            buttons.Controls.Add(repairButton);
            layout.Controls.Add(buttons, 1, 5);
            layout.Controls.Add(summary, 0, 6);
            layout.SetColumnSpan(summary, 3);
            layout.Controls.Add(logBox, 0, 7);
            layout.SetColumnSpan(logBox, 3);
            Controls.Add(layout);
            // Each language is named in its own script, so it can be found whatever is shown.
            languageBox.Items.AddRange(new object[] { "中文", "English" });
            languageBox.SelectedIndex = L.Language == "zh" ? 0 : 1;
            ApplyTexts();
            folderBox.Text = preferences.Folder(current) ?? current.DefaultFolder;
            clientBox.SelectedIndexChanged += ClientChanged;
            languageBox.SelectedIndexChanged += LanguageChanged;
            browseButton.Click += Browse;
            scanButton.Click += (sender, e) => Start(false);
            repairButton.Click += (sender, e) => Start(true);
        }

        /// <summary>
        /// Sets every text of the window in the current language, client names included.
        /// </summary>
        private void ApplyTexts() {
            Text = L.T("SYLEZA 3D 模型引用修复", "SYLEZA 3D Model Reference Repair");
            clientLabel.Text = L.T("客户端", "Client");
            languageLabel.Text = L.T("语言", "Language");
            folderLabel.Text = L.T("工程目录", "Projects folder");
            backupLabel.Text = L.T("备份目录", "Backup folder");
            archivesBox.Text = L.T("包含 .epro2 归档", "Include .epro2 archives");
            browseButton.Text = L.T("浏览…", "Browse…");
            scanButton.Text = L.T("扫描", "Scan");
            repairButton.Text = L.T("修复", "Repair");
            filling = true;
            clientBox.Items.Clear();
            foreach (ClientInstall install in clients) clientBox.Items.Add(install.Name);
            clientBox.SelectedIndex = clients.IndexOf(current);
            filling = false;
        }

        private void ClientChanged(object sender, EventArgs e) {
            if (filling || clientBox.SelectedIndex < 0) return;
            current = clients[clientBox.SelectedIndex];
            preferences.Client = current.Id;
            preferences.Save();
            folderBox.Text = preferences.Folder(current) ?? current.DefaultFolder;
        }

        private void LanguageChanged(object sender, EventArgs e) {
            string language = languageBox.SelectedIndex == 0 ? "zh" : "en";
            L.Use(language);
            preferences.Language = language;
            preferences.Save();
            ApplyTexts();
        }

        private void Browse(object sender, EventArgs e) {
            using (var dialog = new FolderBrowserDialog { SelectedPath = folderBox.Text, Description = L.T("选择工程目录", "Choose the projects folder") }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                folderBox.Text = dialog.SelectedPath;
                preferences.RememberFolder(current, dialog.SelectedPath);
                preferences.Save();
            }
        }

        /// <summary>
        /// Runs one batch off the UI thread; both buttons stay disabled until it ends, and an
        /// exception's message takes the summary's place.
        /// </summary>
        private void Start(bool apply) {
            ClientInstall install = current;
            string root = folderBox.Text.Trim(), backups = backupBox.Text.Trim(), language = L.Language;
            bool archives = archivesBox.Checked;
            preferences.RememberFolder(install, root);
            preferences.Save();
            scanButton.Enabled = repairButton.Enabled = false;
            logBox.Clear();
            summary.Text = L.T("正在运行…", "Running…");
            new Thread(() => {
                L.Use(language);
                string result;
                try {
                    RepairSummary done = Program.RunExclusive(install, clients, root, backups, apply, archives,
                        line => BeginInvoke((Action)(() => logBox.AppendText(line + Environment.NewLine))));
                    result = done.Format(apply);
                    if (done.BackupPath != null) result += "  " + L.F("备份：{0}", "Backup: {0}", done.BackupPath);
                } catch (Exception exception) {
                    result = exception.Message;
                }
                BeginInvoke((Action)(() => {
                    summary.Text = result;
                    scanButton.Enabled = repairButton.Enabled = true;
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
