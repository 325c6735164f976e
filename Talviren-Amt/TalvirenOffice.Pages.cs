/*
 * Builds the sign-in, overview, control-center, application and document views of the city office
 * window, each filling the body panel it receives with controls made by shared helpers and with
 * data from the shared `model` dictionary. Server work goes through CallAction, which wraps Api
 * with an action name and positional values. A successful sign-in stores `token`, sets `page` to
 * the overview and refreshes. Route buttons change `page` and re-render, while submit buttons call
 * the server, report through SetStatus and then navigate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class TalvirenOffice : Form
{
    // -- Login -----------------------------------------------------------

    // Sign-in view
    void Login(TableLayoutPanel body)
    {
        // Two-column shell split 42/58, with the branding panel on the left and the sign-in form
        // on the right.
        var shell = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0), BackColor = PanelColor };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        var side = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, Padding = new Padding(29, 33, 23, 29), Margin = Padding.Empty, BackColor = Side };
        side.Controls.Add(Logo(96));
        side.Controls.Add(LabelText("TALVIREN", 25, Color.White, true));
        side.Controls.Add(LabelText("STADTBÜRO", 12, Color.FromArgb(255, 154, 166), true));
        var copy = LabelText("Bürgeramt, RP-Ausweise und Leitstelle für beide EH-Server.", 11, QuietInk, false);
        // A maximum width of 265 with height 0 makes the label wrap at 265 pixels and grow
        // downwards instead of widening the side panel.
        copy.MaximumSize = new Size(265, 0);
        side.Controls.Add(copy);
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, Padding = new Padding(34, 32, 28, 30), Margin = Padding.Empty, BackColor = PanelColor };
        form.Controls.Add(LabelText("Anmelden", 28, Ink, true));
        form.Controls.Add(LabelText("Melde dich mit deinem Talviren-Konto an.", 11, Muted, false));
        var email = Input(form, "E-Mail-Adresse", false, false);
        var password = Input(form, "Passwort", true, false);
        foreach (var field in new TextBox[] { email, password })
        {
            field.Width = 285;
            field.Font = new Font("Segoe UI", 12f);
        }
        var remember = new CheckBox { Text = "Zugangsdaten auf diesem Gerät speichern", AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
        // Stored credentials are never read in preview mode, and they are used only when exactly
        // two entries come back, email first and password second; otherwise both fields stay empty
        // and the box stays unchecked.
        var saved = preview ? null : StoredCredentials();
        if (saved != null && saved.Length == 2)
        {
            email.Text = saved[0];
            password.Text = saved[1];
            remember.Checked = true;
        }
        // Unchecking deletes the stored credentials at once, except in preview mode. Checking
        // stores nothing here: saving happens in CallAction after a successful "register" call
        // whose third value is "1".
        remember.CheckedChanged += delegate { if (!remember.Checked && !preview) ClearCredentials(); };
        form.Controls.Add(remember);
        shell.Controls.Add(side, 0, 0);
        shell.Controls.Add(form, 1, 0);
        body.Controls.Add(shell);
        // The sign-in request runs on a thread-pool task so the window stays responsive. The
        // continuation is scheduled on the UI synchronization context so AuthResult can touch
        // controls, and the InvokeRequired check marshals to the UI thread if needed. The value
        // order email, password, remember flag must match the indexes CallAction reads.
        var accept = ActionButton("Anmelden", delegate { Task.Run(delegate { return CallAction("register", new object[]{ email.Text, password.Text, remember.Checked ? "1" : "0" }, false); }).ContinueWith(delegate(Task<Dictionary<string, object>> signIn) { if (InvokeRequired) Invoke(new Action(delegate { AuthResult(signIn); })); else AuthResult(signIn); }, TaskScheduler.FromCurrentSynchronizationContext()); }, true);
        form.Controls.Add(accept);
        form.Controls.Add(ActionButton("Im Browser anmelden (Discord oder Passwort)", async delegate { await Run(Login); }, false));
        form.Controls.Add(ActionButton("Passwort vergessen?", delegate { OpenWebsite("passwort-vergessen"); }, false));
        // Enter triggers sign-in while this view is shown; Overview resets AcceptButton to null so
        // Enter does nothing there.
        AcceptButton = accept;
    }

    // Website call by action name and positional values; auth is false for the sign-in itself, which runs on a worker thread.
    async Task<Dictionary<string, object>> CallAction(string action, object[] values, bool auth)
    {
        // The request body always carries the action name and the positional values array; `auth`
        // is passed straight to Api.
        var result = await Api(new Dictionary<string, object> { { "action", action }, { "values", values } }, auth);
        // The await throws when Api fails, so credentials are saved only after a successful call.
        // For example, values {"a@b", "pw", "1"} on "register" store a@b and pw, while "0" or any
        // other action stores nothing.
        if (action == "register" && Convert.ToString(values[2]) == "1") RememberCredentials(Convert.ToString(values[0]), Convert.ToString(values[1]), true);
        return result;
    }

    /// <summary>
    /// Completes sign-in on the UI thread. A faulted or canceled task sets a status message and
    /// leaves `token` and `page` unchanged; otherwise the token is stored and the overview is
    /// loaded.
    /// </summary>
    void AuthResult(Task<Dictionary<string, object>> result)
    {
        if (result.IsFaulted || result.IsCanceled)
        {
            // A canceled task has no exception, so `error` stays null and the generic message is
            // shown.
            var error = result.Exception == null ? null : result.Exception.GetBaseException();
            // Only an InvalidOperationException has its own message shown; every other exception
            // gets the generic connection message.
            SetStatus(error is InvalidOperationException ? error.Message : "Verbindung fehlgeschlagen. Bitte versuche es erneut.");
            return;
        }
        token = TextOf(result.Result, "token");
        page = "Übersicht";
        // Run is not awaited here, so AuthResult returns before the refresh finishes.
        Run(Refresh);
    }

    // --login CODE: redeems the website's one-time code for a session.
    async Task ConsumeLoginCodeAsync(string[] arguments)
    {
        // The code is the argument right after "--login". For ["--login", "abc"], `at` is 0 and
        // "abc" is sent; if "--login" is absent or is the last argument, the method returns
        // without contacting the server.
        var at = Array.IndexOf(arguments, "--login");
        if (at < 0 || at + 1 >= arguments.Length) return;
        await Run(async delegate
        {
            // The code is sent as a "login_code" form request, and the returned token replaces any
            // current one before the overview is refreshed.
            token = TextOf(await Api(FormData("login_code", "code", arguments[at + 1])), "token");
            page = "Übersicht";
            await Refresh();
        });
    }

    void OpenWebsite(string pageName)
    {
        try
        {
            // The page name is appended to index.php relative to Origin. UseShellExecute hands the
            // URL to the system's default browser.
            Process.Start(new ProcessStartInfo(new Uri(Origin, "index.php?page=" + pageName).AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Any failure to start the browser is swallowed and shown only as a status message.
            SetStatus("Die Talviren-Website konnte nicht geöffnet werden.");
        }
    }

    /// <summary>
    /// Builds a full-width, left-aligned menu button that sets `page` to `route` and re-renders,
    /// without any server call.
    /// </summary>
    Button DashboardRoute(string label, string route)
    {
        var button = ActionButton(label, delegate { page = route; Render(); }, false);
        button.Dock = DockStyle.Top;
        button.TextAlign = ContentAlignment.MiddleLeft;
        return button;
    }

    // -- Overview ---------------------------------------------------------

    // Dashboard overview
    void Overview(TableLayoutPanel body)
    {
        AcceptButton = null;
        // `account` provides the name, role and property shown below.
        var account = Obj(Val(model, "account"));
        Header(body, "Stadtbüro", "Angemeldet als " + TextOf(account, "name") + " · " + TextOf(account, "role"));
        var stats = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 0, 0, 13) };
        for (int c = 0; c < 3; c++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        Stat(stats, "Eigene Anträge", Rows(model, "requests").Length, 0);
        Stat(stats, "Eigene Ausweise", Rows(model, "documents").Length, 1);
        // `can_review` chooses both the label and the list counted in the third tile: the "queue"
        // rows for reviewers and the "calls" rows for everyone else.
        Stat(stats, Flag(model, "can_review") ? "Offene Amtsanträge" : "Einsatzaufträge", Rows(model, Flag(model, "can_review") ? "queue" : "calls").Length, 2);
        body.Controls.Add(stats);
        var split = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
        var taskColumn = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0, 0, 9, 0) };
        var operationsColumn = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0) };
        var service = Card(taskColumn, "Bürgerdienste");
        service.Controls.Add(DashboardRoute("Antrag oder Ummeldung einreichen", "Anträge"));
        service.Controls.Add(DashboardRoute("Ausweise und Prüfcodes öffnen", "Meine Ausweise"));
        var property = TextOf(account, "property");
        // An empty property value shows the "no residence" text instead of a property number.
        service.Controls.Add(LabelText(property.Length > 0 ? "Gemeldete RP-Immobilie " + property : "Kein RP-Wohnsitz hinterlegt.", 10, Muted, false));
        service.Controls.Add(ActionButton("Immobilienverzeichnis auf der Website", delegate { OpenWebsite("buergeramt"); }, false));
        var operations = Card(operationsColumn, "Einsatz und Amt");
        operations.Controls.Add(DashboardRoute("Leitstelle · EH-Server 1 und 2", "Leitstelle"));
        // These route buttons appear only when the matching flag in `model` is set, so users
        // without the flag get no entry point to those pages from this view.
        if (Flag(model, "can_review"))
        {
            operations.Controls.Add(DashboardRoute("Offene Anträge bearbeiten", "Amtsleitung"));
            operations.Controls.Add(DashboardRoute("Bürgerakte suchen", "Aktenregister"));
        }
        if (Flag(model, "can_seize"))
        {
            operations.Controls.Add(DashboardRoute("Polizeikontrolle öffnen", "Polizeikontrolle"));
        }
        if (Flag(model, "can_control_bot"))
        {
            operations.Controls.Add(DashboardRoute("Control Center · Bot und Website", "Control Center"));
        }
        split.Controls.Add(taskColumn, 0, 0);
        split.Controls.Add(operationsColumn, 1, 0);
        body.Controls.Add(split);
        var requests = Card(body, "Zuletzt eingereichte Anträge");
        // Shows at most the first four requests in the order `model` holds them.
        var recent = Rows(model, "requests").Take(4).ToArray();
        if (recent.Length == 0) requests.Controls.Add(LabelText("Du hast noch keine Anträge gestellt.", 10, Muted, false));
        else Cards(requests, recent, new[] { "type", "status_label", "created_at" }, new[] { "Antrag", "Bearbeitung", "Eingereicht" });
    }

    // -- Owner console ----------------------------------------------------

    // Server console
    void OwnerConsole(TableLayoutPanel body)
    {
        // Bot status, order history and maintenance state are fetched only by the local `load`
        // routine. Both action buttons stay disabled until one load has succeeded.
        Header(body, "Control Center", "Bot-Steuerung und Website-Wartung");
        var bot = Card(body, "Discord-Bot");
        var botState = LabelText("Status noch nicht abgerufen.", 12, Ink, true);
        bot.Controls.Add(botState);
        var botUpdated = LabelText("", 10, Muted, false);
        bot.Controls.Add(botUpdated);
        // The index of this list is mapped to "start", "stop" or "restart" when an order is sent.
        var operation = Select(bot, "Prozessaktion", new[] { "Starten", "Stoppen", "Neustarten" });
        var reason = Input(bot, "Grund für den Auftrag", false, true);
        reason.MaxLength = 500;
        var history = Card(body, "Letzte Bot-Aufträge");
        // Starts empty and is filled by `load` from the "orders" rows of the bot status.
        var botList = Cards(history, new Dictionary<string, object>[0], new[] { "operation_label", "status_label", "reason", "created_at", "result" }, new[] { "Aktion", "Status", "Grund", "Zeitpunkt", "Ergebnis" });
        var website = Card(body, "Website");
        var siteState = LabelText("", 10, Muted, false);
        website.Controls.Add(siteState);
        // `busy` is captured by `load` so a second refresh started while one is running returns at
        // once instead of overlapping.
        bool busy = false;
        // Declared before `load` so the delegate can enable the buttons, which are only created
        // afterwards.
        Button process = null, site = null;
        Func<Task> load = async delegate
        {
            if (busy) return;
            busy = true;
            try
            {
                var botStatus = await CallAction("bot_status", new object[0], true);
                // The status is kept in `model` so the maintenance button can read the last known
                // `site_maintenance` value.
                model["bot_status"] = botStatus;
                botState.Text = ("Prozess: " + (Flag(botStatus, "process_running") ? "wird ausgeführt" : "nicht ausgeführt") + "   ·   Task: " + (Flag(botStatus, "task_running") ? "wird ausgeführt" : "nicht ausgeführt") + "   ·   Website: " + (Flag(botStatus, "site_maintenance") ? "Wartung aktiv" : "aktiv"));
                botUpdated.Text = "Aufträge über die Website · Aktualisiert: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                botList.SetRecords(Rows(botStatus, "orders"));
                siteState.Text = "Routineaktuelle Wartung ohne Datenbearbeitung.";
                // The null checks cover a load that finishes before the buttons are assigned.
                if (process != null) process.Enabled = true;
                if (site != null) site.Enabled = true;
            }
            catch
            {
                // Any failure clears the order list but leaves the buttons enabled or disabled as
                // they were.
                botState.Text = "Der Bot antwortet gerade nicht.";
                siteState.Text = "Der Website-Status ist nicht erreichbar.";
                botList.SetRecords(new Dictionary<string, object>[0]);
            }
            finally
            {
                busy = false;
            }
        };
        process = ActionButton("Auftrag senden", async delegate
        {
            // An empty or blank reason makes the button return silently, and the order is sent
            // only after the user confirms with Yes.
            if (String.IsNullOrWhiteSpace(reason.Text) || MessageBox.Show("Den Auftrag an den Serverbot senden?", "Auftrag senden", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Index 1 sends "stop", index 2 "restart", and any other index, including 0 or no
                // selection, sends "start". The reason is trimmed before sending.
                await CallAction("bot_order", new object[] { operation.SelectedIndex == 1 ? "stop" : (operation.SelectedIndex == 2 ? "restart" : "start"), reason.Text.Trim() }, true);
                SetStatus("Der Auftrag wurde im Stadtbüro erfasst. Der Status unter Control Center aktualisiert sich nach Abschluss.");
                reason.Clear();
                Navigate("Control Center");
            }
            catch (Exception error) { SetStatus(error.Message); }
        }, true);
        process.Enabled = false;
        bot.Controls.Add(process);
        bot.Controls.Add(ActionButton("Status aktualisieren", async delegate { await load(); }, false));
        site = ActionButton("Wartungsmodus", async delegate
        {
            // The target state is the opposite of the last loaded `site_maintenance` value, so
            // maintenance is enabled if it was off and disabled if it was on.
            var maintenance = !Flag(Obj(Val(model, "bot_status")), "site_maintenance");
            if (MessageBox.Show((maintenance ? "Die Website in den Wartungsmodus versetzen?" : "Die Website für Besucher wieder freigeben?"), "Wartungsmodus", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // The first value is "1" to enable and "0" to disable; the second value is always
                // an empty string.
                await CallAction("maintenance", new object[] { maintenance ? "1" : "0", "" }, true);
                SetStatus(maintenance ? "Der Wartungsmodus wurde aktiviert." : "Der Wartungsmodus wurde deaktiviert.");
                Navigate("Control Center");
            }
            catch (Exception error) { SetStatus(error.Message); }
        }, false);
        site.Enabled = false;
        website.Controls.Add(site);
        // The first load starts once the body panel's window handle exists, so the labels it
        // updates are already on screen.
        body.HandleCreated += async delegate { await load(); };
    }

    // -- Small helpers ------------------------------------------------

    static void Stat(TableLayoutPanel host, string label, int count, int column)
    {
        // One statistic tile: the count in large accent text above its label, placed in the given
        // column of the host's first row.
        var panel = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, BackColor = PanelColor, Padding = new Padding(12), Margin = new Padding(0, 0, 8, 0) };
        panel.Controls.Add(LabelText(count.ToString(), 23, Accent, true));
        panel.Controls.Add(LabelText(label, 10, Ink, false));
        host.Controls.Add(panel, column, 0);
    }

    /// <summary>
    /// `fields` and `headings` are paired by position, so the first heading labels the first field.
    /// The list is filled before it is added and is returned so callers can later call SetRecords
    /// or read the selection.
    /// </summary>
    static RecordList Cards(TableLayoutPanel host, Dictionary<string, object>[] rows, string[] fields, string[] headings)
    {
        RecordList list = new RecordList(fields, headings);
        list.SetRecords(rows);
        host.Controls.Add(list);
        return list;
    }

    // Currently selected data row from a RecordList.
    static Dictionary<string, object> Selected(RecordList list)
    {
        // Callers treat a null result as no selection.
        return list.Selected;
    }

    // -- Applications -----------------------------------------------------

    // Applications view
    void Applications(TableLayoutPanel body)
    {
        Header(body, "Antragsstelle", "RP-Dokumente beantragen oder deinen Wohnsitz ummelden.");
        var shell = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0, 0, 10, 0) };
        var guide = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = Padding.Empty };
        shell.Controls.Add(form, 0, 0);
        shell.Controls.Add(guide, 1, 0);
        body.Controls.Add(shell);
        var apply = Card(form, "Neuen RP-Antrag stellen");
        // The index in this array is used both for display and for the value sent with the
        // request; index 3 is the change of residence.
        var kindNames = new[] { "Personalausweis", "Führerschein", "RP-Waffenschein", "Wohnsitz ummelden", "Personenbeförderungsschein" };
        var kind = Select(apply, "Antragsart", kindNames);
        var purpose = Select(apply, "Anlass", new[] { "Erstausstellung", "Verlängerung", "Ersatz" });
        var property = Input(apply, "RP-Immobiliennummer (01 bis 46)", false, false);
        // Two characters fit the 01 to 46 range in the label; the number itself is not checked
        // here.
        property.MaxLength = 2;
        var discord = Input(apply, "Deine Discord-ID", false, false);
        discord.MaxLength = 20;
        // A Discord ID already stored on the account is filled in and locked against editing.
        var known = TextOf(Obj(Val(model, "account")), "discord_id");
        if (known.Length > 0)
        {
            discord.Text = known;
            discord.ReadOnly = true;
        }
        var note = Input(apply, "Angaben zur Bearbeitung", false, true);
        note.MaxLength = 750;
        foreach (Control field in new Control[] { kind, purpose, property, discord, note })
        {
            field.Width = 240;
            field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        }
        var handling = Card(guide, "So wird der Antrag bearbeitet");
        var office = LabelText("", 10, Muted, false);
        handling.Controls.Add(office);
        var details = LabelText("", 10, Muted, false);
        details.MaximumSize = new Size(300, 0);
        handling.Controls.Add(details);
        Action update = delegate
        {
            // The property field is enabled only for a change of residence, and the guide text
            // switches between the two responsible offices.
            bool changeOfResidence = kind.SelectedIndex == 3;
            property.Enabled = changeOfResidence;
            office.Text = changeOfResidence ? "Zuständigkeit: Jobcenter" : "Zuständigkeit: Führerscheinstelle";
            details.Text = changeOfResidence
                ? "Die RP-Immobilie wird nach der Genehmigung zur Hauptwohnung in Ihrem Talviren-Konto und im Stadtbüro hinterlegt."
                : "Nach der Genehmigung erscheint der Ausweis mit Gültigkeit, Ausstellungsdatum und einem öffentlichen Prüfcode im Stadtbüro.";
        };
        kind.SelectedIndexChanged += delegate { update(); };
        // Preview mode selects the second kind and fills a sample ID before the first update, so
        // the guide matches.
        if (preview) { kind.SelectedIndex = 1; discord.Text = "123456789012345678"; }
        update();
        apply.Controls.Add(ActionButton("Antrag einreichen", async delegate
        {
            try
            {
                // The property text is sent whatever kind is selected, even when the field is
                // disabled.
                await CallAction("request", new object[] { kindNames[kind.SelectedIndex], purpose.Text, property.Text, discord.Text, note.Text }, true);
                SetStatus("Antrag wurde eingereicht. Der Status erscheint nach dem Bearbeiten hier im Stadtbüro.");
                // After success the fields are cleared and the Discord field is locked again if
                // the account has a known ID.
                discord.Clear(); discord.ReadOnly = known.Length > 0; property.Clear(); note.Clear();
                Navigate("Anträge");
            }
            catch (Exception error) { SetStatus(error.Message); }
        }, true));

        var records = Card(body, "Meine Anträge");
        var list = Cards(records, Rows(model, "requests"), new[] { "type", "created_at", "status_label", "decision_note" }, new[] { "Dokument", "Eingereicht", "Status", "Rückmeldung" });
        var detail = new TextBox { Multiline = true, ReadOnly = true, Height = 55, Dock = DockStyle.Top, BackColor = Wash, ForeColor = Ink, BorderStyle = BorderStyle.None, AccessibleName = "Rückmeldung zum ausgewählten Antrag", ScrollBars = ScrollBars.Vertical };
        records.Controls.Add(detail);
        // Three cases: no selection, a selected request with an empty decision note, and a request
        // with a note, which is shown in full.
        Action show = delegate { var row = Selected(list); detail.Text = row == null ? "Wähle einen Antrag, um die Rückmeldung der Bürgerdienste zu sehen." : (TextOf(row, "decision_note") == "" ? "Für diesen Antrag liegt noch keine Rückmeldung vor." : TextOf(row, "decision_note")); };
        list.SelectionChanged += delegate { show(); };
        show();
    }

    // -- Documents --------------------------------------------------------

    // Documents view
    void Documents(TableLayoutPanel body)
    {
        Header(body, "Meine RP-Ausweise", "Gültigkeit, Ausstellungsdatum und Prüfcode aus dem Website-Register.");
        var card = Card(body, "Deine Dokumente");
        var grid = Cards(card, Rows(model, "documents"), new[] { "type", "character", "property", "classes", "issued", "valid", "code" }, new[] { "Dokument", "RP-Name", "Immobilie", "Klassen", "Ausgestellt", "Status", "Prüfcode" });
        card.Controls.Add(ActionButton("Als PNG anzeigen", delegate
        {
            var row = Selected(grid);
            // Without a selected row the button does nothing and sets no status.
            if (row != null) ShowDocumentPng(row);
        }, true));
        card.Controls.Add(ActionButton("Prüfcode kopieren", delegate
        {
            // An empty code only sets a status message and nothing is copied.
            var code = TextOf(Selected(grid), "code");
            if (code.Length == 0) SetStatus("Kein gültiger Prüfcode ausgewählt.");
            else
            {
                // Clipboard access can fail when another program holds the clipboard; the failure
                // is caught and shown as a status message.
                try { Clipboard.SetText(code); SetStatus("Prüfcode kopiert."); }
                catch { SetStatus("Zwischenablage konnte nicht geöffnet werden."); }
            }
        }, false));
    }
}
