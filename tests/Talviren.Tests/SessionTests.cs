/*
 * Tests the client's session lifecycle: the start page, preview mode, saved credentials, sign-in
 * by password, browser and one-time code, the periodic reload, sign-out, and logout on close.
 * Window passes command-line arguments to the client, so --preview and --login start it in those
 * modes. Tests check whether a session has ended by calling the API with the client's own token.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

public class SessionTests
{
    [Fact]
    public void StartOpensOnTheSignInPage()
    {
        using (Window window = new Window())
        {
            Assert.Equal("Talviren-Konto", window.Field<Label>("title").Text);
            Assert.NotNull(window.Input("E-Mail-Adresse"));
            Assert.NotNull(window.Button("Im Browser anmelden (Discord oder Passwort)"));
            // The navigation rail stays hidden until someone signs in.
            Assert.False(window.Field<Panel>("navigationRail").Visible);
        }
    }

    [Fact]
    public void PreviewShowsSampleDataOnTheNamedPage()
    {
        // Preview mode shows sample data. The third argument names the start page, and the login
        // page name leads back to the sign-in title.
        using (Window window = new Window("--preview", "x"))
        {
            Assert.Equal("Übersicht  /  Mara Lenz", window.Field<Label>("title").Text);
            Assert.Contains("Vorschau · Beispieldaten", window.Status);
            Assert.Contains("Führerschein", window.Table("Bearbeitung").Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value));
        }
        using (Window window = new Window("--preview", "x", "applications")) Assert.StartsWith("Anträge", window.Field<Label>("title").Text);
        using (Window window = new Window("--preview", "x", "owner")) Assert.StartsWith("Control Center", window.Field<Label>("title").Text);
        using (Window window = new Window("--preview", "x", "login")) Assert.Equal("Talviren-Konto", window.Field<Label>("title").Text);
    }

    [Fact]
    public void PasswordSignInKeepsCredentialsUntilUnticked()
    {
        string email = Site.NewCitizen("Nora Vogt");
        using (Window window = new Window())
        {
            // Ticking the box before signing in stores the credentials, so the next window starts
            // filled in. Unticking it there clears them for the window after that.
            window.Find<CheckBox>(box => box.Text == "Zugangsdaten auf diesem Gerät speichern").Checked = true;
            window.SignIn(email, "geheim2026");
            Assert.Equal("Übersicht  /  Nora Vogt", window.Field<Label>("title").Text);
        }
        using (Window window = new Window())
        {
            Assert.Equal(email, window.Input("E-Mail-Adresse").Text);
            Assert.Equal("geheim2026", window.Input("Passwort").Text);
            CheckBox remember = window.Find<CheckBox>(box => box.Text == "Zugangsdaten auf diesem Gerät speichern");
            Assert.True(remember.Checked);
            remember.Checked = false;
        }
        using (Window window = new Window()) Assert.Equal("", window.Input("E-Mail-Adresse").Text);
    }

    [Fact]
    public void WrongPasswordIsRefusedWithTheServersMessage()
    {
        using (Window window = new Window())
        {
            window.Input("E-Mail-Adresse").Text = "buerger@talviren.example";
            window.Input("Passwort").Text = "falsch";
            // The status must repeat the server's wording exactly, and the title must stay on the
            // sign-in page.
            Assert.Equal("E-Mail-Adresse oder Passwort ist falsch.", window.Click("Anmelden", "falsch."));
            Assert.Equal("Talviren-Konto", window.Field<Label>("title").Text);
        }
    }

    [Fact]
    public void BrowserSignInCompletesOnceTheApprovalPageConfirms()
    {
        using (Window window = new Window())
        {
            // These strings are filled inside the dialog handler, which runs while Click waits.
            string link = null, refused = null, confirmed = null;
            // No browser here: the client shows the approval link, which is opened and confirmed as a browser would.
            window.Dialogs(prompt =>
            {
                link = Window.Within(prompt).OfType<TextBox>().Single().Text;
                // A wrong password on the approval page is refused there. The right one approves
                // the request, and the client then finishes signing in as that account.
                refused = Site.Page(link, "email=polizei@talviren.example&password=falsch");
                confirmed = Site.Page(link, "email=polizei@talviren.example&password=polizei2026");
                prompt.Close();
            });
            window.Click("Im Browser anmelden (Discord oder Passwort)", "Synchronisiert ·");
            Assert.Contains("index.php?page=desktop-verbinden&vorgang=", link);
            Assert.Contains("Passwort ist falsch", refused);
            Assert.Contains("freigegeben", confirmed);
            Assert.Equal("Übersicht  /  Pia Wagner", window.Field<Label>("title").Text);
        }
    }

    [Fact]
    public void LoginCodeSignsInOnceAndIsRefusedAfterwards()
    {
        // The code page returns HTML. The regex takes the capital letters and digits inside the
        // element whose id is code.
        string code = Regex.Match(Site.Page("desktop-code", "email=zulassung@talviren.example&password=zulassung2026"), "id=\"code\">([A-Z0-9]+)<").Groups[1].Value;
        using (Window window = new Window("--login", code))
        {
            window.Until(() => window.Status.StartsWith("Synchronisiert ·"));
            Assert.Equal("Übersicht  /  Lars Kühn", window.Field<Label>("title").Text);
        }
        // Using the same code a second time is refused as invalid, and the client stays on
        // sign-in.
        using (Window window = new Window("--login", code))
        {
            window.Until(() => window.Status.Contains("ungültig"));
            Assert.Equal("Talviren-Konto", window.Field<Label>("title").Text);
        }
    }

    [Fact]
    public void SessionReloadsEndsAndLogsOutOnClosing()
    {
        string email = Site.NewCitizen("Ben Krüger");
        using (Window window = new Window())
        {
            window.SignIn(email, "geheim2026");
            string token = window.Field<string>("token");
            Site.Api(token, "request", "values", new[] { "RP-Waffenschein", "Erstausstellung", "", "", "" });
            // OnTick is not public, so reflection fires one tick of the refresh timer instead of
            // waiting for its interval. The reload must then show the request filed through the
            // API.
            typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window.Field<Timer>("refreshTimer"), new object[] { EventArgs.Empty });
            window.Until(() => window.Labels().Contains("Eigene Anträge") && window.Table("Bearbeitung").Rows.Count == 1, "timer reload");
            window.Click("Synchronisieren", "Synchronisiert ·");
            window.Click("Abmelden", "Abgemeldet");
            Assert.Equal("Talviren-Konto", window.Field<Label>("title").Text);
            // After sign-out, the old token gets 401 from snapshot.
            Assert.Equal(401, Site.Api(token, "snapshot")["status"]);
        }
        using (Window window = new Window())
        {
            window.SignIn(email, "geheim2026");
            string token = window.Field<string>("token");
            // Closing the form on its own must also end the server session.
            window.Form.Close();
            window.Until(() => window.Form.IsDisposed, "closing");
            Assert.Equal(401, Site.Api(token, "snapshot")["status"]);
        }
    }
}
