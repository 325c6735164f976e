/*
 * Drives the desktop client through a citizen's session from start to finish, and checks each step
 * on the server through Site as well. Accounts are either fixed seeded logins or fresh ones from
 * Site.NewCitizen, whose returned email is then used to sign in. The tests cover the overview
 * counts and shortcuts for each role, a filed application and the office's reply, a refused
 * residence change, and saving a document as a PNG after copying its code.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class CitizenTests
{
    [Fact]
    public void OverviewCountsAndShortcutsFollowTheRole()
    {
        using (Window window = new Window())
        {
            window.SignIn("buerger@talviren.example", "buerger2026");
            string[] labels = window.Labels();
            Assert.Contains("Einsatzaufträge", labels);
            // The overview draws each count as the label just before its caption. Taking the index
            // of "Eigene Ausweise" minus one gives the count, which must equal the number of
            // document rows the server returns for the same account.
            Assert.Equal(Site.Rows(Site.SignIn("buerger@talviren.example", "buerger2026"), "documents").Length.ToString(), labels[labels.ToList().IndexOf("Eigene Ausweise") - 1]);
            // A citizen gets no shortcut for working through open applications. The owner's
            // shortcut is checked below.
            Assert.Null(Window.Within(window.Form).OfType<Button>().FirstOrDefault(button => button.Text == "Offene Anträge bearbeiten"));
        }
        using (Window window = new Window())
        {
            window.SignIn("owner@talviren.example", "owner2026");
            string[] labels = window.Labels();
            // For the owner, the open-office count comes from the office queue and not from the
            // owner's own rows.
            Assert.Equal(Site.Rows(Site.Office, "queue").Length.ToString(), labels[labels.ToList().IndexOf("Offene Amtsanträge") - 1]);
            window.Button("Control Center · Bot und Website").PerformClick();
            Assert.StartsWith("Control Center", window.Field<Label>("title").Text);
        }
    }

    [Fact]
    public void ApplicationIsListedAndShowsTheOfficesReply()
    {
        string email = Site.NewCitizen("Lea Hofmann");
        using (Window window = new Window())
        {
            window.SignIn(email, "geheim2026");
            window.Go("Anträge");
            // Index 4 of the application kinds is the kind asserted as the first row below, so
            // this test depends on the order of that list.
            window.Choice("Antragsart").SelectedIndex = 4;
            window.Input("Deine Discord-ID").Text = "123456789012345678";
            window.Click("Antrag einreichen", "Antrag wurde eingereicht.");
            DataGridView mine = window.Table("Rückmeldung");
            Assert.Equal("Personenbeförderungsschein", mine.Rows[0].Cells[0].Value);
            Assert.Equal("In Bearbeitung", mine.Rows[0].Cells[2].Value);
            // The office finds the new request in its queue by character name and denies it with a
            // note through the API. The client only sees that reply after it synchronises.
            object id = Site.Row(Site.Office, "queue", "character", "Lea Hofmann")["id"];
            Site.Api(Site.Office, "decide_request", "id", id, "note", "Bitte zuerst den Personalausweis beantragen.");
            window.Click("Synchronisieren", "Synchronisiert ·");
            // Pick selects the row whose Status column reads Abgelehnt, and selecting it fills the
            // reply box that is read next.
            window.Pick("Rückmeldung", "Status", "Abgelehnt");
            Assert.Equal("Bitte zuerst den Personalausweis beantragen.", window.Find<TextBox>(box => box.AccessibleName == "Rückmeldung zum ausgewählten Antrag").Text);
        }
    }

    [Fact]
    public void ResidenceChangeWithoutPropertyNumberIsRefused()
    {
        using (Window window = new Window())
        {
            window.SignIn(Site.NewCitizen("Finn Schulz"), "geheim2026");
            window.Go("Anträge");
            // Index 3 is the residence change, which needs a property number from 01 to 46. With
            // none given, the submission is refused and the own-application table stays empty.
            window.Choice("Antragsart").SelectedIndex = 3;
            Assert.Contains("RP-Immobiliennummer von 01 bis 46", window.Click("Antrag einreichen", "Immobiliennummer"));
            Assert.Equal(0, window.Table("Rückmeldung").Rows.Count);
        }
    }

    [Fact]
    public void DocumentIsSavedAsPngAndItsCodeCopied()
    {
        string email = Site.NewCitizen("Ida Neumann");
        // Site.Issue creates the document on the server and returns its check code. The code also
        // goes into the PNG file name, so each run writes its own file.
        string code = Site.Issue(email, "RP-Waffenschein", "Ida Neumann");
        string file = Path.Combine(Path.GetTempPath(), "ausweis-" + code + ".png");
        using (Window window = new Window())
        {
            window.SignIn(email, "geheim2026");
            window.Go("Meine Ausweise");
            DataGridView documents = window.Table("Prüfcode");
            // With no row selected, copying must report that no valid code is chosen.
            documents.ClearSelection();
            Assert.Equal("Kein gültiger Prüfcode ausgewählt.", window.Click("Prüfcode kopieren", "Prüfcode"));
            window.Pick("Prüfcode", "Prüfcode", code);
            window.Click("Prüfcode kopieren", "Prüfcode kopiert.");
            Assert.Equal(code, Clipboard.GetText());
            // The handlers are set up before the click that opens the dialogs. The card view
            // presses PNG save and then closes, and the save dialog gets the temp path typed over
            // its default file name.
            window.Dialogs(card => { Window.Press("PNG speichern")(card); card.Close(); }, save =>
            {
                Window.Within(save).OfType<ComboBox>().First(box => box.Text == "talviren-rp-ausweis.png").Text = file;
                Window.Press("Save")(save);
            });
            window.Button("Als PNG anzeigen").PerformClick();
        }
        // The written image must be exactly 1200 by 756 pixels.
        using (System.Drawing.Image png = System.Drawing.Image.FromFile(file)) Assert.Equal(new System.Drawing.Size(1200, 756), png.Size);
    }
}
