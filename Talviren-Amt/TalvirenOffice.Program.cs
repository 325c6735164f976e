/*
 * Runs a Windows Forms desktop client that signs in through a pairing the user approves in the
 * browser, then calls the server through the form's Api helper. Login sends only a SHA-256 hash of
 * a random verifier, opens an approval page for the returned request id, and polls with the raw
 * verifier until a token arrives or five minutes pass. BotPanel links bot status, job submission
 * and the maintenance switch to shared controls, and each of its refreshes goes through its load
 * delegate. RequestForm adapts its fields to the selected request kind.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class TalvirenOffice : Form {
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TalvirenOffice(args));
    }

    private async Task Login() {
        // The 32 random bytes become a 64-character lowercase hex verifier. Only its hash goes out
        // at start, and the raw value is sent only when polling.
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        var verifier = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        // Only the byte buffer is cleared. The hex verifier stays in memory because every poll
        // needs it.
        Array.Clear(bytes, 0, bytes.Length);
        string challenge;
        using (var sha = SHA256.Create()) challenge = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).Replace("-", "").ToLowerInvariant();
        // The id must be exactly 32 lowercase hex characters before it goes into the URL and the
        // status text. Any other value aborts the login.
        var start = await Api(FormData("pair_start", "challenge", challenge)); var request = TextOf(start, "id"); if(request.Length!=32||request.Any(ch=>!"0123456789abcdef".Contains(ch))) throw new InvalidOperationException("Ungültige Windows-Anmeldeanfrage.");
        var approval = new Uri(Origin, "index.php?page=desktop-verbinden&vorgang="+request);
        // If the shell launch throws, a modal dialog shows the link so the user can copy it.
        try { Process.Start(new ProcessStartInfo(approval.AbsoluteUri){UseShellExecute=true}); }
        catch { using(var prompt=new Form{Text="Anmeldelink öffnen",ClientSize=new Size(650,120),StartPosition=FormStartPosition.CenterParent}){ prompt.Controls.Add(new TextBox{Text=approval.AbsoluteUri,ReadOnly=true,Dock=DockStyle.Top}); prompt.Controls.Add(new Label{Text="Kopiere den Link in deinen Browser und bestätige anschließend das Konto.",Dock=DockStyle.Bottom,Height=42}); prompt.ShowDialog(this); } }
        // The code shown is the first six characters of the id in upper case, for example
        // "a1b2c3…" becomes "A1B2C3".
        SetStatus("Bestätige im Browser den Code "+request.Substring(0,6).ToUpperInvariant()+" · Anfrage läuft 5 Minuten.");
        DateTime deadline=DateTime.UtcNow.AddMinutes(5);
        // Polls every 2.5 seconds until the deadline, about 120 polls at most, and returns quietly
        // if the form is disposed during a wait.
        while(DateTime.UtcNow<deadline && !IsDisposed) {
            await Task.Delay(2500); if(IsDisposed)return;
            var poll=await Api(FormData("pair_poll","id",request,"verifier",verifier));
            // An empty token means the request is not approved yet.
            var issued=TextOf(poll,"token"); if(issued.Length==0)continue;
            token=issued; page="Übersicht"; await Refresh(); return;
        }
        // Reached only when the five-minute deadline passes without a token.
        throw new InvalidOperationException("Browser-Anmeldung abgelaufen. Starte sie erneut.");
    }

    /// <summary>
    /// All API calls go through owner, so owner and every control must be set before any handler or
    /// LoadStatus runs.
    /// </summary>
    private sealed class BotPanel {
        public Label status;
        public Label updated;
        public ComboBox action;
        public TextBox reason;
        public RecordList list;
        public Label siteStatus;
        public bool maintenance;

        public Button process;

        public Button site;
        public Func<Task> load;

        public TalvirenOffice owner;
        public async Task LoadStatus() {
            var botStatus = await owner.Api(FormData("bot_status"));
            status.Text = TextOf(botStatus, "state");
            var time = TextOf(botStatus, "updated");
            updated.Text = time.Length > 0 ? "Letzter Kontakt · " + time : "Noch kein Kontakt zum Windows-Steuerdienst";
            list.SetRecords(Rows(botStatus, "jobs"));
            process.Enabled = Flag(botStatus, "connected");
            // Remembers the loaded maintenance state so SwitchMaintenance sends the opposite
            // value.
            maintenance = Flag(botStatus, "maintenance");
            siteStatus.Text = maintenance ? "Wartungsmodus aktiv" : "Website öffentlich freigegeben";
            site.Text = maintenance ? "Wartung beenden" : "Wartung aktivieren";
            site.Enabled = true;
        }

        public async void SubmitJob(object sender, EventArgs e) {
            if (string.IsNullOrWhiteSpace(reason.Text)) { owner.SetStatus("Bitte einen Grund angeben."); return; }
            // The operation is chosen by position in the list: 0 is start, 1 is stop, 2 is
            // restart.
            var selected = new[] { "start", "stop", "restart" }[action.SelectedIndex];
            if (MessageBox.Show(owner, action.Text + " bestätigen?", "Talviren · Bot", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The reason is cleared and the panel reloaded only after the job call returns.
            await owner.Run(async () => { var result = await owner.Api(FormData("bot_job", "operation", selected, "reason", reason.Text)); owner.SetStatus(TextOf(result, "message")); reason.Clear(); await load(); });
        }

        public async void Reload(object sender, EventArgs e) { await owner.Run(load); }

        public async Task SwitchMaintenance() {
            // Sends "0" while maintenance is active and "1" otherwise, based on the last loaded
            // state.
            var response = await owner.Api(FormData("owner_maintenance", "enabled", maintenance ? "0" : "1"));
            owner.SetStatus(TextOf(response, "message"));
            await load();
        }

        public async void ToggleSite(object sender, EventArgs e) {
            if (MessageBox.Show(owner, "Den Wartungsmodus der Website ändern?", "Talviren · Website", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            await owner.Run(SwitchMaintenance);
        }

        /// <summary>
        /// Timer refreshes are skipped while owner.preview is set.
        /// </summary>
        public async void RefreshTick(object sender, EventArgs e) { if(!owner.preview)await owner.Run(load); }
    }

    private sealed partial class RequestForm {
        public ComboBox kind;
        public ComboBox purpose;
        public TextBox property;
        public TextBox discord;
        public TextBox reason;
        public Label office;
        public Label details;
        public Action update;
        public RecordList records;
        public TextBox note;
        public Action show;
        public TalvirenOffice owner;
        public void UpdateKind() {
            // Index 3, change of residence, disables purpose. Index 2 routes to the police, and
            // every other kind routes to the citizens' office.
            var changeOfResidence = kind.SelectedIndex == 3;
            purpose.Enabled = !changeOfResidence;
            office.Text = kind.SelectedIndex == 2 ? "Zuständig: Polizei" : "Zuständig: Bürgeramt";
            details.Text = changeOfResidence ? "Gib die neue Immobiliennummer an. Nach der Genehmigung ändert sich dein gemeldeter Wohnsitz." : "Die Sachbearbeitung trägt deinen RP-Namen bei der Ausstellung ein.";
        }

        public void KindChanged(object sender, EventArgs e) { update(); }
    }
}
