using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

internal sealed partial class TalvirenOffice : Form
{
    static readonly Color Ink, Muted, Accent, Red, Canvas, Side, PanelColor, Border, QuietInk, Wash;
    static readonly Version VersionNumber;
    static readonly Uri Origin;
    static readonly HttpClient Http;
    static readonly JavaScriptSerializer Json;
    readonly Dictionary<string, NavigationItem> nav = new Dictionary<string, NavigationItem>();
    readonly Panel content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true };
    readonly Label title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    readonly Label state = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    readonly Button sync, logout;
    Dictionary<string, object> model;
    string token, page = "Übersicht";
    bool busy, updateBusy;
    Version offeredVersion;
    readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 1800000 };
    readonly string[] args;
    readonly bool preview;
    bool closingAfterLogout;
    Label workGroup;
    ColumnStyle railWidth;
    Panel navigationRail;
    readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 60000 };

    public TalvirenOffice(string[] arguments)
    {
        args = arguments;
        preview = args.Length >= 2 && args[0] == "--preview";
        Text = "Talviren · Bürgeramt und Leitstelle";
        using (var resource = BrandResource("talviren.ico"))
        using (var shield = new Icon(resource))
        {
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

        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 2, RowCount = 3 };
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
        updateButton.Click += async delegate { await ApplyUpdateAsync(offeredVersion); };
        railLayout.Controls.Add(updateButton, 0, 2);
        rail.Controls.Add(railLayout);
        shell.Controls.Add(rail, 0, 0);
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
        sync = ActionButton("Synchronisieren", async delegate { await RefreshAsync(true); }, false);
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
            if (args.Length <= 2 || args[2] != "login")
            {
                model = Sample();
                if (args.Length > 2 && args[2] == "applications") page = "Anträge";
                if (args.Length > 2 && args[2] == "owner") { model["can_control_bot"] = true; page = "Control Center"; }
            }
        }
        SetStatus(preview ? "Vorschau · Beispieldaten" : "Bereit · Verbinde dich mit deinem Talviren-Konto");
        Render();
        FormClosing += OnClosing;
        refreshTimer.Tick += async delegate { if (token != null && !busy) await RefreshAsync(true); };
        refreshTimer.Start();
        if (!preview)
        {
            updateTimer.Tick += async delegate { await UpdateAsync(false); };
            updateTimer.Start();
        }
        Disposed += delegate { refreshTimer.Dispose(); updateTimer.Dispose(); };
        Shown += async delegate { await ConsumeLoginCodeAsync(args); await UpdateAsync(false); };
    }

    static Stream BrandResource(string filename)
    {
        return typeof(TalvirenOffice).Assembly.GetManifestResourceStream("Talviren.Brand." + filename);
    }

    PictureBox Logo(int size)
    {
        var animate = true;
        animate = !SystemParametersInfo(0x1042, 0, out animate, 0) || animate;
        var image = new PictureBox
        {
            Size = new Size(size, size), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 0, 8),
            AccessibleName = "Talviren Roleplay"
        };
        var resource = BrandResource(animate ? "logo.gif" : "logo.png");
        image.Image = Image.FromStream(resource);
        image.Disposed += delegate { if (image.Image != null) image.Image.Dispose(); resource.Dispose(); };
        return image;
    }

    static Label NavigationGroup(string text)
    {
        return new Label { Text = text, UseMnemonic = false, Width = 219, Height = 27, TextAlign = ContentAlignment.BottomLeft, Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = Color.FromArgb(159, 157, 174), Padding = new Padding(8, 0, 0, 3), Margin = new Padding(0, 7, 0, 2) };
    }

    void AddNavigation(FlowLayoutPanel host, string target, string icon)
    {
        var button = new NavigationItem(target, icon);
        nav[target] = button;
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
        button.FlatAppearance.BorderColor = primary ? Red : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(128, 24, 39) : Color.FromArgb(226, 233, 243);
        button.Click += click;
        return button;
    }

    static Dictionary<string, object> Obj(object value)
    {
        return value as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    static object Val(Dictionary<string, object> row, string key)
    {
        object value;
        return row == null || !row.TryGetValue(key, out value) ? null : value;
    }

    static string TextOf(Dictionary<string, object> row, string key)
    {
        return Convert.ToString(Val(row, key)) ?? "";
    }

    static Dictionary<string, object>[] Rows(Dictionary<string, object> row, string key)
    {
        return (Val(row, key) as object[] ?? new object[0]).Select(Obj).ToArray();
    }

    static bool Flag(Dictionary<string, object> row, string key)
    {
        return Val(row, key) is bool && (bool)Val(row, key);
    }

    static Dictionary<string, object> FormData(string action, params string[] pairs)
    {
        var input = new Dictionary<string, object> { { "action", action } };
        for (var i = 0; i < pairs.Length; i += 2) input[pairs[i]] = pairs[i + 1];
        return input;
    }

    void SetStatus(string message)
    {
        state.Text = message;
    }

    void UpdateToolbar()
    {
        sync.Enabled = !busy && (token != null || preview);
        logout.Enabled = !busy && (token != null || preview);
        workGroup.Visible = model != null;
        foreach (var item in nav)
        {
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
        railWidth.Width = model == null ? 0 : 260;
        navigationRail.Visible = model != null;
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(26, 22, 22, 22) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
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
            if (panel.Width < 2 || panel.Height < 2) return;
            using (var gradient = new LinearGradientBrush(panel.ClientRectangle, Color.FromArgb(36, 43, 59), Color.FromArgb(24, 30, 43), 0F))
                e.Graphics.FillRectangle(gradient, panel.ClientRectangle);
            using (var accent = new SolidBrush(Accent)) e.Graphics.FillRectangle(accent, 0, 0, 4, panel.Height);
        };
        panel.Controls.Add(LabelText("TALVIREN ROLEPLAY   /   EH SERVER 1 & 2", 9, Color.FromArgb(255, 154, 166), true));
        panel.Controls.Add(LabelText(heading, 27, Color.FromArgb(250, 248, 250), true));
        panel.Controls.Add(LabelText(subtitle, 10, Color.FromArgb(201, 210, 229), false));
        foreach (Control child in panel.Controls) child.BackColor = Color.Transparent;
        body.Controls.Add(panel);
    }

    TableLayoutPanel Card(TableLayoutPanel body, string heading)
    {
        var card = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, BackColor = PanelColor, Padding = new Padding(15), Margin = new Padding(0, 0, 0, 12) };
        card.Controls.Add(LabelText(heading, 14, Ink, true));
        body.Controls.Add(card);
        return card;
    }

    TextBox Input(TableLayoutPanel host, string label, bool password = false, bool multiline = false)
    {
        host.Controls.Add(LabelText(label, 10, Muted, false));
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
            if (e.Index < 0) return;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            var color = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0 ? SystemColors.HighlightText : Ink;
            TextRenderer.DrawText(e.Graphics, Convert.ToString(control.Items[e.Index]), control.Font, e.Bounds, color, flags);
            e.DrawFocusRectangle();
        };
        control.Items.AddRange(options);
        control.SelectedIndex = 0;
        host.Controls.Add(control);
        return control;
    }
static string CredentialPath()
    {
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
            if (!File.Exists(path) || new FileInfo(path).Length > 32768) return null;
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
            File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var plain = Encoding.UTF8.GetBytes(Json.Serialize(new[] { email, password }));
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            Array.Clear(plain, 0, plain.Length);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
[DllImport("user32.dll")]
    static extern bool SystemParametersInfo(uint action, uint parameter,
        [MarshalAs(UnmanagedType.Bool)] out bool enabled, uint flags);
}
