/*
 * Tests the update flow and the Setup program. Site.Web.Publish sets which Setup file and version
 * the site offers, and every test that changes the offer resets it to 4.1.11 in finally. One test
 * runs Setup's verify mode as a child process. Another calls Setup's Main by reflection and drives
 * its window from a timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// The Setup build sits next to the test assembly.
    /// </summary>
    static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");

    static Window SignedIn()
    {
        Window window = new Window();
        window.SignIn("buerger@talviren.example", "buerger2026");
        return window;
    }

    [Fact]
    public void NewerVersionIsDownloadedVerifiedAndStartedAndTheClientCloses()
    {
        string downloaded = Path.Combine(Path.GetTempPath(), "Talviren-Setup-4.1.12.exe");
        // Deletes any earlier download so the byte comparison sees only this run's file.
        File.Delete(downloaded);
        Site.Web.Publish(Setup, "4.1.12");
        try
        {
            using (Window window = new Window())
            {
                // The offer appears in the status right at start, before anyone signs in.
                window.Until(() => window.Status == "Talviren Amt 4.1.12 ist verfügbar · „Updates prüfen“ installiert es.", "update offer");
                window.SignIn("buerger@talviren.example", "buerger2026");
                window.Button("Updates prüfen").PerformClick();
                window.Until(() => window.Form.IsDisposed, "client closing");
            }
            Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(downloaded));
            string started = null;
            // Checks /proc up to 100 times, 100 ms apart (about ten seconds), for a process whose
            // command line names the downloaded file. That process is then killed.
            for (int i = 0; i < 100 && started == null; i++, Thread.Sleep(100))
                started = Directory.GetDirectories("/proc").FirstOrDefault(folder => { try { return File.ReadAllText(folder + "/cmdline").Contains(downloaded); } catch (Exception) { return false; } });
            Assert.NotNull(started);
            Process.GetProcessById(int.Parse(Path.GetFileName(started))).Kill();
        }
        finally { Site.Web.Publish(null, "4.1.11"); }
    }

    [Fact]
    public void CurrentVersionIsSaidAndASetupFailingItsCheckIsNotStarted()
    {
        // A Setup without its payload: the embedded resource renamed in a copy.
        string broken = Path.Combine(Path.GetTempPath(), "broken-setup.exe");
        byte[] bytes = File.ReadAllBytes(Setup);
        // The resource name is found by reading the bytes as ASCII. Offset 25 is its last
        // character, so the copy's name ends in zix instead of zip.
        int at = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("Talviren.Setup.payload.zip");
        bytes[at + 25] = (byte)'x';
        File.WriteAllBytes(broken, bytes);
        using (Window window = SignedIn())
        {
            Assert.Equal("Talviren Amt 4.1.11 ist aktuell.", window.Click("Updates prüfen", "aktuell"));
            Site.Web.Publish(broken, "4.2.0");
            try
            {
                Assert.Contains("4.2.0 ist verfügbar", window.Click("Updates prüfen", "verfügbar"));
                // The next click downloads the broken Setup, which fails its check, and the client
                // stays open.
                Assert.Equal("Das heruntergeladene Setup ist beschädigt. Das Update wurde abgebrochen.", window.Click("Updates prüfen", "beschädigt"));
                Assert.False(window.Form.IsDisposed);
                // A sound Setup, but not the file whose SHA-256 the offer named, is not started.
                Site.Web.Publish(Setup, "4.2.0");
                Assert.Equal("Das heruntergeladene Setup ist beschädigt. Das Update wurde abgebrochen.", window.Click("Updates prüfen", "beschädigt"));
                Assert.False(window.Form.IsDisposed);
            }
            finally { Site.Web.Publish(null, "4.1.11"); }
        }
    }

    [Fact]
    public void SetupVerifyAnswersZeroForItsPayload()
    {
        // The test's own executable is started with Setup's path and --verify. An exit code of 0
        // is the expected answer for an intact payload.
        using (Process verify = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + Setup + "\" --verify") { UseShellExecute = false }))
        {
            verify.WaitForExit();
            Assert.Equal(0, verify.ExitCode);
        }
    }

    [Fact]
    public void SetupInstallExtractsAndReportsThatWindowsPowerShellIsMissing()
    {
        string status = null;
        bool art = false;
        SynchronizationContext before = SynchronizationContext.Current;
        // A Windows Forms synchronization context lets the timer tick while Main runs its message
        // loop on this thread. The previous context is restored afterwards.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 100 };
        watch.Tick += delegate
        {
            // Each tick looks for the Setup window. While it reads ready, the tick records whether
            // the artwork loaded and presses install. Once the button is enabled again, it takes
            // the status line and closes the window, which lets Main return.
            Form setup = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Talviren Amt installieren");
            if (setup == null) return;
            Button install = Window.Within(setup).OfType<Button>().Single();
            // The status line is picked out by its vertical position.
            Label line = Window.Within(setup).OfType<Label>().First(label => label.Location.Y == 202);
            if (line.Text == "Bereit zur Installation") { art = Window.Within(setup).OfType<PictureBox>().Single().Image != null; install.PerformClick(); }
            else if (install.Enabled) { status = line.Text; watch.Stop(); setup.Close(); }
        };
        watch.Start();
        try { Assert.Equal(0, Type.GetType("Setup, Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] })); }
        finally { SynchronizationContext.SetSynchronizationContext(before); }
        Assert.True(art);
        // On a machine without powershell.exe, installing must end with a status that names it.
        Assert.Contains("powershell.exe", status);
    }
}
