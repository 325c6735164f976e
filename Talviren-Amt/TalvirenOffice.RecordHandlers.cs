/*
 * Handles the office form's record actions: creating an intake, saving a counter visit, loading a
 * citizen file, searching the criminal register and looking up vehicles. Handlers build form data,
 * send it through Api or Write, and push returned rows into the RecordList fields. SearchCitizen
 * stores the loaded file in record, which SaveCounterVisit later sends as account_id, so a file
 * has to be loaded before a visit is saved. StaffCase enables only the inputs the selected kind
 * uses, and SaveCounterVisit sends empty values for disabled inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
internal sealed partial class TalvirenOffice : Form
{
    TextBox citizen, email, link, name, property, note, query, plate, details;
    ComboBox kind, faction, server;
    Dictionary<string, object>[] options, factions;
    /// <summary>
    /// Current citizen file, replaced by each SearchCitizen; its id goes with every counter visit
    /// and into the move picker's label.
    /// </summary>
    Dictionary<string, object> record;
    CheckedListBox classes;
    Action update;
    RecordList bans, documents, vehicles, records, results;
    bool review;
    Func<string, Task> openRecord, open;

    async Task CreateIntake()
    {
        var response = await Api(FormData("office_intake", new[] { "username", citizen.Text, "email", email.Text }));
        link.Text = TextOf(response, "activation_url");
        citizen.Clear(); email.Clear();
        // The inputs are cleared before the new record opens, using the id the server returned.
        await openRecord(TextOf(response, "id"));
    }
    async void CreateIntakeClicked(object sender, EventArgs arguments) { await Run(CreateIntake); }
    async void SaveCounterVisit(object sender, EventArgs arguments)
    {
        string choice = TextOf(options[kind.SelectedIndex], "key");
        // Faction index 0 has no entry in factions and yields an empty key, so selecting index 2
        // reads factions[1].
        string factionKey = faction.Enabled && faction.SelectedIndex > 0 ? TextOf(factions[faction.SelectedIndex - 1], "key") : "";
        string propertyNumber = property.Enabled ? property.Text : "";
        if (choice == "move")
        {
            using (var picker = new Form { Text = "Personalausweis · Wohnsitz ummelden", ClientSize = new Size(440, 155), StartPosition = FormStartPosition.CenterParent, Icon = Icon })
            {
                var label = new Label { Text = "Bürgerakte #" + TextOf(record, "id") + " · Neue RP-Immobiliennummer 01–46 wählen", Dock = DockStyle.Top, Height = 48 };
                var number = new NumericUpDown { Minimum = 1, Maximum = 46, Dock = DockStyle.Top };
                // A stored number that is not numeric or lies outside 1–46 leaves the picker at
                // its minimum of 1.
                if (int.TryParse(propertyNumber, out int value) && value >= 1 && value <= 46) number.Value = value;
                var confirm = new Button { Text = "Wohnsitz übernehmen", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 40 };
                picker.Controls.Add(number); picker.Controls.Add(label); picker.Controls.Add(confirm); picker.AcceptButton = confirm;
                // Closing the picker without confirming cancels the whole save, not just the move.
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                // The number is padded to two digits, so 7 is sent as 07.
                propertyNumber = number.Value.ToString("00");
            }
        }
        await Write(FormData("office_counter", new[] { "account_id", TextOf(record, "id"), "kind", choice, "issue_character_name", name.Enabled ? name.Text : "", "property_number", propertyNumber, "faction", factionKey, "note", note.Text, "driver_classes", SelectedClasses(classes) }));
    }
    void StaffCase()
    {
        string mode = TextOf(options[kind.SelectedIndex], "key");
        name.Enabled = mode != "move"; property.Enabled = mode == "person" || mode == "move"; faction.Enabled = mode == "faction" || mode == "duty"; classes.Enabled = mode == "driver";
    }
    void StaffKindChanged(object sender, EventArgs arguments) { update(); }
    async Task SearchCitizen(string id)
    {
        var response = await Api(FormData("office_search", new[] { "id", id }));
        record = Obj(Val(response, "record"));
        // record is assigned before this check, so after a failed search it holds the result
        // without an id.
        if (TextOf(record, "id").Length == 0) throw new InvalidOperationException("Keine zugängliche Bürgerakte gefunden.");
        bans.SetRecords(Rows(response, "bans")); documents.SetRecords(Rows(response, "documents")); vehicles.SetRecords(Rows(response, "vehicles"));
        SetStatus("Talviren-Konto-ID #" + id + " · Akte geladen.");
    }
    void ShowCase(object sender, EventArgs arguments) { details.Text = TextOf(Selected(records), "body"); }
    async Task LoadCriminalRegister()
    {
        var response = await Api(FormData("criminal_register", new[] { "query", query.Text }));
        records.SetRecords(Rows(response, "cases"));
    }
    async void SearchCriminalRegister(object sender, EventArgs arguments) { await Run(LoadCriminalRegister); }
    async Task LoadVehicles()
    {
        if (!review && String.IsNullOrWhiteSpace(plate.Text)) { SetStatus("Bitte ein RP-Kennzeichen eingeben."); return; }
        // Old results are emptied first so a failing request leaves no stale rows from an earlier
        // search.
        results.SetRecords(new Dictionary<string, object>[0]);
        // Review mode asks for the queue with no fields; otherwise the trimmed plate and the
        // server list's selected index are sent.
        var response = await Api(FormData(review ? "vehicle_queue" : "vehicle_lookup", review ? new string[0] : new[] { "plate", plate.Text.Trim(), "server", server.SelectedIndex.ToString() }));
        SetStatus(Rows(response, "vehicles").Length + " Fahrzeuge gefunden.");
        results.SetRecords(Rows(response, "vehicles"));
    }
    async void SearchVehicles(object sender, EventArgs arguments) { await Run(LoadVehicles); }
    async void OpenVehicle(object sender, EventArgs arguments)
    {
        // The selected vehicle's user_id opens its owner's citizen file.
        var row = Selected(results); if (row == null) { SetStatus("Bitte zuerst ein Fahrzeug auswählen."); return; }
        await Run(() => open(TextOf(row, "user_id")));
    }
}
