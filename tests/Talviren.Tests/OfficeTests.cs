/*
 * Drives the office staff account through approvals, denials, record search, counter visits and
 * account intake, and checks each outcome on the server through Site. Office signs in and opens a
 * page. Open searches by display name, opens that record and waits for its documents table.
 * Applications are filed through Site.Apply, and the number it returns selects the matching row in
 * the queue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class OfficeTests
{
    static Window Office(string page)
    {
        Window window = new Window();
        window.SignIn("amt@talviren.example", "amt2026");
        window.Go(page);
        return window;
    }

    [Fact]
    public void ApprovalIssuesTheDocumentAndDenialRepliesToTheCitizen()
    {
        string email = Site.NewCitizen("Karl Weber");
        // One citizen files two applications: the first to be approved, the second to be denied.
        string weapon = Site.Apply(email, "RP-Waffenschein"), identity = Site.Apply(email, "Personalausweis");
        using (Window window = Office("Amtsleitung"))
        {
            window.Pick("Angaben", "Nr.", weapon);
            // Approving without a name must be refused and leave the application in the queue.
            window.Click("Genehmigen und ausstellen", "Bitte den RP-Namen für das neue Dokument angeben.");
            Assert.NotNull(Site.Row(Site.Office, "queue", "id", weapon));
            window.Input("RP-Name bei Ausstellung").Text = "Karl Weber";
            // On success the status text carries the new code after a fixed prefix. Cutting off
            // the prefix leaves the 24-character code, which must then appear among the citizen's
            // documents.
            string code = window.Click("Genehmigen und ausstellen", "Antrag angenommen. Code: ").Substring("Antrag angenommen. Code: ".Length);
            Assert.Equal(24, code.Length);
            Assert.NotNull(Site.Row(Site.SignIn(email, "geheim2026"), "documents", "code", code));
            window.Pick("Angaben", "Nr.", identity);
            window.Input("Rückmeldung an den Antragsteller").Text = "Bitte ein RP-Foto nachreichen.";
            window.Click("Ablehnen", "Der Bürgerantrag wurde abgelehnt.");
            // The denial note reaches the citizen's request as decision_note.
            Assert.Equal("Bitte ein RP-Foto nachreichen.", Site.Row(Site.SignIn(email, "geheim2026"), "requests", "type", "Personalausweis")["decision_note"]);
        }
    }

    [Fact]
    public void DriverLicenceIsIssuedOnlyWithClasses()
    {
        string email = Site.NewCitizen("Jana Fuchs");
        string id = Site.Apply(email, "Führerschein");
        using (Window window = Office("Amtsleitung"))
        {
            window.Pick("Angaben", "Nr.", id);
            window.Input("RP-Name bei Ausstellung").Text = "Jana Fuchs";
            // The refusal text isn't asserted here, so the button is pressed directly and the test
            // just waits for Busy to clear. The request must still be queued.
            window.Button("Genehmigen und ausstellen").PerformClick();
            window.Until(() => !window.Busy);
            Assert.NotNull(Site.Row(Site.Office, "queue", "id", id));
            // The class list is the only checklist on the page. Ticking item 2 gives class C on
            // the issued licence.
            window.Find<CheckedListBox>(list => true).SetItemChecked(2, true);
            window.Click("Genehmigen und ausstellen", "Antrag angenommen. Code: ");
            Assert.Equal("C", Site.Row(Site.SignIn(email, "geheim2026"), "documents", "type", "Führerschein")["classes"]);
        }
    }

    /// <summary>
    /// Search and record loading both run asynchronously, so each waits for Busy to clear. The
    /// final Table call makes sure the record's documents table exists before Open returns.
    /// </summary>
    static void Open(Window window, string name)
    {
        window.Input("Suchbegriff").Text = name;
        window.Button("Suchen").PerformClick();
        window.Until(() => !window.Busy);
        window.Pick("Anzeigename", "Anzeigename", name);
        window.Button("Ausgewählte Akte öffnen").PerformClick();
        window.Until(() => !window.Busy);
        window.Table("Vermerk");
    }

    [Fact]
    public void RecordOpensWithItsDocumentsAndTakesEditsAndCounterVisits()
    {
        string email = Site.NewCitizen("Mia Koch");
        string code = Site.Issue(email, "RP-Waffenschein", "Mia Koch");
        using (Window window = Office("Aktenregister"))
        {
            Open(window, "Mia Koch");
            window.Pick("Vermerk", "Prüfcode", code);
            // The edit dialog's handler is set up before the button opens it. It renames the
            // holder and gives a reason, which then appears in column 5 of the edited row.
            window.Dialogs(dialog =>
            {
                Window.Within(dialog).OfType<TextBox>().First(box => box.AccessibleName == "RP-Name").Text = "Mia Koch-Berg";
                Window.Within(dialog).OfType<TextBox>().First(box => box.AccessibleName == "Grund der Änderung").Text = "Heirat";
                Window.Press("Änderung speichern")(dialog);
            });
            window.Button("Dokument bearbeiten").PerformClick();
            DataGridViewRow edited = window.Pick("Vermerk", "RP-Name", "Mia Koch-Berg");
            Assert.Equal("Heirat", edited.Cells[5].Value);
            // Visit kind 1 takes a property number. Reopening the record afterwards must show
            // property 07 at the end of its summary.
            window.Choice("Vorgang").SelectedIndex = 1;
            window.Input("RP-Immobiliennummer bei Personalausweis oder Ummeldung").Text = "07";
            window.Click("Persönliche Vorsprache speichern", "Die persönliche Vorsprache wurde gespeichert.");
            Open(window, "Mia Koch");
            Assert.Contains(window.Labels(), text => text.EndsWith("· RP-Immobilie 07"));
        }
    }

    [Fact]
    public void CounterVisitChecksItsInputBeforeSending()
    {
        using (Window window = Office("Aktenregister"))
        {
            // Each visit kind is tried with input missing, and every attempt must stop at a
            // validation message.
            Open(window, "Mara Lenz");
            ComboBox visit = window.Choice("Vorgang");
            // Kind 0 asks first for a name and then for a property number. Kind 1 needs only the
            // number, kind 2 a vehicle class and kind 4 a faction.
            visit.SelectedIndex = 0;
            Assert.Equal("Bitte gib unverzichtbare RP-Namen ein.", window.Click("Persönliche Vorsprache speichern", "RP-Namen"));
            window.Input("RP-Name bei Ausstellung").Text = "Mara Lenz";
            Assert.StartsWith("Diese Ausstellung benötigt", window.Click("Persönliche Vorsprache speichern", "Immobiliennummer"));
            visit.SelectedIndex = 1;
            Assert.Equal("Bitte gib die unverzichtbare Immobiliennummer ein.", window.Click("Persönliche Vorsprache speichern", "Immobiliennummer"));
            visit.SelectedIndex = 2;
            Assert.Equal("Bitte wähle mindestens eine Fahrzeugklasse aus.", window.Click("Persönliche Vorsprache speichern", "Fahrzeugklasse"));
            visit.SelectedIndex = 4;
            Assert.Equal("Bitte wähle eine zugelassene Fraktion aus.", window.Click("Persönliche Vorsprache speichern", "Fraktion"));
        }
    }

    [Fact]
    public void IntakeCreatesAnAccountWithItsActivationLink()
    {
        using (Window window = Office("Aktenregister"))
        {
            window.Input("Anzeigename").Text = "Ole Berger";
            window.Input("E-Mail-Adresse des Bürgers").Text = "ole.berger@tests.example";
            window.Click("Bürgerkonto anlegen", "Das Bürgerkonto wurde angelegt.");
            // The client shows the one-time activation link. Posting a password to it activates
            // the account, so password sign-in then works and the new record can be opened.
            string link = window.Input("Einmaliger Aktivierungslink").Text;
            Assert.Contains("index.php?page=konto-aktivieren&token=", link);
            Assert.Contains("Passwort festgelegt", Site.Page(link, "password=geheim2026"));
            Assert.NotNull(Site.SignIn("ole.berger@tests.example", "geheim2026"));
            Open(window, "Ole Berger");
        }
    }
}
