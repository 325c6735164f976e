/*
 * Checks the criminal register, the vehicle authority and the police roadside check against seeded
 * data and fresh citizens. Officer signs in with the given credentials and opens a page. Column
 * reads one grid column as strings, so exact lists can be compared.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class PoliceTests
{
    static Window Officer(string email, string password, string page)
    {
        Window window = new Window();
        window.SignIn(email, password);
        window.Go(page);
        return window;
    }

    static string[] Column(DataGridView table, int index)
    {
        return table.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[index].Value).ToArray();
    }

    [Fact]
    public void CriminalRegisterListsMatchesAndReadsTheSelectedEntry()
    {
        using (Window window = Officer("polizei@talviren.example", "polizei2026", "Strafregister"))
        {
            window.Input("Kontoname, Konto-ID oder Aktennummer").Text = "Mara";
            window.Click("Einträge laden", "Das Register wurde aktualisiert.");
            // The search matches two seeded entries, listed in this order.
            Assert.Equal(new[] { "SR-2026-0012", "SR-2026-0047" }, Column(window.Table("Aktennummer"), 0));
            window.Pick("Aktennummer", "Aktennummer", "SR-2026-0047");
            Assert.Contains("Vorgang: Sachbeschädigung am Hafen", window.Input("Ausgewählter Eintrag").Text);
        }
    }

    [Fact]
    public void VehicleAuthorityDecidesAndOpensRecords()
    {
        using (Window window = Officer("zulassung@talviren.example", "zulassung2026", "Zulassungsbehörde"))
        {
            window.Button("Zulassungen laden").PerformClick();
            // The test waits for the three seeded vehicle cases, then clears the selection so that
            // approving with nothing chosen gives the selection message.
            window.Until(() => !window.Busy && window.Table("Halter").Rows.Count == 3);
            window.Table("Halter").ClearSelection();
            Assert.Equal("Bitte wähle zuerst einen Fahrzeugvorgang aus.", window.Click("Zulassen", "Fahrzeugvorgang"));
            window.Pick("Halter", "Kennzeichen", "TV-ML 77");
            // Approval issues a new 24-character code of capital letters and digits. After that
            // the case can no longer be denied, but it can still be deregistered.
            Assert.Matches("^Fahrzeug TV-ML 77 zugelassen\\. Neuer Code: [A-Z0-9]{24}$", window.Click("Zulassen", "zugelassen"));
            Assert.Equal("Dieser Fahrzeugantrag ist nicht mehr offen.", window.Click("Ablehnen", "offen"));
            // The content panel is passed so the vehicle's deregistration button is pressed, not
            // the sign-out button with the same caption.
            Assert.Equal("Fahrzeug TV-ML 77 abgemeldet.", window.Click("Abmelden", "abgemeldet", window.Field<Panel>("content")));
            window.Button("Akte des Halters öffnen").PerformClick();
            // The holder's record must list exactly that one account and include an identity card
            // among its documents.
            window.Until(() => !window.Busy && Column(window.Table("Bürgerkonto"), 0).SequenceEqual(new[] { "Mara Lenz" }));
            Assert.Contains("Personalausweis", Column(window.Table("Dokument"), 0));
            window.Input("RP-Name, Roblox-/Discord-Name oder ID").Text = "JonasAmt";
            window.Button("Bürger suchen").PerformClick();
            window.Pick("Bürgerkonto", "Bürgerkonto", "Jonas Brandt");
            window.Button("Ausgewählte Akte öffnen").PerformClick();
            // The vehicle grid is the only one with four columns. This citizen's record holds
            // exactly one plate.
            window.Until(() => !window.Busy && window.Find<DataGridView>(table => table.Columns.Count == 4).Rows.Count == 1);
            Assert.Equal(new[] { "TV-JB 3" }, Column(window.Find<DataGridView>(table => table.Columns.Count == 4), 0));
        }
    }

    [Fact]
    public void PoliceCheckFindsPlatesAndCitizensAndSeizesOnlyAfterConfirming()
    {
        string email = Site.NewCitizen("Paul Richter");
        string code = Site.Issue(email, "RP-Waffenschein", "Paul Richter");
        using (Window window = Officer("polizei@talviren.example", "polizei2026", "Polizeikontrolle"))
        {
            // A lowercase prefix on server index 2 still finds both seeded plates, in this order.
            window.Input("RP-Kennzeichen").Text = "tv-";
            window.Choice("EH-Server").SelectedIndex = 2;
            window.Button("Kennzeichen suchen").PerformClick();
            window.Until(() => !window.Busy && window.Table("Halter").Rows.Count > 0);
            Assert.Equal(new[] { "TV-ML 77", "TV-JB 3" }, Column(window.Table("Halter"), 0));
            window.Input("RP-Name, Roblox-/Discord-Name oder ID").Text = "Paul Richter";
            window.Button("Bürger suchen").PerformClick();
            window.Pick("Bürgerkonto", "Bürgerkonto", "Paul Richter");
            window.Button("Ausgewählte Akte öffnen").PerformClick();
            window.Pick("Dokument", "Dokument", "RP-Waffenschein");
            // Entering the document's code shows its check line before any seizure is attempted.
            window.Input("24-stelliger Prüfcode").Text = code;
            window.Button("Dokument anzeigen").PerformClick();
            window.Until(() => window.Labels().Any(text => text.StartsWith("RP-Waffenschein · Paul Richter · Gültig bis")), "check line");
            window.Input("Begründung").Text = "Bei Kontrolle gefälscht vorgezeigt.";
            // Answering No to the confirmation must leave the document valid on the public lookup.
            // Only the Yes run seizes it, after which both the check line and the citizen's copy
            // read Eingezogen am.
            window.Dialogs(Window.Press("No"));
            window.Click("Dokument einziehen", "Die Prüfung ist noch nicht bestätigt.");
            Assert.StartsWith("Gültig bis", (string)Site.Api(null, "public", "code", code)["valid"]);
            window.Dialogs(Window.Press("Yes"));
            window.Click("Dokument einziehen", "Das Dokument wurde eingezogen.");
            Assert.Contains(window.Labels(), text => text.StartsWith("RP-Waffenschein · Paul Richter · Eingezogen am"));
            Assert.StartsWith("Eingezogen am", (string)Site.Row(Site.SignIn(email, "geheim2026"), "documents", "type", "RP-Waffenschein")["valid"]);
        }
    }

    [Fact]
    public void UnknownCodeIsRefused()
    {
        using (Window window = Officer("polizei@talviren.example", "polizei2026", "Polizeikontrolle"))
        {
            window.Input("24-stelliger Prüfcode").Text = "TLV000000000000000000000";
            // A code that no document carries is refused with the server's message.
            Assert.Equal("Zu diesem Prüfcode gibt es kein RP-Dokument.", window.Click("Dokument anzeigen", "Prüfcode"));
        }
    }
}
