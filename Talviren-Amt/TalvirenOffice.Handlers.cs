/*
 * Event handlers and small state holders for the office window. Each handler reads its controls,
 * builds a named request with FormData, and passes it to the owning form's Write or Api method.
 * Handlers that act on a list row first take the selected record from a RecordList and show a
 * status hint when nothing is selected. Dispatch, decision and record-search groups each keep
 * references to their controls in public fields, which are filled in before the handlers are
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class TalvirenOffice : Form {
    private sealed partial class RequestForm {
        public async void SubmitRequest(object sender, EventArgs e) {
            // Combo box positions map to fixed request codes by index: with kind at index 1 and
            // purpose at index 2, the request sends "driver" and "replace". The order of items in
            // the combo boxes must match these arrays.
            await owner.Write(FormData("office_request", "kind", new string[]{"person","driver","weapon","move","passenger"}[kind.SelectedIndex], "request_purpose", new string[]{"first","renew","replace"}[purpose.SelectedIndex], "property_number", property.Text, "applicant_discord_id", discord.Text, "reason", reason.Text));
        }

        public void ShowDecisionNote() {
            // An empty or missing decision_note falls back to a German placeholder, so the label
            // never stays blank.
            string decisionNote = TextOf(records.Selected, "decision_note");
            note.Text = string.IsNullOrEmpty(decisionNote) ? "Für diesen Antrag liegt noch keine Rückmeldung vor." : decisionNote;
        }

        public void ShowClicked(object sender, EventArgs e) {
            show();
        }
    }

    private sealed class DispatchHandlers {
        public Dictionary<string, object>[] all;
        public ComboBox serverFilter;
        public RecordList grid;
        public Label details;
        public Action read;
        public ComboBox next;
        public TalvirenOffice owner;

        /// <summary>
        /// Filters the full `all` array rather than the rows the grid currently shows, so switching
        /// the filter back and forth never loses rows. Index 0 means every server; any other index
        /// is compared as text with server_id, so index 2 keeps rows whose server_id is "2".
        /// </summary>
        public void FilterChanged(object sender, EventArgs e) {
            int server = serverFilter.SelectedIndex;
            grid.SetRecords(all.Where(row => server == 0 || TextOf(row, "server_id") == server.ToString()).ToArray());
        }

        public void ShowDetails() {
            Dictionary<string, object> selected = Selected(grid);
            // With no selection, a placeholder is shown; otherwise priority and instructions are
            // joined with a middle dot.
            details.Text = selected == null ? "Keine Einsatzdetails ausgewählt." : "Priorität: " + TextOf(selected, "priority") + " · " + TextOf(selected, "instructions");
        }

        public void ReadClicked(object sender, EventArgs e) {
            read();
        }

        public async void StatusClicked(object sender, EventArgs e) {
            Dictionary<string, object> selected = Selected(grid);
            if (selected == null) {
                owner.SetStatus("Bitte zuerst einen Einsatz auswählen.");
            } else {
                // The new status comes from the position in the `next` combo box: 0 sends
                // "unterwegs", 1 "vor_ort", 2 "fertig". The faction is sent along with the id.
                await owner.Write(FormData("dispatch_status", "id", TextOf(selected, "id"), "faction", TextOf(selected, "faction"), "status", new string[]{"unterwegs","vor_ort","fertig"}[next.SelectedIndex]));
            }
        }

        public async void ResendClicked(object sender, EventArgs e) {
            Dictionary<string, object> selected = Selected(grid);
            if (selected == null) {
                owner.SetStatus("Bitte zuerst einen Fraktionsauftrag auswählen.");
            } else {
                await owner.Write(FormData("dispatch_resend", "id", TextOf(selected, "id"), "faction", TextOf(selected, "faction")));
            }
        }

        public async void CloseClicked(object sender, EventArgs e) {
            Dictionary<string, object> selected = Selected(grid);
            if (selected == null) {
                owner.SetStatus("Bitte zuerst einen Einsatz auswählen.");
            } else {
                string id = TextOf(selected, "id");
                // Closing needs a Yes in the confirmation box; any other answer sends nothing.
                if (MessageBox.Show(owner, "Einsatz #" + id + " für alle Fraktionen abschließen?", "Leitstelle", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    await owner.Write(FormData("dispatch_close", "id", id));
                }
            }
        }
    }

    private sealed class DispatchCreateHandlers {
        public ComboBox server;
        public ComboBox priority;
        public TextBox kind;
        public TextBox location;
        public Dictionary<string, TextBox> fields;
        public CheckBox notify;
        public TalvirenOffice owner;

        public async void CreateClicked(object sender, EventArgs e) {
            // The server is sent as position plus one, so the first entry sends "1". This matches
            // the dispatch filter, where position 0 stands for all servers and server ids start at
            // 1.
            Dictionary<string, object> data = FormData("dispatch_create", "server", (server.SelectedIndex + 1).ToString(), "kind", kind.Text, "location", location.Text, "priority", new string[]{"normal","hoch","sofort"}[priority.SelectedIndex]);
            // Instructions are sent as a nested dictionary from each field's key to its current
            // text, not as separate top-level entries.
            data["instructions"] = fields.ToDictionary(field => field.Key, field => field.Value.Text);
            data["notify"] = notify.Checked;
            await owner.Write(data);
        }
    }

    /// <summary>
    /// Holds the controls shared by the decision buttons. Each DecisionHandler points to one
    /// DecisionForm and adds its own decision value.
    /// </summary>
    private sealed class DecisionForm {
        public RecordList grid;
        public CheckedListBox classes;
        public TextBox issueName;
        public TextBox note;
        public TalvirenOffice owner;
    }

    private sealed class DecisionHandler {
        public DecisionForm form;
        public string value;

        public async void DecideClicked(object sender, EventArgs e) {
            Dictionary<string, object> selected = Selected(form.grid);
            if (selected == null) {
                form.owner.SetStatus("Bitte einen Antrag auswählen.");
            } else {
                // The note, the name to issue and the selected driver classes are sent with every
                // decision, whatever the decision value is.
                await form.owner.Write(FormData("office_decide", "id", TextOf(selected, "id"), "decision", value, "note", form.note.Text, "issue_character_name", form.issueName.Text, "driver_classes", form.owner.SelectedClasses(form.classes)));
            }
        }
    }

    private sealed class RecordSearch {
        public TextBox term;
        public RecordList grid;
        public TableLayoutPanel recordPanel;
        /// <summary>
        /// Both SearchClicked and RefreshClicked run this same delegate, so searching and
        /// refreshing send the same query.
        /// </summary>
        public Func<Task> query;
        public Func<string, Task> openRecord;
        public TalvirenOffice owner;

        public async void SearchClicked(object sender, EventArgs e) {
            await query();
        }

        public async void OpenClicked(object sender, EventArgs e) {
            Dictionary<string, object> selected = Selected(grid);
            if (selected == null) {
                owner.SetStatus("Bitte zuerst einen Aktenfall auswählen.");
            } else {
                // The record is opened by its account_id, not by the row id.
                await openRecord(TextOf(selected, "account_id"));
            }
        }

        public async void RefreshClicked(object sender, EventArgs e) {
            await query();
        }

        internal sealed class RecordScope {
            public RecordSearch search;
            public Dictionary<string, object> record;
            public RecordList docs;
            public string accountId;

            internal sealed class DocumentScope {
                public RecordScope recordScope;
                public RecordSearch search;
                public Dictionary<string, object> doc;

                /// <summary>
                /// Reopens the account through the search's openRecord delegate, using the account
                /// id kept in the parent record scope.
                /// </summary>
                public Task OpenAccount() {
                    return search.openRecord(recordScope.accountId);
                }
            }

            internal sealed class DialogScope {
                public Form dialog;
            }

            internal sealed class EditorScope {
                public TextBox rpName;
                public CheckedListBox classes;
            }

            internal sealed class SaveScope {
                public EditorScope editor;
                public DialogScope dialogScope;
                public DocumentScope document;
                public RecordScope recordScope;
                public RecordSearch search;
                public TextBox reason;
                public Button save;

                public async void SaveClicked(object sender, EventArgs e) {
                    // The button stays disabled while the request is running, so a second click
                    // cannot send the edit twice; it is enabled again only on failure.
                    save.Enabled = false;
                    try {
                        // When no class list exists, driver_classes is sent as an empty string
                        // instead of a class selection.
                        Dictionary<string, object> result = await search.owner.Api(FormData("rp_document_edit", "id", TextOf(document.doc, "id"), "character_name", editor.rpName.Text, "driver_classes", editor.classes == null ? "" : search.owner.SelectedClasses(editor.classes), "note", reason.Text));
                        search.owner.SetStatus(TextOf(result, "message"));
                        // The dialog result is set only after the call succeeds and the server's
                        // message is shown in the status bar.
                        dialogScope.dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error) {
                        // The error is shown with the dialog as its owner, and the button is
                        // enabled again so the user can correct the input and retry.
                        MessageBox.Show(dialogScope.dialog, error.Message, "Dokument aktualisieren");
                        save.Enabled = true;
                    }
                }
            }
        }
    }
}
