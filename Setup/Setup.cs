/*
 * Shows a small Windows Forms installer window. Its button extracts an embedded zip payload into a
 * fresh temp folder, runs the bundled PowerShell script from there, and then deletes the folder.
 * Main builds the dialog, and the click handler runs Install on a worker thread, which calls
 * Extract before starting the script. A --verify argument skips the window and only checks that
 * the payload opens and holds three expected entries.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Setup
{
    /// <summary>
    /// The resource name is a fixed prefix plus the given name, so "payload.zip" becomes
    /// "Talviren.Setup.payload.zip".
    /// </summary>
    static Stream Resource(string name) => typeof(Setup).Assembly.GetManifestResourceStream("Talviren.Setup." + name);

    static void Extract(string target)
    {
        using (Stream source = Resource("payload.zip"))
        using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Only flat archives are accepted. An entry whose full name differs from its name
                // sits in a folder, and an empty name marks a directory entry; either one aborts
                // extraction, so every file is written directly into target.
                if (entry.FullName != entry.Name || string.IsNullOrEmpty(entry.Name)) throw new InvalidDataException("Ungültige Installationsdatei.");
                // File.Create overwrites an existing file, so with duplicate names the last
                // entry's contents win.
                using (Stream input = entry.Open()) using (FileStream output = File.Create(Path.Combine(target, entry.Name))) input.CopyTo(output);
            }
        }
    }

    static void Install()
    {
        // A new GUID in "N" format, 32 hex digits without hyphens, gives each run its own folder.
        string target = Path.Combine(Path.GetTempPath(), "Talviren-Setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(target);
        // The finally block removes the folder after success or failure, and delete errors are
        // swallowed so they never replace the install result.
        try
        {
            Extract(target);
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            // The script path is quoted so a temp path with spaces stays one argument.
            string arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(target, "Install-Talviren.ps1") + "\" -Update";
            ProcessStartInfo info = new ProcessStartInfo(powershell, arguments) { WorkingDirectory = target, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Stderr is read to the end before WaitForExit, because waiting first could block
                // once the script fills the pipe. Stdout is not redirected.
                string output = process.StandardError.ReadToEnd(); process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // Known phrases in the script's stderr map to specific messages, and anything
                    // else gets the generic one. The message ends up as the status text in the
                    // window.
                    if (output.Contains("Installation erneut starten")) throw new InvalidOperationException("Bitte Talviren Amt schließen und erneut installieren.");
                    if (output.Contains("neuere Version")) throw new InvalidOperationException("Eine neuere Version ist bereits installiert.");
                    throw new InvalidOperationException("Windows konnte Talviren Amt nicht vollständig installieren.");
                }
            }
        }
        finally { try { Directory.Delete(target, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Returns exit code 0 only if the payload opens and contains all three entries; any
        // exception gives 1.
        if (args.Contains("--verify"))
        {
            try
            {
                using (Stream source = Resource("payload.zip")) using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read))
                    return archive.GetEntry("Talviren-Amt.exe") != null && archive.GetEntry("Install-Talviren.ps1") != null && archive.GetEntry("talviren.ico") != null ? 0 : 1;
            }
            catch { return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using (Form setup = new Form { Text = "Talviren Amt installieren", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(560, 320), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Color.FromArgb(246, 245, 247), Font = new Font("Segoe UI", 10F) })
        using (Stream iconStream = Resource("talviren.ico"))
        using (Icon icon = new Icon(iconStream)) using (Stream logo = Resource("logo.png")) using (Image image = Image.FromStream(logo))
        {
            setup.Icon = icon;
            Panel header = new Panel { Location = new Point(0, 0), Size = new Size(560, 117), BackColor = Color.FromArgb(25, 27, 34) };
            header.Controls.Add(new PictureBox { Location = new Point(24, 22), Size = new Size(70, 70), SizeMode = PictureBoxSizeMode.Zoom, Image = image });
            header.Controls.Add(new Label { Location = new Point(108, 24), AutoSize = true, Text = "Talviren Stadtbüro", Font = new Font("Segoe UI", 22F, FontStyle.Bold), ForeColor = Color.White });
            header.Controls.Add(new Label { Location = new Point(111, 73), AutoSize = true, Text = "Windows-Version 4.1.11", ForeColor = Color.FromArgb(255, 164, 177) });
            setup.Controls.Add(header);
            setup.Controls.Add(new Label { Location = new Point(28, 139), Size = new Size(502, 62), Text = "Installiert das Talviren-Stadtbüro in deinem Windows-Konto und legt eine Verknüpfung im Startmenü an." });
            Label status = new Label { Location = new Point(28, 202), Size = new Size(502, 25), Text = "Bereit zur Installation" };
            setup.Controls.Add(status);
            Button button = new Button { Location = new Point(28, 247), Size = new Size(146, 41), Text = "Installieren", BackColor = Color.FromArgb(155, 30, 48), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            setup.AcceptButton = button; setup.Controls.Add(button);
            // The closing handler and the click handler share this flag. While it is true, closing
            // is cancelled so the window cannot close mid-install.
            bool busy = false;
            setup.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            button.Click += async delegate
            {
                busy = true;
                button.Enabled = false;
                status.Text = "Installation läuft …";
                // busy is cleared before Close because Close raises FormClosing, which would
                // otherwise cancel it. On failure the button is re-enabled so the user can retry.
                try { await Task.Run(Install); busy = false; setup.Close(); }
                catch (Exception failure) { status.Text = failure.Message; button.Enabled = true; }
                finally { busy = false; }
            };
            Application.Run(setup);
        }
        // Returns 0 whenever the window closes, whatever the install outcome.
        return 0;
    }
}
