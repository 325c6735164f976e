/*
 * Connects the office window to the website through one JSON POST endpoint. Api sends a payload
 * with the session token and returns the parsed reply. Run wraps each operation so only one runs
 * at a time and failures become status text. Write adds a snapshot reload after a change. The page
 * helper classes keep a reference back to the form and call these methods from button handlers. A
 * citizen search fills the people list, and opening a selected person fills the documents,
 * vehicles and bans lists from a second call keyed by id.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class TalvirenOffice:Form {
    private sealed partial class OfficePage {
        public TalvirenOffice office;
        public TextBox name;
        public RecordList people, documents, vehicles, bans, results;
    }

    private sealed class CitizenSelection {
        public OfficePage page;
        public Dictionary<string, object> row;
        public async Task Load() {
            // Uses the selected row's id rather than the typed name, so the detail lists match the
            // person picked even if the search box has changed since.
            Dictionary<string, object> data=await page.office.Api(FormData("office_search", "id", TextOf(row, "id")));
            page.documents.SetRecords(Rows(data, "documents")); page.vehicles.SetRecords(Rows(data, "vehicles")); page.bans.SetRecords(Rows(data, "bans"));
        }
    }

    private sealed partial class OfficePage {
        public async Task SearchCitizens() {
            if (String.IsNullOrWhiteSpace(name.Text)) { office.SetStatus("Bitte einen Namen oder eine ID eingeben."); return; }
            // All four lists are cleared before the call, so a failed search leaves them empty
            // instead of showing the previous citizen's details next to a new query.
            people.SetRecords(new Dictionary<string,object>[0]); documents.SetRecords(new Dictionary<string,object>[0]); vehicles.SetRecords(new Dictionary<string,object>[0]); bans.SetRecords(new Dictionary<string,object>[0]);
            Dictionary<string, object> data=await office.Api(FormData("office_search", "query", name.Text.Trim()));
            office.SetStatus(Rows(data, "matches").Length+" Bürgerkonten gefunden.");
            people.SetRecords(Rows(data, "matches"));
        }
        public async void SearchClicked(object sender, EventArgs e) {
            await office.Run(SearchCitizens);
        }
        public async void OpenSelected(object sender, EventArgs e) {
            // With nothing selected, it returns before Run, so there is no busy state and no
            // status change.
            CitizenSelection selection=new CitizenSelection(); selection.page=this; selection.row=Selected(people);
            if (selection.row==null) return;
            await office.Run(selection.Load);
        }
    }

    private sealed class NoteField {
        public TextBox note;
    }

    private sealed class VehicleDecision {
        public NoteField notes;
        public OfficePage page;
        public string choice;
        /// <summary>
        /// choice is fixed per instance and sent as the decision value. The note is sent exactly as
        /// typed, and it may be empty.
        /// </summary>
        public async void ReviewVehicle(object sender, EventArgs e) {
            Dictionary<string, object> vehicle=Selected(page.results); if (vehicle==null) { page.office.SetStatus("Bitte zuerst ein Fahrzeug auswählen."); return; }
            if (MessageBox.Show(page.office, "Ausgewählten Fahrzeugvorgang bearbeiten?", "Zulassungsbehörde", MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
            // The confirmation appears even while another operation runs, but Run then drops the
            // request because busy is set.
            await page.office.Write(FormData("vehicle_decide", "id", TextOf(vehicle, "id"), "decision", choice, "note", notes.note.Text));
        }
    }

    private sealed class PoliceCheck {
        public TextBox code;
        public Label result;
        public TextBox note;
        public TalvirenOffice office;
        public async void LookupClicked(object sender, EventArgs e) {
            await office.Run(LookupCode);
        }
        public async void Seize(object sender, EventArgs e) {
            if (MessageBox.Show(office, "Soll das RP-Dokument eingezogen werden?", "Talviren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)!=DialogResult.Yes) return;
            await office.Write(FormData("office_seize", "code", code.Text, "note", note.Text));
        }
        public async Task LookupCode() {
            // The label is cleared first so the previous code's result does not stay visible if
            // this lookup throws.
            result.Text=""; Dictionary<string, object> data=await office.Api(FormData("office_id_lookup", "code", code.Text));
            ShowResult(result, data);
        }
    }

    private async Task<Dictionary<string, object>> Api(Dictionary<string, object> payload, bool auth = true) {
        using (var message = new HttpRequestMessage(HttpMethod.Post, new Uri(Origin, "desktop-api.php"))) {
            // The token header is attached only when auth is true and a token exists, so
            // unauthenticated calls go out without it.
            if (auth && token != null) message.Headers.TryAddWithoutValidation("X-Talviren-Desktop-Token", token);
            message.Content = new StringContent(Json.Serialize(payload), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await Http.SendAsync(message)) {
                // A 401 on an authenticated call drops the token and model and re-renders. The
                // body is still parsed below and its error is thrown.
                if (auth && response.StatusCode == HttpStatusCode.Unauthorized && token != null) {
                    token = null;
                    model = null;
                    Render();
                }
                string text=await response.Content.ReadAsStringAsync();
                // Any parse failure becomes one InvalidOperationException, which Run shows as
                // status text. The payload variable is reused to hold the reply.
                try { payload = Obj(Json.DeserializeObject(text)); }
                catch { throw new InvalidOperationException("Die Website-Schnittstelle antwortet nicht wie erwartet. Prüfe das Website-Update."); }
                // A non-success status throws the reply's "error" text. If that text is empty, Run
                // shows its generic failure message instead.
                if (!response.IsSuccessStatusCode) {
                    throw new InvalidOperationException(TextOf(payload, "error"));
                }
                return payload;
            }
        }
    }

    private async Task Run(Func<Task> action) {
        // Calls made while busy or in preview are ignored, not queued.
        if (busy || preview) return;
        busy=true; UpdateToolbar(); SetStatus("Synchronisiert mit server.example …");
        // Only InvalidOperationException messages reach the user. Any other exception, such as a
        // network failure, shows the generic connection text.
        try { await action(); }
        catch(InvalidOperationException error) { SetStatus(String.IsNullOrEmpty(error.Message) ? "Vorgang fehlgeschlagen." : error.Message); }
        catch { SetStatus("Verbindung fehlgeschlagen. Bitte versuche es erneut."); }
        finally { busy=false; UpdateToolbar(); }
    }
    // Sends one change, shows the website's answer and reloads the snapshot.
    private Task Write(Dictionary<string, object> payload) {
        // The website's message is set after Refresh because Refresh writes its own timestamp
        // status, which would otherwise replace it.
        return Run(async delegate { Dictionary<string, object> result=await Api(payload); await Refresh(); SetStatus(TextOf(result, "message")); });
    }
    private async Task Refresh() {
        Dictionary<string, object> data=await Api(FormData("snapshot")); model=data;
        // && binds tighter than ||, so each page is checked against its own flag. For example, on
        // "Polizeikontrolle" with can_seize false, the page falls back to "Übersicht".
        if (page=="Amtsleitung" && !Flag(model, "can_review") || page=="Polizeikontrolle" && !Flag(model, "can_seize")) page="Übersicht";
        Render(); SetStatus("Synchronisiert · "+DateTime.Now.ToString("HH:mm:ss"));
    }

    private sealed partial class SnapshotState {
        public TalvirenOffice office;
        public Dictionary<string, object> data;
    }
}
