/*
 * Builds the main desktop window: a dark navigation rail, a toolbar with sync and logout buttons,
 * a scrolling content area and a status line, and it swaps the page in the content area whenever
 * the page name or the account model changes. Render is the central step. It disposes the previous
 * page, sets toolbar and rail visibility from the model's permission flags, and calls the builder
 * for the chosen page, falling back to the overview. The model is a loosely typed dictionary tree,
 * read through small helpers that turn missing or mistyped values into empty results. Timers
 * refresh data every minute while signed in and look for a newer desktop version every half hour.
 * An offered update is checked against its SHA-256 hash and by the downloaded setup itself before
 * it is started, and closing the window while signed in logs out first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed partial class TalvirenOffice : Form
{
    /// <summary>
    /// Shared palette; NavigationItem and the page builders read these directly, so they must be
    /// set before any control is created, which the static constructor does.
    /// </summary>
    static readonly Color Ink, Muted, Accent, Red, Canvas, Side, PanelColor, Border, QuietInk, Wash;
    static readonly Version VersionNumber;
    static readonly Uri Origin;
    static readonly HttpClient Http;
    static readonly JavaScriptSerializer Json;
    /// <summary>
    /// Set together with offeredVersion by UpdateAsync and read by ApplyUpdateAsync; until a newer
    /// version has been seen, all three stay null.
    /// </summary>
    Uri offeredSetup;
    string offeredSetupHash;

    static TalvirenOffice()
    {
        Ink = Color.FromArgb(25, 27, 34); Muted = Color.FromArgb(159, 157, 174); Accent = ColorTranslator.FromHtml("#ec506a"); Red = Color.FromArgb(155, 30, 48);
        Canvas = Color.FromArgb(246, 245, 247); Side = Color.FromArgb(25, 27, 34); PanelColor = Color.FromArgb(250, 248, 250); Border = Color.FromArgb(226, 233, 243);
        QuietInk = Color.FromArgb(201, 210, 229); Wash = ColorTranslator.FromHtml("#eef3f8");
        VersionNumber = typeof(TalvirenOffice).Assembly.GetName().Version;
        // The TALVIREN_ORIGIN environment variable overrides the built-in server base; offered
        // setup paths are resolved against this base.
        Origin = new Uri(Environment.GetEnvironmentVariable("TALVIREN_ORIGIN") ?? "https://server.example/");
        Http = new HttpClient();
        Json = new JavaScriptSerializer();
    }
    /// <summary>
    /// Keyed by page name, so UpdateToolbar can show, hide and highlight each entry by the same
    /// string that Render compares against page.
    /// </summary>
    readonly Dictionary<string, NavigationItem> nav = new Dictionary<string, NavigationItem>();
    readonly Panel content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true };
    readonly Label title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    readonly Label state = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    readonly Button sync, logout;
    Dictionary<string, object> model;
    /// <summary>
    /// A null token means signed out; the refresh timer, the toolbar buttons and OnClosing all test
    /// it.
    /// </summary>
    string token, page = "Übersicht";
    bool busy, updateBusy;
    Version offeredVersion;
    /// <summary>
    /// 1,800,000 ms is 30 minutes between automatic update checks.
    /// </summary>
    readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 1800000 };
    readonly string[] args;
    readonly bool preview;
    bool closingAfterLogout;
    Label workGroup;
    ColumnStyle railWidth;
    Panel navigationRail;
    /// <summary>
    /// 60,000 ms, so a signed-in, idle window reloads its data once a minute.
    /// </summary>
    readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 60000 };

    public TalvirenOffice(string[] arguments)
    {
        args = arguments;
        // Preview needs at least two arguments, with "--preview" first; the optional third
        // argument picks the starting screen.
        preview = args.Length >= 2 && args[0] == "--preview";
        Text = "Talviren · Bürgeramt und Leitstelle";
        using (var resource = BrandResource("talviren.ico"))
        using (var shield = new Icon(resource))
        {
            // The clone keeps its own data, so the window icon stays valid after the using blocks
            // dispose the source icon and resource stream.
            Icon = (Icon)shield.Clone();
        }
        ShowIcon = true;
        ClientSize = new Size(1260, 790);
        MinimumSize = new Size(870, 620);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10);
        BackColor = Canvas;
        ForeColor = Ink;

        // Two columns, the rail and the main area, by three rows: a 64-pixel toolbar, the content
        // that fills the rest, and a 38-pixel status line.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 2, RowCount = 3 };
        // Kept in a field so Render can collapse the rail column to zero width while no one is
        // signed in.
        railWidth = new ColumnStyle(SizeType.Absolute, 260); shell.ColumnStyles.Add(railWidth);
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

        var rail = new Panel { Dock = DockStyle.Fill, BackColor = Side, Margin = Padding.Empty, Padding = new Padding(17, 15, 17, 14) };
        navigationRail = rail;
        var railLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        railLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        railLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        railLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        var brand = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(3, 5, 0, 8), Margin = Padding.Empty };
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66));
        brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        brand.Controls.Add(Logo(55), 0, 0);
        var wordmark = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 5, 0, 0) };
        wordmark.Controls.Add(LabelText("TALVIREN", 17, QuietInk, true));
        var service = LabelText("STADTBÜRO", 8, Color.FromArgb(255, 132, 147), true);
        service.Margin = new Padding(0, 0, 0, 0);
        wordmark.Controls.Add(service);
        brand.Controls.Add(wordmark, 1, 0);
        railLayout.Controls.Add(brand, 0, 0);
        var menu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Margin = Padding.Empty };
        menu.Controls.Add(NavigationGroup("ARBEITSPLATZ"));
        AddNavigation(menu, "Übersicht", "\uE80F");
        menu.Controls.Add(NavigationGroup("BÜRGERDIENSTE"));
        AddNavigation(menu, "Anträge", "\uE8A5");
        AddNavigation(menu, "Meine Ausweise", "\uE8D4");
        // Kept so UpdateToolbar can hide this group heading together with its entries when there
        // is no model.
        workGroup = NavigationGroup("EINSATZ & VERWALTUNG");
        menu.Controls.Add(workGroup);
        AddNavigation(menu, "Leitstelle", "\uE909");
        AddNavigation(menu, "Strafregister", "\uE8A5");
        AddNavigation(menu, "Zulassungsbehörde", "\uE804");
        AddNavigation(menu, "Amtsleitung", "\uE8D7");
        AddNavigation(menu, "Aktenregister", "\uE8B7");
        AddNavigation(menu, "Polizeikontrolle", "\uE730");
        AddNavigation(menu, "Control Center", "\uE713");
        railLayout.Controls.Add(menu, 0, 1);
        var updateButton = new NavigationItem("Updates prüfen", "\uE72C") { Dock = DockStyle.Fill };
        // offeredVersion is null until a check has found something newer, and ApplyUpdateAsync
        // then runs a manual check instead of installing.
        updateButton.Click += async delegate { await ApplyUpdateAsync(offeredVersion); };
        railLayout.Controls.Add(updateButton, 0, 2);
        rail.Controls.Add(railLayout);
        shell.Controls.Add(rail, 0, 0);
        // The rail spans all three rows, so the toolbar, content and status sit only in the second
        // column.
        shell.SetRowSpan(rail, 3);

        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(22, 9, 16, 9),
            ColumnCount = 3,
            BackColor = PanelColor
        };
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        title.Font = new Font(Font, FontStyle.Bold);
        sync = ActionButton("Synchronisieren", async delegate { await Run(Refresh); }, false);
        logout = ActionButton("Abmelden", async delegate { await LogoutAsync(); }, false);
        sync.AutoSize = false; logout.AutoSize = false;
        sync.Padding = Padding.Empty; logout.Padding = Padding.Empty;
        sync.Dock = DockStyle.Fill; logout.Dock = DockStyle.Fill;
        toolbar.Controls.Add(title, 0, 0);
        toolbar.Controls.Add(sync, 1, 0);
        toolbar.Controls.Add(logout, 2, 0);
        state.BackColor = PanelColor;
        state.ForeColor = Muted;
        state.Padding = new Padding(22, 0, 3, 0);
        shell.Controls.Add(toolbar, 1, 0);
        shell.Controls.Add(content, 1, 1);
        shell.Controls.Add(state, 1, 2);
        Controls.Add(shell);
        if (preview)
        {
            // A third argument of "login" leaves model null, so preview opens on the sign-in
            // screen.
            if (args.Length <= 2 || args[2] != "login")
            {
                model = Sample();
                if (args.Length > 2 && args[2] == "applications") page = "Anträge";
                // Forcing can_control_bot makes the Control Center entry visible and lets Render
                // show that page instead of the overview.
                if (args.Length > 2 && args[2] == "owner") { model["can_control_bot"] = true; page = "Control Center"; }
            }
        }
        SetStatus(preview ? "Vorschau · Beispieldaten" : "Bereit · Verbinde dich mit deinem Talviren-Konto");
        Render();
        FormClosing += OnClosing;
        // Skipped while signed out or while an operation is running, so ticks never overlap a
        // running refresh.
        refreshTimer.Tick += async delegate { if (token != null && !busy) await Run(Refresh); };
        refreshTimer.Start();
        if (!preview)
        {
            updateTimer.Tick += async delegate { await UpdateAsync(false); };
            updateTimer.Start();
        }
        Disposed += delegate { refreshTimer.Dispose(); updateTimer.Dispose(); };
        // Runs after the window is visible: the login code from the arguments is handled first,
        // then a silent update check follows.
        Shown += async delegate { await ConsumeLoginCodeAsync(args); await UpdateAsync(false); };
    }

    static Stream BrandResource(string filename)
    {
        // Resources are looked up under the "Talviren.Brand." prefix; a missing name gives a null
        // stream.
        return typeof(TalvirenOffice).Assembly.GetManifestResourceStream("Talviren.Brand." + filename);
    }

    PictureBox Logo(int size)
    {
        var animate = true;
        // The call fills animate through its out parameter before the expression reads it. A
        // failed call makes the result true, and a missing entry point keeps the initial true, so
        // only a successful call can switch the animated logo off.
        try { animate = !SystemParametersInfo(0x1042, 0, out animate, 0) || animate; }
        catch (EntryPointNotFoundException) { }
        var image = new PictureBox
        {
            Size = new Size(size, size), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 0, 8),
            AccessibleName = "Talviren Roleplay"
        };
        // The stream is not disposed here because the image is created from it; the Disposed
        // handler below releases both once the picture box goes away.
        var resource = BrandResource(animate ? "logo.gif" : "logo.png");
        image.Image = Image.FromStream(resource);
        image.Disposed += delegate { if (image.Image != null) image.Image.Dispose(); resource.Dispose(); };
        return image;
    }

    static Label NavigationGroup(string text)
    {
        return new Label { Text = text, UseMnemonic = false, Width = 219, Height = 27, TextAlign = ContentAlignment.BottomLeft, Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = Muted, Padding = new Padding(8, 0, 0, 3), Margin = new Padding(0, 7, 0, 2) };
    }

    void AddNavigation(FlowLayoutPanel host, string target, string icon)
    {
        var button = new NavigationItem(target, icon);
        // Indexing rather than Add lets a repeated page name replace the earlier entry instead of
        // throwing.
        nav[target] = button;
        // The closure captures this entry's page name; clicking only changes page and redraws, it
        // does not reload data.
        button.Click += delegate { page = target; Render(); };
        host.Controls.Add(button);
    }

    static Label LabelText(string text, int size, Color color, bool bold)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = color, UseMnemonic = false, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, 0, 0, 8) };
    }

    static Button ActionButton(string text, EventHandler click, bool primary)
    {
        var button = new Button
        {
            Text = text, UseMnemonic = false, AutoSize = true, Height = 39, MinimumSize = new Size(0, 38), FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Red : PanelColor, ForeColor = primary ? Color.White : Ink,
            Cursor = Cursors.Hand, Padding = new Padding(9, 0, 9, 0), Margin = new Padding(0, 4, 8, 4)
        };
        // Primary buttons use a darker red on hover; other buttons hover to the border colour.
        button.FlatAppearance.BorderColor = primary ? Red : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(128, 24, 39) : Border;
        button.Click += click;
        return button;
    }

    static Dictionary<string, object> Obj(object value)
    {
        // Never returns null: anything that is not a JSON object, null included, becomes an empty
        // dictionary, so callers can chain lookups on absent data.
        return value as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    static object Val(Dictionary<string, object> row, string key)
    {
        object value;
        // Gives null both for a null row and for a missing key, so callers cannot tell the two
        // apart.
        return row == null || !row.TryGetValue(key, out value) ? null : value;
    }

    static string TextOf(Dictionary<string, object> row, string key)
    {
        return TextOf(Val(row, key));
    }

    static string TextOf(object value)
    {
        // The fallback guarantees a string, so labels and cells show empty text for missing
        // values.
        return Convert.ToString(value) ?? "";
    }

    static Dictionary<string, object>[] Rows(Dictionary<string, object> row, string key)
    {
        // Anything that is not an object array yields an empty array, and each element that is not
        // an object becomes an empty dictionary.
        return (Val(row, key) as object[] ?? new object[0]).Select(Obj).ToArray();
    }

    static bool Flag(Dictionary<string, object> row, string key)
    {
        // Only a real boolean true counts, so a string "true" or the number 1 from the server
        // reads as false.
        return Val(row, key) is bool && (bool)Val(row, key);
    }

    static Dictionary<string, object> FormData(string action, params string[] pairs)
    {
        var input = new Dictionary<string, object> { { "action", action } };
        // Pairs alternate key then value, so the count must be even; a later pair with the same
        // key, "action" included, overwrites the earlier value. Example: FormData("x", "id", "3")
        // gives action=x, id=3.
        for (var i = 0; i < pairs.Length; i += 2) input[pairs[i]] = pairs[i + 1];
        return input;
    }

    void SetStatus(string message)
    {
        state.Text = message;
    }

    void UpdateToolbar()
    {
        // Both buttons need a session or preview mode and are off while an operation runs.
        sync.Enabled = !busy && (token != null || preview);
        logout.Enabled = !busy && (token != null || preview);
        workGroup.Visible = model != null;
        foreach (var item in nav)
        {
            // Every entry needs a model. Five pages also need a flag: Zulassungsbehörde needs
            // can_vehicle_review, Strafregister can_criminal, Amtsleitung and Aktenregister share
            // can_review, Polizeikontrolle can_seize and Control Center can_control_bot.
            item.Value.Visible = model != null && (item.Key != "Zulassungsbehörde" || Flag(model, "can_vehicle_review")) && (item.Key != "Strafregister" || Flag(model, "can_criminal")) && ((item.Key != "Amtsleitung" && item.Key != "Aktenregister") || Flag(model, "can_review")) && (item.Key != "Polizeikontrolle" || Flag(model, "can_seize")) && (item.Key != "Control Center" || Flag(model, "can_control_bot"));
            item.Value.Active = item.Key == page;
        }
    }

    void Render()
    {
        content.SuspendLayout();
        while (content.Controls.Count > 0) content.Controls[0].Dispose();
        title.Text = model == null ? "Talviren-Konto" : page + "  /  " + TextOf(Obj(Val(model, "account")), "name");
        UpdateToolbar();
        // Rail column and panel collapse together while signed out, so the sign-in screen uses the
        // full width.
        railWidth.Width = model == null ? 0 : 260;
        navigationRail.Visible = model != null;
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(26, 22, 22, 22) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Page flags are checked again here, so a page name without its permission falls back to
        // the overview. Example: page "Polizeikontrolle" while can_seize is false shows Overview.
        if (model == null) Login(body);
        else if (page == "Anträge") Applications(body);
        else if (page == "Meine Ausweise") Documents(body);
        else if (page == "Leitstelle") Calls(body);
        else if (page == "Zulassungsbehörde" && Flag(model, "can_vehicle_review")) VehicleRegister(body, true);
        else if (page == "Strafregister" && Flag(model, "can_criminal")) CriminalRegister(body);
        else if (page == "Amtsleitung" && Flag(model, "can_review")) Queue(body);
        else if (page == "Aktenregister" && Flag(model, "can_review")) Register(body);
        else if (page == "Polizeikontrolle" && Flag(model, "can_seize")) Seize(body);
        else if (page == "Control Center" && Flag(model, "can_control_bot")) OwnerConsole(body);
        else Overview(body);
        content.Controls.Add(body);
        content.ResumeLayout();
    }

    void Header(TableLayoutPanel body, string heading, string subtitle)
    {
        var panel = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(24, 18, 18, 15), Margin = new Padding(0, 0, 0, 17), BackColor = Wash };
        panel.Paint += delegate(object sender, PaintEventArgs e)
        {
            // A gradient brush cannot be built over an empty rectangle, so painting waits until
            // the panel has real size.
            if (panel.Width < 2 || panel.Height < 2) return;
            // An angle of 0 runs the gradient left to right; a 4-pixel accent stripe is then drawn
            // over the left edge.
            using (var gradient = new LinearGradientBrush(panel.ClientRectangle, Color.FromArgb(36, 43, 59), Color.FromArgb(24, 30, 43), 0F))
                e.Graphics.FillRectangle(gradient, panel.ClientRectangle);
            using (var accent = new SolidBrush(Accent)) e.Graphics.FillRectangle(accent, 0, 0, 4, panel.Height);
        };
        panel.Controls.Add(LabelText("TALVIREN ROLEPLAY   /   EH SERVER 1 & 2", 9, Color.FromArgb(255, 154, 166), true));
        panel.Controls.Add(LabelText(heading, 27, PanelColor, true));
        panel.Controls.Add(LabelText(subtitle, 10, QuietInk, false));
        // Transparent labels let the painted gradient show through behind the text.
        foreach (Control child in panel.Controls) child.BackColor = Color.Transparent;
        body.Controls.Add(panel);
    }

    TableLayoutPanel Card(TableLayoutPanel body, string heading)
    {
        var card = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, BackColor = PanelColor, Padding = new Padding(15), Margin = new Padding(0, 0, 0, 12) };
        card.Controls.Add(LabelText(heading, 14, Ink, true));
        body.Controls.Add(card);
        // Returned so the page builder can add inputs and lists under the heading inside the same
        // card.
        return card;
    }

    TextBox Input(TableLayoutPanel host, string label, bool password = false, bool multiline = false)
    {
        host.Controls.Add(LabelText(label, 10, Muted, false));
        // Passwords are capped at 256 characters and other fields at 1000; multiline boxes are 80
        // pixels high instead of 26.
        var box = new TextBox { BackColor = Wash, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = password, Width = 420, MaxLength = password ? 256 : 1000, Multiline = multiline, Height = multiline ? 80 : 26, Margin = new Padding(0, 0, 0, 10) };
        box.AccessibleName = label;
        host.Controls.Add(box);
        return box;
    }

    ComboBox Select(TableLayoutPanel host, string label, params string[] options)
    {
        host.Controls.Add(LabelText(label, 10, Muted, false));
        var control = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, BackColor = Wash, ForeColor = Ink, AccessibleName = label };
        control.DrawMode = DrawMode.OwnerDrawFixed;
        control.DrawItem += delegate(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index −1 is the empty edit area, so only the background is painted there.
            if (e.Index < 0) return;
            // NoPrefix draws "&" literally, matching UseMnemonic = false on the labels.
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            // White highlight text is used only for a selected row in the open list; the closed
            // box keeps the normal ink colour.
            var color = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0 ? SystemColors.HighlightText : Ink;
            TextRenderer.DrawText(e.Graphics, Convert.ToString(control.Items[e.Index]), control.Font, e.Bounds, color, flags);
            e.DrawFocusRectangle();
        };
        control.Items.AddRange(options);
        // Preselects the first option, so at least one option must be passed.
        control.SelectedIndex = 0;
        host.Controls.Add(control);
        return control;
    }
    // Shows the page once the snapshot is reloaded, so what was just sent is listed; the caller's message stays.
    void Navigate(string target)
    {
        // Captured before Refresh, because Refresh may write its own status, and it is put back
        // afterwards.
        var said = state.Text;
        page = target;
        Run(async delegate { await Refresh(); SetStatus(said); });
    }

    async Task LogoutAsync()
    {
        await Run(async delegate { await Api(FormData("logout")); });
        // The local session is dropped after the logout request, so the window returns to the
        // sign-in screen even when that request did not succeed.
        token = null; model = null; page = "Übersicht";
        Render();
        SetStatus("Abgemeldet · Bis zum nächsten Mal.");
    }

    async void OnClosing(object sender, FormClosingEventArgs e)
    {
        // Signed-out windows, and the second pass after logout, close normally.
        if (token == null || closingAfterLogout) return;
        // The first close is cancelled so logout can finish; the flag then lets the Close call
        // below go through.
        e.Cancel = true;
        closingAfterLogout = true;
        await LogoutAsync();
        Close();
    }

    async Task UpdateAsync(bool manual)
    {
        // Preview never checks, and a check already running makes further calls return
        // immediately.
        if (preview || updateBusy) return;
        updateBusy = true;
        try
        {
            var latest = await Api(FormData("desktop_version"));
            // An empty or malformed version string throws here and ends in the catch below.
            var version = new Version(TextOf(latest, "version"));
            if (version > VersionNumber)
            {
                offeredVersion = version;
                // A relative setup path is resolved against Origin; an absolute one replaces it.
                offeredSetup = new Uri(Origin, TextOf(latest, "setup"));
                offeredSetupHash = TextOf(latest, "sha256");
                SetStatus("Talviren Amt " + version + " ist verfügbar · „Updates prüfen“ installiert es.");
            }
            else if (manual) SetStatus("Talviren Amt " + VersionNumber.ToString(3) + " ist aktuell.");
        }
        catch (Exception error) { if (manual) SetStatus(error is InvalidOperationException ? error.Message : "Die Update-Prüfung ist fehlgeschlagen."); }
        finally { updateBusy = false; }
    }

    async Task ApplyUpdateAsync(Version version)
    {
        if (version == null) { await UpdateAsync(true); return; }
        // The file name contains the version, so different versions download to separate files in
        // the temp folder.
        var setup = Path.Combine(Path.GetTempPath(), "Talviren-Setup-" + version + ".exe");
        var verified = false;
        await Run(async delegate
        {
            using (var download = await Http.GetStreamAsync(offeredSetup)) using (var file = File.Create(setup)) await download.CopyToAsync(file);
            // BitConverter writes bytes as dash-separated hex, for example 0xAB 0x01 as "AB-01";
            // removing the dashes gives "AB01", which is compared with the offered hash ignoring
            // case.
            using (var sha = SHA256.Create()) using (var file = File.OpenRead(setup))
                if (!BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").Equals(offeredSetupHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Das heruntergeladene Setup ist beschädigt. Das Update wurde abgebrochen.");
            // The downloaded setup must also accept the "--verify" argument and exit with 0; any
            // other exit code aborts.
            using (var check = Process.Start(new ProcessStartInfo(setup, "--verify") { UseShellExecute = false }))
            {
                // Waiting on a pool thread keeps the window responsive while the check process
                // runs.
                await Task.Run(() => check.WaitForExit());
                if (check.ExitCode != 0) throw new InvalidOperationException("Das heruntergeladene Setup ist beschädigt. Das Update wurde abgebrochen.");
            }
            // Set only after the download, the hash and the self-check have all passed; if the
            // delegate stops earlier, verified stays false and nothing is started.
            verified = true;
        });
        if (!verified) return;
        Process.Start(new ProcessStartInfo(setup) { UseShellExecute = false });
        // Closing goes through OnClosing, so a signed-in session is logged out before the window
        // closes.
        Close();
    }

static string CredentialPath()
    {
        // Kept under the user's local application data, so each Windows account has its own file.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalvirenRP", "Desktop", "login.dat");
    }

    static string[] StoredCredentials()
    {
        byte[] protectedBytes = null;
        try
        {
            var path = CredentialPath();
            // A missing file, or one over 32,768 bytes, is treated as nothing stored without being
            // read.
            if (!File.Exists(path) || new FileInfo(path).Length > 32768) return null;
            // CurrentUser scope means only the same Windows user can decrypt the file; any
            // failure, including bad JSON, makes the method return null.
            protectedBytes = ProtectedData.Unprotect(
                File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Json.Deserialize<string[]>(Encoding.UTF8.GetString(protectedBytes));
        }
        catch { return null; }
        finally { if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length); }
    }

    static void RememberCredentials(string email, string password, bool keep)
    {
        var path = CredentialPath();
        if (!keep)
        {
            // Not keeping the details removes any stored file instead of writing one.
            File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var plain = Encoding.UTF8.GetBytes(Json.Serialize(new[] { email, password }));
        // A unique temporary name lets a new file be written in full before it takes the real
        // file's place.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            // Replace swaps in the new file when one already exists; otherwise the temporary file
            // is simply moved into place.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // The plaintext buffer is zeroed and any leftover temporary file removed, even when
            // writing or swapping failed.
            Array.Clear(plain, 0, plain.Length);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    static void ClearCredentials()
    {
        // Checks first, so nothing happens when no details are stored.
        if (File.Exists(CredentialPath())) RememberCredentials(null, null, false);
    }

    // Preview model for --preview NAME [login|applications|owner]: the same shape as the website's snapshot.
    static Dictionary<string, object> Sample()
    {
        // The literal is parsed by the shared serializer and wrapped by Obj, so a parse result
        // that is not an object would give an empty model.
        return Obj(Json.DeserializeObject(@"{
            'account': { 'id': 7, 'name': 'Mara Lenz', 'role': 'Sachbearbeitung', 'property': '12', 'discord_id': '' },
            'can_review': true, 'can_dispatch_manage': true,
            'requests': [ { 'type': 'Führerschein', 'created_at': '09.12.2026 18:20', 'status_label': 'In Bearbeitung', 'decision_note': '' },
                          { 'type': 'Personalausweis', 'created_at': '02.12.2026 11:05', 'status_label': 'Genehmigt', 'decision_note': 'Ausgestellt im Bürgeramt.' } ],
            'documents': [ { 'id': 1, 'type': 'Personalausweis', 'character': 'Mara Lenz', 'property': '12', 'classes': '', 'issued': '02.12.2026', 'valid': 'Gültig bis 02.12.2027', 'code': 'TLV4K9Q2M7X1C8N3B5Z6D0RA' } ],
            'queue': [ { 'id': 3, 'type': 'RP-Waffenschein', 'character': 'Jonas Brandt', 'created_at': '10.12.2026 09:12', 'reason': 'Sicherheitsdienst' } ],
            'calls': [ { 'id': 11, 'kind': 'Verkehrsunfall', 'location': 'Hafenstraße 4', 'server_id': 'EH Server 1', 'faction_label': 'Polizei, Rettungsdienst', 'status_label': 'Offen', 'reported': 'Gemeldet 10.12.2026 14:02', 'note': 'Zwei Fahrzeuge, eine verletzte Person.' },
                       { 'id': 12, 'kind': 'Brandmeldeanlage', 'location': 'Industriegebiet Nord', 'server_id': 'EH Server 2', 'faction_label': 'Feuerwehr', 'status_label': 'Unterwegs', 'reported': 'Gemeldet 10.12.2026 14:40', 'note': 'Auslösung ohne Rückmeldung.' } ]
        }"));
    }

    // Main navigation entry: an icon glyph beside the page name; Active marks the page on screen.
    sealed class NavigationItem : Button
    {
        /// <summary>
        /// One glyph font shared by every entry, created once for the type.
        /// </summary>
        static readonly Font Glyphs = new Font("Segoe MDL2 Assets", 11);
        readonly string glyph;
        bool active;

        public NavigationItem(string text, string icon)
        {
            glyph = icon;
            // The 36-pixel left padding leaves space for the glyph, which OnPaint draws in the
            // strip from x 6 to 34.
            Text = text; UseMnemonic = false; Width = 219; Height = 38; Margin = new Padding(0, 1, 0, 1); Padding = new Padding(36, 0, 0, 0);
            FlatStyle = FlatStyle.Flat; TextAlign = ContentAlignment.MiddleLeft; Cursor = Cursors.Hand; BackColor = Side; ForeColor = QuietInk;
            FlatAppearance.BorderSize = 0; FlatAppearance.MouseOverBackColor = Color.FromArgb(36, 43, 59);
        }

        public bool Active
        {
            get { return active; }
            // Colours change at once, so the highlight follows the next UpdateToolbar call without
            // extra painting code.
            set { active = value; BackColor = value ? Red : Side; ForeColor = value ? Color.White : QuietInk; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Drawn after the base paint in ForeColor, so the glyph follows the active and
            // inactive colours.
            TextRenderer.DrawText(e.Graphics, glyph, Glyphs, new Rectangle(6, 0, 28, Height), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    // Read-only table of website rows: one column per field, whether rows come through SetRecords or DataSource.
    sealed class RecordList : DataGridView
    {
        readonly string[] fields;

        public RecordList(string[] fields, string[] headings)
        {
            this.fields = fields;
            AutoGenerateColumns = false; ReadOnly = true; AllowUserToAddRows = false; AllowUserToDeleteRows = false; RowHeadersVisible = false; MultiSelect = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect; AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Width = 760; Height = 170; Margin = new Padding(0, 0, 0, 10); BackgroundColor = Wash; BorderStyle = BorderStyle.None;
            // Each column is named after its field, and headings must have at least as many
            // entries as fields.
            for (var i = 0; i < fields.Length; i++) Columns.Add(fields[i], headings[i]);
        }

        public Dictionary<string, object> Selected
        {
            // Returns the dictionary bound to the first selected row, or null when nothing is
            // selected.
            get { return SelectedRows.Count == 0 ? null : SelectedRows[0].DataBoundItem as Dictionary<string, object>; }
        }

        public void SetRecords(Dictionary<string, object>[] rows)
        {
            DataSource = rows;
        }

        protected override void OnDataBindingComplete(DataGridViewBindingCompleteEventArgs e)
        {
            foreach (DataGridViewRow row in Rows)
                for (var i = 0; i < fields.Length; i++) row.Cells[i].Value = TextOf(row.DataBoundItem as Dictionary<string, object>, fields[i]);
            base.OnDataBindingComplete(e);
        }
    }

/// <summary>
/// Win32 call used by Logo; the out value is marshalled as a Win32 BOOL and the return value
/// reports whether the call succeeded.
/// </summary>
[DllImport("user32.dll")]
    static extern bool SystemParametersInfo(uint action, uint parameter,
        [MarshalAs(UnmanagedType.Bool)] out bool enabled, uint flags);
}
