/*
 * Covers the dispatch center as seen by two factions. The police create a call with a fire-brigade
 * task, and a second call, created through the API, is filtered, updated, notified again and
 * closed. Kinds reads the keyword in the first column of each row, so tests can assert both exact
 * lists and absence.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class DispatchTests
{
    static string[] Kinds(DataGridView calls)
    {
        return calls.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[0].Value).ToArray();
    }

    [Fact]
    public void PlannedCallReachesTheFactionsItWasGivenTo()
    {
        using (Window window = new Window())
        {
            window.SignIn("polizei@talviren.example", "polizei2026");
            window.Go("Leitstelle");
            // Index 1 of the server list shows up as EH Server 2 in the created row.
            window.Choice("EH-Server").SelectedIndex = 1;
            window.Input("Einsatzstichwort").Text = "Flächenbrand Waldweg";
            window.Input("RP-Einsatzort").Text = "Waldweg 9";
            window.Input("Auftrag für die Feuerwehr").Text = "Brandbekämpfung, Wasserversorgung aufbauen.";
            // With this box unticked, the row lists only Feuerwehr, the one faction given a task
            // above.
            window.Find<CheckBox>(box => box.Text.StartsWith("Zugewiesene Fraktionen")).Checked = false;
            window.Click("Einsatz anlegen", "Der Einsatz wurde in der Disposition angelegt.");
            DataGridViewRow row = window.Pick("Einsatz", "Einsatz", "Flächenbrand Waldweg");
            // Columns 1 to 4 hold place, server, factions and status.
            Assert.Equal(new object[] { "Waldweg 9", "EH Server 2", "Feuerwehr", "Offen" }, row.Cells.Cast<DataGridViewCell>().Skip(1).Take(4).Select(cell => cell.Value));
        }
        using (Window window = new Window())
        {
            window.SignIn("feuerwehr@talviren.example", "feuerwehr2026");
            window.Go("Leitstelle");
            // The fire brigade sees exactly this one call and has no button for creating calls.
            Assert.Equal(new[] { "Flächenbrand Waldweg" }, Kinds(window.Table("Einsatz")));
            Assert.Null(Window.Within(window.Form).OfType<Button>().FirstOrDefault(button => button.Text == "Einsatz anlegen"));
        }
    }

    [Fact]
    public void CallIsFilteredUpdatedNoticedAndClosed()
    {
        string police = Site.SignIn("polizei@talviren.example", "polizei2026");
        // Created on EH Server 1 with notify set, so the call starts with one Discord message and
        // a police note.
        Site.Api(police, "dispatch", "stichwort", "Ladendiebstahl", "po", "Marktplatz 2", "server_id", "EH Server 1", "priority", "normal", "police_note", "Täter flüchtig, Richtung Hafen.", "notify", true);
        using (Window window = new Window())
        {
            window.SignIn("polizei@talviren.example", "polizei2026");
            window.Go("Leitstelle");
            // Filter index 2 picks another server and hides the call. Index 1 brings it back.
            window.Choice("Server auswählen").SelectedIndex = 2;
            Assert.DoesNotContain("Ladendiebstahl", Kinds(window.Table("Einsatz")));
            window.Choice("Server auswählen").SelectedIndex = 1;
            window.Pick("Einsatz", "Einsatz", "Ladendiebstahl");
            Assert.Contains(window.Labels(), text => text.Contains("Discord-Meldungen: 1") && text.Contains("Polizei: Täter flüchtig, Richtung Hafen."));
            // Each submission moves the status on. The default feedback gives Unterwegs, then
            // feedback index 1 gives Vor Ort in column 4.
            window.Click("Status übermitteln", "Einsatzstatus wurde übermittelt.");
            Assert.Equal("Unterwegs", window.Pick("Einsatz", "Einsatz", "Ladendiebstahl").Cells[4].Value);
            window.Choice("Rückmeldung").SelectedIndex = 1;
            window.Click("Status übermitteln", "Einsatzstatus wurde übermittelt.");
            Assert.Equal("Vor Ort", window.Pick("Einsatz", "Einsatz", "Ladendiebstahl").Cells[4].Value);
            // Sending again raises the message count to 2, which shows once the row is selected
            // again.
            window.Click("Discord-Meldung erneut senden", "erneut angefordert");
            window.Pick("Einsatz", "Einsatz", "Ladendiebstahl");
            Assert.Contains(window.Labels(), text => text.Contains("Discord-Meldungen: 2"));
            // A closed call no longer appears in the list.
            window.Click("Einsatz abschließen", "Der Einsatz wurde abgeschlossen.");
            Assert.DoesNotContain("Ladendiebstahl", Kinds(window.Table("Einsatz")));
        }
    }
}
