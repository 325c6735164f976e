/*
 * Drives the real office client window from xUnit tests, while one website instance, started once
 * for the whole run, acts for everyone else over HTTP. Site picks a free loopback port, starts the
 * website and publishes its origin and a data directory in environment variables before any Window
 * is built. Its helpers chain together: NewCitizen activates an account, Apply signs that citizen
 * in and files a request, and Issue has the office decide that request. Window finds controls by
 * text or accessible name and pumps the message loop while it polls. It answers modal dialogs from
 * a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The website stand-in for the whole run (the client reads TALVIREN_ORIGIN once), and what other
// people do on the website meanwhile: sign in, decide, register, as their browsers would.
static class Site
{
    /// <summary>
    /// Set by Start on first use of Site, so every test shares one website and one origin.
    /// </summary>
    public static readonly Website Web = Start();
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static int citizens;

    static Website Start()
    {
        // Binding port 0 makes the system choose a free port, and stopping the listener frees that
        // port for the website to bind.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Website web = new Website(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "website.json"), port);
        web.Start();
        Environment.SetEnvironmentVariable("TALVIREN_ORIGIN", web.Origin);
        // The directory name carries the port, so each run writes into its own temporary data
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talviren-tests-" + port)).FullName);
        return web;
    }

    public static string Page(string page, string form)
    {
        using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            // Absolute links, such as an emailed setup link, are posted as given. A bare page name
            // becomes Origin + "index.php?page=" + name.
            return client.UploadString(page.StartsWith("http") ? page : Web.Origin + "index.php?page=" + page, form);
        }
    }

    public static Dictionary<string, object> Api(string token, Dictionary<string, object> payload)
    {
        using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
        {
            if (token != null) client.Headers["X-Talviren-Desktop-Token"] = token;
            // On an HTTP error the reply becomes a one-entry dictionary holding the numeric status
            // code under "status", so callers can check refusals.
            try { return (Dictionary<string, object>)Json.DeserializeObject(client.UploadString(Web.Origin + "desktop-api.php", Json.Serialize(payload))); }
            catch (WebException error) { return new Dictionary<string, object> { { "status", (int)((HttpWebResponse)error.Response).StatusCode } }; }
        }
    }

    public static Dictionary<string, object> Api(string token, string action, params object[] pairs)
    {
        Dictionary<string, object> payload = new Dictionary<string, object> { { "action", action } };
        // Pairs alternate key and value. ("username", "Ana", "email", "a@x") gives two entries
        // next to "action". An odd count throws when it reaches pairs[i + 1].
        for (int i = 0; i < pairs.Length; i += 2) payload[(string)pairs[i]] = pairs[i + 1];
        return Api(token, payload);
    }

    public static string SignIn(string email, string password)
    {
        // Signs in through the "register" action with the values email, password and "0", and
        // returns the token from the reply.
        return (string)Api(null, "register", "values", new[] { email, password, "0" })["token"];
    }

    /// <summary>
    /// Each read signs in again and gets a fresh office token.
    /// </summary>
    public static string Office { get { return SignIn("amt@talviren.example", "amt2026"); } }

    public static object[] Rows(string token, string key)
    {
        return (object[])Api(token, "snapshot")[key];
    }

    public static Dictionary<string, object> Row(string token, string key, string field, string value)
    {
        // Cells are compared as strings, so a numeric id matches its text. It returns null when no
        // row matches.
        return Rows(token, key).Cast<Dictionary<string, object>>().FirstOrDefault(row => Convert.ToString(row[field]) == value);
    }

    // A new citizen, taken in by the office and activated through the emailed link: its email.
    public static string NewCitizen(string name)
    {
        // The shared counter gives each citizen a new address in the run: buerger1@…, then
        // buerger2@….
        string email = "buerger" + Interlocked.Increment(ref citizens) + "@tests.example";
        // Posting the password to the setup link completes activation, with the same password that
        // Apply uses later.
        Page((string)Api(Office, "create_intake", "username", name, "email", email)["setup_link"], "password=geheim2026");
        return email;
    }

    // The citizen applies on the website: the application's number.
    public static string Apply(string email, string type)
    {
        string citizen = SignIn(email, "geheim2026");
        Api(citizen, "request", "values", new[] { type, "Erstausstellung", "", "", "" });
        // Takes the first request row of that type, so the returned id belongs to that citizen's
        // first application of the type.
        return Convert.ToString(Row(citizen, "requests", "type", type)["id"]);
    }

    // The office approves that application with the RP name: the new document's code.
    public static string Issue(string email, string type, string name)
    {
        // The id comes back as text and is parsed to an int for the payload. The reply's "code" is
        // the issued document.
        return (string)Api(Office, "decide_request", "id", int.Parse(Apply(email, type)), "name", name, "note", "")["code"];
    }
}

// The client's real window, driven as a person would: find controls by their labels, click, wait for the status line.
sealed class Window : IDisposable
{
    public readonly TalvirenOffice Form;
    /// <summary>
    /// Captured when the window is built, so Dispose can put it back.
    /// </summary>
    readonly SynchronizationContext before = SynchronizationContext.Current;

    public Window(params string[] args)
    {
        // Touching Site.Web forces the website to start and the environment variables to be set
        // before the form is constructed.
        Assert.NotNull(Site.Web);
        // Work the form posts to the synchronization context then runs on this thread whenever
        // messages are pumped.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form = new TalvirenOffice(args);
        Form.Show();
        Application.DoEvents();
    }

    public T Field<T>(string name)
    {
        // Reads a private instance field by its exact name through reflection.
        return (T)typeof(TalvirenOffice).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public string Status { get { return Field<Label>("state").Text; } }
    public bool Busy { get { return Field<bool>("busy"); } }

    public static IEnumerable<Control> Within(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            // Depth-first: each control is yielded before its descendants.
            foreach (Control inner in Within(child)) yield return inner;
        }
    }

    public T Find<T>(Func<T, bool> match, Control scope = null) where T : Control
    {
        T found = null;
        // The tree is searched again on every poll, because controls may appear only after
        // loading. Hidden ones never match.
        Until(() => (found = Within(scope ?? Form).OfType<T>().FirstOrDefault(item => item.Visible && match(item))) != null, "no control found");
        return found;
    }

    public Button Button(string text, Control scope = null) { return Find<Button>(item => item.Text == text, scope); }
    public TextBox Input(string label) { return Find<TextBox>(item => item.AccessibleName == label); }
    public ComboBox Choice(string label) { return Find<ComboBox>(item => item.AccessibleName == label); }
    public DataGridView Table(string heading) { return Find<DataGridView>(item => item.Columns.Cast<DataGridViewColumn>().Any(column => column.HeaderText == heading)); }
    public string[] Labels() { return Within(Form).OfType<Label>().Where(item => item.Visible).Select(item => item.Text).ToArray(); }

    public void Until(Func<bool> done, string what = null)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            // After 30 seconds the timeout message includes the current status line.
            if (DateTime.UtcNow > deadline) throw new TimeoutException((what ?? "waiting") + " · status: " + Status);
            // Pumping lets the form handle events and finish its work. The short sleep keeps the
            // loop from spinning.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Clicks and waits until the work is done and the status line says what is expected: that line.
    public string Click(string text, string expected, Control scope = null)
    {
        // Clearing the status first stops an older message from satisfying the wait.
        Field<Label>("state").Text = "";
        Button(text, scope).PerformClick();
        Until(() => Status.Contains(expected) && !Busy, "expected \"" + expected + "\"");
        return Status;
    }

    public void SignIn(string email, string password)
    {
        Input("E-Mail-Adresse").Text = email;
        Input("Passwort").Text = password;
        Click("Anmelden", "Synchronisiert ·");
    }

    public void Go(string page)
    {
        // Only buttons inside a FlowLayoutPanel count, so a button with the same title elsewhere
        // is not clicked.
        Find<Button>(item => item.Text == page && item.Parent is FlowLayoutPanel).PerformClick();
        Application.DoEvents();
        Until(() => !Busy, "loading " + page);
    }

    // Selects the row whose cell under that heading holds the value, in the table with that column.
    public DataGridViewRow Pick(string table, string heading, string value)
    {
        DataGridViewRow row = null;
        // Each poll looks up the column index by heading and compares cell values as strings.
        Until(() => (row = Table(table).Rows.Cast<DataGridViewRow>().FirstOrDefault(item => Convert.ToString(item.Cells[Table(table).Columns.Cast<DataGridViewColumn>().First(column => column.HeaderText == heading).Index].Value) == value)) != null, "no row " + value);
        row.DataGridView.ClearSelection();
        // Setting CurrentCell moves the grid's current row here, as well as selecting it.
        row.DataGridView.CurrentCell = row.Cells[0];
        row.Selected = true;
        return row;
    }

    // Answers the next dialogs that open, in order, each by one step (fill in, then click a button).
    public void Dialogs(params Action<Form>[] steps)
    {
        HashSet<Form> handled = new HashSet<Form>();
        System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 50 };
        watch.Tick += delegate
        {
            // Takes the newest visible form, other than the main window, that has not been
            // answered yet.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(item => item != Form && item.Visible && !handled.Contains(item));
            if (dialog == null) return;
            handled.Add(dialog);
            // The count of answered dialogs picks the step: the first dialog gets steps[0], the
            // second steps[1].
            Action<Form> step = steps[handled.Count - 1];
            // The timer stops once the last step has been handed out.
            if (handled.Count == steps.Length) watch.Stop();
            // BeginInvoke runs the step after this tick returns, inside the dialog's own message
            // loop.
            dialog.BeginInvoke(new Action(() => step(dialog)));
        };
        watch.Start();
    }

    public static Action<Form> Press(string text)
    {
        // First throws if the dialog has no button with that text.
        return dialog => Within(dialog).OfType<Button>().First(item => item.Text == text).PerformClick();
    }

    public void Dispose()
    {
        Form.Dispose();
        // Pumps once after disposal so pending messages are handled before the earlier context
        // returns.
        Application.DoEvents();
        SynchronizationContext.SetSynchronizationContext(before);
    }
}
