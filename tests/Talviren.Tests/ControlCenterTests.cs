/*
 * Exercises the owner's control center: bot orders and the website maintenance switch. Owner signs
 * in, opens the page and waits until the send button is enabled, which shows the bot status has
 * loaded. Orders reads the order count straight from the server, so a test can compare it before
 * and after an action.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ControlCenterTests
{
    static Window Owner()
    {
        Window window = new Window();
        window.SignIn("owner@talviren.example", "owner2026");
        window.Go("Control Center");
        window.Until(() => window.Button("Auftrag senden").Enabled, "bot status");
        return window;
    }

    static int Orders()
    {
        return ((object[])Site.Api(Site.SignIn("owner@talviren.example", "owner2026"), "bot_status")["orders"]).Length;
    }

    [Fact]
    public void OrderWithReasonIsRecordedAndListedWithoutReasonNothingIsSent()
    {
        using (Window window = Owner())
        {
            int before = Orders();
            // Sending without a reason must leave the server's order count unchanged.
            window.Button("Auftrag senden").PerformClick();
            Assert.Equal(before, Orders());
            // Index 2 is the restart action, which the newest history row shows as Neustarten.
            window.Choice("Prozessaktion").SelectedIndex = 2;
            window.Input("Grund für den Auftrag").Text = "Bot reagiert nicht auf Befehle.";
            // The Yes answer is set up before the click that raises the confirmation.
            window.Dialogs(Window.Press("Yes"));
            window.Click("Auftrag senden", "Der Auftrag wurde im Stadtbüro erfasst.");
            // History lists the newest entry first, so row 0 is the order just recorded, with its
            // action, state and reason in the first three cells.
            window.Until(() => window.Table("Ergebnis").Rows.Count == before + 1, "history");
            DataGridViewRow latest = window.Table("Ergebnis").Rows[0];
            Assert.Equal(new object[] { "Neustarten", "Erfasst · wartet auf den Steuerdienst", "Bot reagiert nicht auf Befehle." }, latest.Cells.Cast<DataGridViewCell>().Take(3).Select(cell => cell.Value));
        }
    }

    [Fact]
    public void MaintenanceModeSwitchesOnAndOff()
    {
        using (Window window = Owner())
        {
            // Two passes run in order, switching maintenance on and then off. Each is confirmed,
            // and the test waits until the matching website status label appears.
            foreach (string state in new[] { "aktiviert", "deaktiviert" })
            {
                window.Dialogs(Window.Press("Yes"));
                window.Click("Wartungsmodus", "Der Wartungsmodus wurde " + state + ".");
                window.Until(() => window.Labels().Any(text => text.EndsWith(state == "aktiviert" ? "Website: Wartung aktiv" : "Website: aktiv")), "site status");
            }
        }
    }
}
