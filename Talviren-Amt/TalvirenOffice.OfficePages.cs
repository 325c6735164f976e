using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class TalvirenOffice : Form
{
    /// <summary>
    /// Renders the given document row as a 1200×756 ID-card bitmap and shows it in a modal dialog
    /// with a save button. The picture is drawn once before the dialog opens, so later changes to
    /// the row do not reach it.
    /// </summary>
    private void ShowDocumentPng(Dictionary<string, object> row)
    {
        // The type alone picks one of three six-colour palettes. The indices are used as 0
        // background, 1 top and bottom rails, 2 accent strip and field captions, 3 photo panel, 4
        // muted captions and 5 main text. Any type other than the two named ones gets the third
        // palette.
        string type = TextOf(row, "type");
        string[] palette = type == "Staff-Ausweis" ? new[] { "#281923", "#101017", "#ec506a", "#352633", "#ffa8be", "#fff4f6" }
            : type == "Führerschein" ? new[] { "#eef3f8", "#182536", "#4683ac", "#cfdee9", "#c2eaff", "#162536" }
            : new[] { "#f5f2e8", "#293b37", "#bd374d", "#dce2d2", "#fae7cd", "#1f302c" };
        // The dialog is disposed when this using block ends, which only happens after the modal
        // ShowDialog call near the end has returned.
        using (Form dialog = new Form())
        {
        dialog.Text = "Talviren · " + TextOf(row, "type");
        dialog.ClientSize = new Size(850, 510);
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.Icon = Icon;
        // Every GDI object the drawing needs is created in one using chain. The bitmap, brushes,
        // fonts and logo stream therefore stay alive while the modal dialog is open, where the
        // save handler still reads png, and are released once it closes. The bitmap is larger than
        // the 850×510 client area, and the picture box scales it down.
        using (Bitmap png = new Bitmap(1200, 756))
        using (Graphics g = Graphics.FromImage(png))
        using (Stream logoStream = BrandResource("logo.png"))
        using (Image logo = Image.FromStream(logoStream))
        using (SolidBrush rail = new SolidBrush(ColorTranslator.FromHtml(palette[1])))
        using (SolidBrush accent = new SolidBrush(ColorTranslator.FromHtml(palette[2])))
        using (SolidBrush ink = new SolidBrush(ColorTranslator.FromHtml(palette[5])))
        using (SolidBrush soft = new SolidBrush(ColorTranslator.FromHtml(palette[4])))
        using (SolidBrush photoPanel = new SolidBrush(ColorTranslator.FromHtml(palette[3])))
        using (Font label = new Font("Segoe UI", 13, FontStyle.Bold))
        using (Font title = new Font("Segoe UI", 32, FontStyle.Bold))
        using (Font normal = new Font("Segoe UI", 19, FontStyle.Bold))
        using (Font code = new Font("Consolas", 24, FontStyle.Bold))
        using (StringFormat clip = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Layout is in bitmap pixels: the header rail spans y 0–147 with a 7-pixel accent line
            // under it, and the footer rail runs from 580 to the bottom edge at 756. The photo
            // panel covers x 892–1147 and y 194–533.
            g.Clear(ColorTranslator.FromHtml(palette[0]));
            g.FillRectangle(rail, 0, 0, 1200, 147);
            g.FillRectangle(accent, 0, 147, 1200, 7);
            g.FillRectangle(rail, 0, 580, 1200, 176);
            g.FillRectangle(photoPanel, 892, 194, 255, 339);
            g.DrawImage(logo, new Rectangle(52, 30, 87, 87));
            g.DrawString("TALVIREN ROLEPLAY", normal, Brushes.White, 163, 43);
            g.DrawString("ROBLOX · EMERGENCY HAMBURG", label, soft, 164, 92);
            g.DrawString("RP-DOKUMENT", label, soft, 986, 58);
            // The clip format keeps text on one line and ends it with an ellipsis when it
            // overflows its rectangle, so a long title cannot run into the photo panel.
            g.DrawString(TextOf(row, "type"), title, ink, new RectangleF(52, 173, 810, 75), clip);
            // Draws a caption in the accent colour and its value 25 pixels lower, inside a clipped
            // box 44 pixels high and of the given width. All field calls below share the graphics,
            // fonts and brushes captured here.
            Action<string, string, int, int, int> field = delegate(string name, string value, int x, int y, int width)
            {
                g.DrawString(name, label, accent, x, y);
                g.DrawString(value, normal, ink, new RectangleF(x, y + 25, width, 44), clip);
            };
            field("RP-NAME", TextOf(row, "character"), 52, 279, 790);
            field("AUSGESTELLT", TextOf(row, "issued"), 52, 379, 365);
            field("GÜLTIGKEIT", TextOf(row, "valid"), 456, 379, 390);
            string rank = TextOf(row, "staff_rank");
            string classes = TextOf(row, "classes");
            string property = TextOf(row, "property");
            // At most one extra field goes into the row at y 477. A non-empty staff rank wins over
            // vehicle classes, and classes win over a property; with none of the three the row
            // stays empty.
            if (rank.Length > 0)
            {
                string discord = TextOf(row, "discord_name");
                field("DISCORD", discord.Length > 0 ? discord : "Nicht hinterlegt", 52, 477, 390);
                field("TEAMRANG", rank, 456, 477, 400);
            }
            else if (classes.Length > 0)
            {
                field("FAHRZEUGKLASSEN", classes, 52, 477, 800);
            }
            else if (property.Length > 0)
            {
                field("RP-IMMOBILIE", property, 52, 477, 395);
            }
            // The portrait is read from the shared model, not from the row, so the photo drawn is
            // the model's regardless of which document row is shown.
            string photo = TextOf(model, "document_portrait");
            bool hasPhoto = false;
            if (photo.Length > 0)
            {
                try
                {
                    using (MemoryStream source = new MemoryStream(Convert.FromBase64String(photo)))
                    using (Image image = Image.FromStream(source))
                    {
                        // Fits the image into a 231×309 box without distortion and centres it on
                        // (1019, 363), the middle of the photo panel. Example: a 600×800 photo
                        // gives scale min(0.385, 0.386) = 0.385, so it is drawn 231×308 with its
                        // top-left corner at (904, 209).
                        double scale = Math.Min(231D / image.Width, 309D / image.Height);
                        int width = (int)(image.Width * scale);
                        int height = (int)(image.Height * scale);
                        g.DrawImage(image, new Rectangle(1019 - width / 2, 363 - height / 2, width, height));
                        hasPhoto = true;
                    }
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }
            if (!hasPhoto) { g.DrawString("Kein RP-Foto", label, ink, 962, 350); }
            string codeText = TextOf(row, "code");
            g.DrawString("PRÜFCODE", label, soft, 52, 605);
            // An empty code is replaced by a notice on the card, while the copy box further down
            // is only added when a real code exists.
            g.DrawString(codeText.Length > 0 ? codeText : "Kein gültiger Prüfcode", code, Brushes.White, 52, 641);
            g.DrawString("Nur für Roblox-Rollenspiel · EH Server 1 und 2", label, soft, 52, 700);
            // The picture box holds a reference to png, which the using chain disposes after the
            // dialog closes.
            PictureBox view = new PictureBox { Dock = DockStyle.Fill, Image = png, SizeMode = PictureBoxSizeMode.Zoom };
            Button save = new Button { Text = "PNG speichern", Dock = DockStyle.Bottom, Height = 42 };
            save.Click += delegate
            {
                // Save errors, such as a locked or read-only target, are reported in a message box
                // owned by the dialog. The dialog stays open so the user can pick another path.
                using (SaveFileDialog picker = new SaveFileDialog { Filter = "PNG-Bild|*.png", FileName = "talviren-rp-ausweis.png" })
                    if (picker.ShowDialog(dialog) == DialogResult.OK)
                        try { png.Save(picker.FileName, System.Drawing.Imaging.ImageFormat.Png); }
                        catch (Exception error) { MessageBox.Show(dialog, error.Message, "PNG konnte nicht gespeichert werden"); }
            };
            // The fill-docked view is added before the bottom-docked controls. WinForms lays out
            // docked controls in reverse order of addition, so the save button sits at the very
            // bottom, the code box above it, and the picture takes the remaining space.
            dialog.Controls.Add(view);
            if (codeText.Length > 0)
            {
                TextBox codeField = new TextBox
                {
                    Text = codeText,
                    ReadOnly = true,
                    Dock = DockStyle.Bottom,
                    AccessibleName = "Prüfcode zum Kopieren"
                };
                // Selecting all on click lets the read-only code be copied in one step.
                codeField.Click += delegate { codeField.SelectAll(); };
                dialog.Controls.Add(codeField);
            }
            dialog.Controls.Add(save);
            dialog.ShowDialog(this);
        }
        }
    }

    /// <summary>
    /// Adds a caption and a five-entry checklist of vehicle classes to the panel and returns the
    /// list. The first character of each entry is the class letter that SelectedClasses and the
    /// document editor read.
    /// </summary>
    private CheckedListBox DriverClasses(TableLayoutPanel panel)
    {
        panel.Controls.Add(LabelText("Fahrzeugklassen für den Führerschein", 10, Ink, false));
        CheckedListBox classes = new CheckedListBox { CheckOnClick = true, Width = 360, Height = 100 };
        classes.Items.AddRange(new object[] { "B · Auto", "A · Motorrad", "C · LKW", "D · Bus", "T · Traktor" });
        panel.Controls.Add(classes);
        return classes;
    }

    private string SelectedClasses(CheckedListBox list)
    {
        // Joins the class letters of the checked items in list order with commas; for example,
        // checking "B · Auto" and "C · LKW" gives "B,C". Nothing checked gives an empty string,
        // which callers treat as no class chosen.
        return string.Join(",", list.CheckedItems.Cast<string>().Select(item => item.Substring(0, 1)));
    }

    /// <summary>
    /// Builds the dispatch page: a server-filtered grid of calls from the model, a detail label for
    /// the selected row, and a status report button. With the dispatch-manage flag it also adds
    /// resend and close buttons plus the dispatch form.
    /// </summary>
    private void Calls(TableLayoutPanel body)
    {
        Header(body, "Leitstelle", "Einsätze und Fraktionsaufträge für beide Emergency-Hamburg-Server.");
        TableLayoutPanel card = Card(body, "Einsatzübersicht");
        // all is a snapshot of the model's calls taken when the page is built, and every handler
        // below looks rows up in this array.
        Dictionary<string, object>[] all = Rows(model, "calls"); ComboBox servers = Select(card, "Server auswählen", new[] { "Beide Server", "EH Server 1", "EH Server 2" });
        // Column order matters here, because the handlers read the call number from cell index 5,
        // the "id" column.
        DataGridView calls = Cards(card, all, new[] { "kind", "location", "server_id", "faction_label", "status_label", "id" }, new[] { "Einsatz", "RP-Ort", "EH-Server", "Fraktion", "Status", "Nr." });
        Label details = LabelText("", 10, Muted, false); details.MaximumSize = new Size(580, 0); card.Controls.Add(details);
        servers.SelectedIndexChanged += delegate
        {
            // Index 0 and no selection (−1) both mean both servers; the resulting empty string
            // lets every row through the filter.
            string selected = servers.SelectedIndex <= 0 ? "" : servers.SelectedIndex == 1 ? "EH Server 1" : "EH Server 2";
            Dictionary<string, object>[] shown = all.Where(item => selected.Length == 0 || TextOf(item, "server_id") == selected).ToArray();
            // The grid is rebound to new six-key dictionaries carrying only the displayed columns.
            // That is why the detail label and the actions look the full row up again in all by
            // id.
            calls.DataSource = shown.Select(item => new Dictionary<string, object>
            {
                { "kind", TextOf(item, "kind") }, { "location", TextOf(item, "location") },
                { "server_id", TextOf(item, "server_id") }, { "faction_label", TextOf(item, "faction_label") },
                { "status_label", TextOf(item, "status_label") }, { "id", TextOf(item, "id") }
            }).ToList();
        };
        // Shows the reported time, server and note of the selected call, or clears the label when
        // nothing is selected. It runs once right away so the label matches the initial selection.
        Action read = delegate
        {
            if (calls.SelectedRows.Count == 0)
            {
                details.Text = "";
                return;
            }
            // Parsing the id cell as an int throws on a non-numeric cell, and the matching First
            // throws if the id is not in all.
            int id = int.Parse(calls.SelectedRows[0].Cells[5].Value.ToString());
            Dictionary<string, object> item = all.First(value => TextOf(value, "id") == id.ToString());
            details.Text = TextOf(item, "reported") + "\r\n" + TextOf(item, "server_id") + "\r\n" + TextOf(item, "note");
        };
        calls.SelectionChanged += delegate { read(); };
        read();
        ComboBox next = Select(card, "Rückmeldung", new[] { "Unterwegs", "Vor Ort", "Auftrag erledigt" });
        card.Controls.Add(ActionButton("Status übermitteln", delegate
        {
            if (calls.SelectedRows.Count == 0)
            {
                return;
            }
            Dictionary<string, object> selected = all.First(item => TextOf(item, "id") == calls.SelectedRows[0].Cells[5].Value.ToString());
            // Index 0 sends en_route and index 1 sends arrived; any other index, including no
            // selection, sends resolved.
            string status = next.SelectedIndex == 0 ? "en_route" : next.SelectedIndex == 1 ? "arrived" : "resolved";
            // Run executes the async work, and the status line is only set after both the update
            // request and the refresh have completed.
            Run(async delegate
            {
                await Api(new Dictionary<string, object> { { "action", "update_dispatch" }, { "status", status }, { "id", int.Parse(TextOf(selected, "id")) } });
                await Refresh();
                SetStatus("Einsatzstatus wurde übermittelt.");
            });
        }, true));
        // The three extra controls appear only when the model's can_dispatch_manage flag is set.
        if (Flag(model, "can_dispatch_manage"))
        {
            card.Controls.Add(ActionButton("Discord-Meldung erneut senden", delegate
            {
                if (calls.SelectedRows.Count == 0)
                {
                    return;
                }
                Dictionary<string, object> selected = all.First(item => TextOf(item, "id") == calls.SelectedRows[0].Cells[5].Value.ToString());
                Run(async delegate
                {
                    // This is the same update_dispatch action, but without a status and with
                    // notify set, so it asks for the Discord message to be sent again.
                    await Api(new Dictionary<string, object> { { "action", "update_dispatch" }, { "id", int.Parse(TextOf(selected, "id")) }, { "notify", true } });
                    await Refresh();
                    SetStatus("Die Discord-Meldung wurde erneut angefordert.");
                });
            }, false));
            card.Controls.Add(ActionButton("Einsatz abschließen", delegate
            {
                if (calls.SelectedRows.Count == 0)
                {
                    return;
                }
                Dictionary<string, object> selected = all.First(item => TextOf(item, "id") == calls.SelectedRows[0].Cells[5].Value.ToString());
                Run(async delegate
                {
                    // Closing sends the fixed status resolved, regardless of the choice in the
                    // Rückmeldung list.
                    await Api(new Dictionary<string, object> { { "action", "update_dispatch" }, { "status", "resolved" }, { "id", int.Parse(TextOf(selected, "id")) } });
                    await Refresh();
                    SetStatus("Der Einsatz wurde abgeschlossen.");
                });
            }, false));
            DispatchManagement(body);
        }
    }

    /// <summary>
    /// Adds a form card for creating a new call. Every text value is trimmed and sent in a single
    /// dispatch request together with the server, priority and notification choice.
    /// </summary>
    private void DispatchManagement(TableLayoutPanel body)
    {
        TableLayoutPanel card = Card(body, "Einsatz disponieren");
        ComboBox server = Select(card, "EH-Server", new[] { "EH Server 1", "EH Server 2" });
        ComboBox priority = Select(card, "Priorität", new[] { "Normal", "Hoch", "Sofort" });
        // The MaxLength values cap typing in the boxes: 80 for the keyword, 150 for the location
        // and 1000 for each faction order.
        TextBox kind = Input(card, "Einsatzstichwort", false, false);
        kind.MaxLength = 80;
        TextBox location = Input(card, "RP-Einsatzort", false, false);
        location.MaxLength = 150;
        // The dictionary keys only name the boxes locally; the request maps them to police_note,
        // fire_note, rescue_note and hars_note.
        Dictionary<string, TextBox> fields = new Dictionary<string, TextBox>
        {
            { "polizei", Input(card, "Auftrag für die Polizei", false, true) },
            { "feuerwehr", Input(card, "Auftrag für die Feuerwehr", false, true) },
            { "rettung", Input(card, "Auftrag für den Rettungsdienst", false, true) },
            { "hars", Input(card, "Auftrag für HARS / ADAC", false, true) }
        };
        foreach (TextBox field in fields.Values)
        {
            field.MaxLength = 1000;
        }
        CheckBox notify = new CheckBox { Text = "Zugewiesene Fraktionen über Discord informieren", Checked = true, AutoSize = true };
        card.Controls.Add(notify);
        card.Controls.Add(ActionButton("Einsatz anlegen", delegate
        {
            Run(async delegate
            {
                await Api(new Dictionary<string, object>
                {
                    { "action", "dispatch" }, { "stichwort", kind.Text.Trim() }, { "po", location.Text.Trim() },
                    { "server_id", server.SelectedIndex == 1 ? "EH Server 2" : "EH Server 1" },
                    { "priority", priority.SelectedIndex == 2 ? "sofort" : priority.SelectedIndex == 1 ? "hoch" : "normal" },
                    { "police_note", fields["polizei"].Text.Trim() }, { "fire_note", fields["feuerwehr"].Text.Trim() },
                    { "rescue_note", fields["rettung"].Text.Trim() }, { "hars_note", fields["hars"].Text.Trim() },
                    { "notify", notify.Checked }
                });
                await Refresh();
                SetStatus("Der Einsatz wurde in der Disposition angelegt.");
            });
        }, true));
    }

    /// <summary>
    /// Builds the request queue page: a grid of open requests, a class checklist, a name box and a
    /// note box. Approve and deny buttons build a payload specific to the request type.
    /// </summary>
    private void Queue(TableLayoutPanel body)
    {
        Header(body, "Amtsleitung", "Offene Anträge in deinem Zuständigkeitsbereich bearbeiten.");
        TableLayoutPanel card = Card(body, "Antragswarteschlange");
        DataGridView table = Cards(card, Rows(model, "queue"), new[] { "type", "character", "created_at", "reason", "id" }, new[] { "Dokument", "RP-Name", "Eingereicht", "Angaben", "Nr." });
        CheckedListBox classes = DriverClasses(card);
        TextBox issueName = Input(card, "RP-Name bei Ausstellung", false, false);
        issueName.MaxLength = 90;
        TextBox note = Input(card, "Rückmeldung an den Antragsteller", false, true);
        note.MaxLength = 500;
        // One button is created per decision, and each handler captures the loop variable. Only
        // the approve button passes true as the last ActionButton argument.
        foreach (string value in new[] { "approved", "denied" })
        {
            card.Controls.Add(ActionButton(value == "approved" ? "Genehmigen und ausstellen" : "Ablehnen", delegate
            {
                if (table.SelectedRows.Count == 0)
                {
                    return;
                }
                // The row is looked up again in the model's queue by the id in cell 4, reading the
                // model at click time rather than when the page was built.
                Dictionary<string, object> selected = Rows(model, "queue").First(item => TextOf(item, "id") == table.SelectedRows[0].Cells[4].Value.ToString());
                string typeName = TextOf(selected, "type");
                // Approving a driving licence with no class checked returns silently without
                // sending a request.
                if (typeName == "Führerschein" && value == "approved" && SelectedClasses(classes).Length == 0)
                {
                    return;
                }
                // Staat-ID maps to approve_credential or deny_credential, and an approved
                // Personalausweis maps to approve_identity. Every other case, including all
                // denials except Staat-ID, maps to decide_request.
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "action", typeName == "Staat-ID" ? (value == "approved" ? "approve_credential" : "deny_credential") : (typeName == "Personalausweis" && value == "approved" ? "approve_identity" : "decide_request") },
                    { "id", int.Parse(TextOf(selected, "id")) }
                };
                if (typeName == "Führerschein")
                {
                    // For driving licences the checked classes are sent on both approve and deny;
                    // only request_action differs.
                    payload["request_action"] = value == "approved" ? "issue_classes" : "deny";
                    payload["classes"] = SelectedClasses(classes);
                }
                // Staat-ID decisions send the note under ausgabe_note and all others under note.
                // The issuing name is added only on approval.
                payload[typeName == "Staat-ID" ? "ausgabe_note" : "note"] = note.Text.Trim();
                if (value == "approved")
                {
                    payload["name"] = issueName.Text.Trim();
                }
                Run(async delegate
                {
                    Dictionary<string, object> result = await Api(payload);
                    await Refresh();
                    // On approval the status line shows the code returned in the answer.
                    SetStatus(value == "approved" ? "Antrag angenommen. Code: " + TextOf(result, "code") : "Der Bürgerantrag wurde abgelehnt.");
                });
            }, value == "approved"));
        }
    }

    /// <summary>
    /// Builds the record register: an account search and an Akte card that ShowAnalysis fills for
    /// the chosen account. With the intake flag it adds a form that creates a citizen account and
    /// shows its activation link.
    /// </summary>
    private void Register(TableLayoutPanel body)
    {
        Header(body, "Aktenregister", "Suche nach RP-Name, Konto-ID oder Roblox- und Discord-Kennungen.");
        TableLayoutPanel search = Card(body, "Akte suchen"); TextBox term = Input(search, "Suchbegriff", false, false); term.MaxLength = 100;
        DataGridView people = Cards(search, new Dictionary<string, object>[0], new[] { "username", "id" }, new[] { "Anzeigename", "Konto-ID" }); TableLayoutPanel analysis = Card(body, "Akte");
        // Searches with the trimmed term and binds the returned accounts to the grid. The returned
        // Task lets callers chain it, though the handlers here call it without awaiting.
        Func<Task> query = delegate
        {
            return Run(async delegate
            {
                Dictionary<string, object> result = await Api(new Dictionary<string, object> { { "action", "search" }, { "term", term.Text.Trim() } });
                people.DataSource = Rows(result, "accounts");
            });
        };
        // The search button needs at least two characters after trimming. The load button clears
        // the term and queries with an empty term.
        search.Controls.Add(ActionButton("Suchen", delegate { if (term.Text.Trim().Length > 1) { query(); } }, true));
        search.Controls.Add(ActionButton("Bestehende Konten laden", delegate { term.Text = ""; query(); }, false));
        // The initial load runs when the body's window handle is created, not while the page is
        // being built.
        body.HandleCreated += delegate { query(); };
        // openRecord is declared first and assigned in a second step, the usual pattern for a
        // delegate that closures refer to.
        Func<string, Task> openRecord = null;
        openRecord = async delegate (string userID)
        {
            Dictionary<string, object> result = await Api(new Dictionary<string, object> { { "action", "open_citizen" }, { "user_id", userID } });
            // The opened record is shown editable, with the model's actions as fallback counter
            // options. No reopen delegate is passed, so ShowAnalysis supplies its own.
            ShowAnalysis(analysis, result, true, Rows(model, "actions"), null);
            analysis.Dock = DockStyle.Top;
        };
        search.Controls.Add(ActionButton("Ausgewählte Akte öffnen", delegate
        {
            if (people.SelectedRows.Count > 0)
            {
                // The grid is bound to dictionaries, so the selected row's DataBoundItem is the
                // account row, and its id is opened.
                Run(delegate { return openRecord(TextOf((Dictionary<string, object>)people.SelectedRows[0].DataBoundItem, "id")); });
            }
        }, false));
        if (Flag(model, "can_intake"))
        {
            // The officer's own account from the model backs the "Meine Bürgerakte öffnen" button.
            Dictionary<string, object> account = Obj(Val(model, "account"));
            search.Controls.Add(ActionButton("Meine Bürgerakte öffnen", delegate { Run(delegate { return openRecord(TextOf(account, "id")); }); }, false));
            TableLayoutPanel intakeCard = Card(body, "Bürgerkonto anlegen · persönliche Vorsprache");
            TextBox citizen = Input(intakeCard, "Anzeigename", false, false); citizen.MaxLength = 80;
            TextBox email = Input(intakeCard, "E-Mail-Adresse des Bürgers", false, false); email.MaxLength = 190;
            // The link box is read-only and is filled only from the setup_link of a successful
            // create_intake answer.
            TextBox link = Input(intakeCard, "Einmaliger Aktivierungslink", false, false); link.ReadOnly = true;
            intakeCard.Controls.Add(LabelText("Der Wohnsitz ist optional und kann später ergänzt werden.", 10, Muted, false));
            intakeCard.Controls.Add(ActionButton("Bürgerkonto anlegen", delegate
            {
                Run(async delegate
                {
                    Dictionary<string, object> result = await Api(new Dictionary<string, object>
                    {
                        { "action", "create_intake" }, { "username", citizen.Text.Trim() }, { "email", email.Text.Trim() },
                        { "address", "" }, { "note", "Persönliche Vorsprache auf dem Revier. Gespräch wurde bestätigt." }
                    });
                    link.Text = TextOf(result, "setup_link");
                    SetStatus("Das Bürgerkonto wurde angelegt. Der Aktivierungslink ist personenbezogen.");
                });
            }, true));
        }
        else if (Flag(model, "can_control_bot")) { search.Controls.Add(LabelText("Bürgeraufnahme benötigt das aktuelle Website-Backend.", 10, Muted, false)); }
    }

    /// <summary>
    /// Adds the personal-visit form for an account when the record carries counter options. Each
    /// option row supplies label, value, input and action, and the chosen option decides which
    /// inputs are shown, checked and sent.
    /// </summary>
    private void CounterForm(TableLayoutPanel panel, Dictionary<string, object> record)
    {
        Dictionary<string, object>[] options = Rows(record, "counter_options");
        if (options.Length == 0)
        {
            return;
        }
        // The faction list starts with a placeholder, so list index n corresponds to factions[n −
        // 1].
        Dictionary<string, object>[] factions = Rows(record, "counter_factions");
        panel.Controls.Add(LabelText("Persönliche Vorsprache", 14, Ink, true));
        ComboBox kind = Select(panel, "Vorgang", options.Select(item => TextOf(item, "label")).ToArray());
        TextBox name = Input(panel, "RP-Name bei Ausstellung", false, false); name.MaxLength = 90;
        // The property number is limited to two characters, and the validation below requires
        // exactly two.
        TextBox property = Input(panel, "RP-Immobiliennummer bei Personalausweis oder Ummeldung", false, false); property.MaxLength = 2;
        ComboBox faction = Select(panel, "Fraktion bei Dienst- oder Fraktionsausweis", new[] { "Bitte auswählen" }.Concat(factions.Select(item => TextOf(item, "label"))).ToArray());
        CheckedListBox classes = DriverClasses(panel);
        TextBox note = Input(panel, "Vermerk zur persönlichen Vorsprache", false, true); note.MaxLength = 500;
        // Recomputes field visibility from the chosen option's value, using the first option when
        // nothing is selected (−1). The faction list is only shown when there are factions to
        // choose from.
        Action update = delegate
        {
            string selected = options[Math.Max(kind.SelectedIndex, 0)]["value"].ToString();
            bool vehicle = new[] { "fuehrerschein_ausstellen", "fuehrerschein_erweitern", "fuehrerschein_verlaengern", "fuehrerschein_ersatz_ausstellen" }.Contains(selected);
            name.Visible = !new[] { "fuehrerschein_verlaengern", "ausweis_ersatz_ausstellen", "fuehrerschein_ersatz_ausstellen", "ausweis_einziehen", "fuehrerschein_einziehen", "ausweis_ausgeben", "fuehrerschein_ausgeben", "fraktionsausweis_verlaengern", "dienstausweis_verlaengern", "fraktionsausweis_ausstellen", "dienstausweis_ausstellen" }.Contains(selected);
            property.Visible = new[] { "ausweis_ausstellen", "ausweis_ersatz_ausstellen", "ausweis_umanmelden" }.Contains(selected);
            faction.Visible = new[] { "fraktionsausweis_verlaengern", "dienstausweis_verlaengern", "fraktionsausweis_ausstellen", "dienstausweis_ausstellen", "fraktionsausweis_einziehen", "dienstausweis_einziehen", "fraktionsausweis_ausgeben", "dienstausweis_ausgeben" }.Contains(selected) && factions.Length > 0;
            classes.Visible = vehicle;
            note.Visible = new[] { "ausweis_einziehen", "fuehrerschein_einziehen", "fraktionsausweis_einziehen", "dienstausweis_einziehen", "ausweis_sicherstellen", "fuehrerschein_sicherstellen", "fraktionsausweis_sicherstellen", "dienstausweis_sicherstellen", "ausweis_beschlagnahmen", "fuehrerschein_beschlagnahmen", "fraktionsausweis_beschlagnahmen", "dienstausweis_beschlagnahmen" }.Contains(selected);
        };
        kind.SelectedIndexChanged += delegate { update(); };
        // Called once so the initial visibility matches the first option before any change event
        // fires.
        update();
        panel.Controls.Add(ActionButton("Persönliche Vorsprache speichern", delegate
        {
            Dictionary<string, object> item = options[Math.Max(kind.SelectedIndex, 0)];
            string inputMode = TextOf(item, "input");
            string selectedClasses = SelectedClasses(classes);
            // Validation is driven by the option's input mode, while the payload below is driven
            // by visibility, so both must agree for each option. Mode all needs both a name and a
            // two-character property number, and mode classes needs at least one checked class.
            if ((inputMode == "name" || inputMode == "all") && name.Text.Trim().Length == 0)
            { SetStatus("Bitte gib unverzichtbare RP-Namen ein."); return; }
            if (inputMode == "property" && property.Text.Trim().Length != 2)
            { SetStatus("Bitte gib die unverzichtbare Immobiliennummer ein."); return; }
            if (inputMode == "all" && property.Text.Trim().Length != 2)
            { SetStatus("Diese Ausstellung benötigt neben dem Namen auch die Immobiliennummer."); return; }
            if (inputMode == "faction" && faction.SelectedIndex <= 0)
            { SetStatus("Bitte wähle eine zugelassene Fraktion aus."); return; }
            if (inputMode == "classes" && selectedClasses.Length == 0)
            { SetStatus("Bitte wähle mindestens eine Fahrzeugklasse aus."); return; }
            // account_id is taken from the record's id and parsed as an int, so a non-numeric id
            // throws here.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "action", item["action"] }, { "account_id", int.Parse(TextOf(record, "id")) }
            };
            if (name.Visible) { payload["name"] = name.Text.Trim(); }
            if (property.Visible) { payload["property_number"] = property.Text.Trim(); }
            // Subtracts one to skip the placeholder entry, so list index 1 selects factions[0].
            if (faction.Visible) { payload["faction_id"] = int.Parse(TextOf(factions[faction.SelectedIndex - 1], "value")); }
            if (classes.Visible) { payload["classes"] = selectedClasses; }
            if (note.Visible) { payload["note"] = note.Text.Trim(); }
            Run(async delegate
            {
                await Api(payload);
                await Refresh();
                SetStatus("Die persönliche Vorsprache wurde gespeichert.");
            });
        }, true));
    }

    // The opened record in the "Akte" card: account, documents (editable), vehicles, bans and the counter visit.
    private void ShowAnalysis(TableLayoutPanel panel, Dictionary<string, object> record, bool editable, Dictionary<string, object>[] actions, Func<string, Task> reopen)
    {
        // Keeps the panel's first child and disposes all the others. Disposing a control also
        // removes it from its parent, so the count drops on each pass and the loop ends.
        while (panel.Controls.Count > 1) { panel.Controls[1].Dispose(); }
        // Without a reopen delegate, the record search reopens an account by loading open_citizen
        // and redrawing this same panel with the same editable flag and actions.
        RecordSearch search = new RecordSearch { owner = this, openRecord = reopen ?? (async delegate (string id) { ShowAnalysis(panel, await Api(FormData("open_citizen", "user_id", id)), editable, actions, null); }) };
        string property = TextOf(record, "property");
        // The heading shows the property only when the record has one.
        panel.Controls.Add(LabelText(TextOf(record, "username") + " · Konto-ID #" + TextOf(record, "id") + (property.Length > 0 ? " · RP-Immobilie " + property : ""), 12, Ink, true));
        RecordList documents = Cards(panel, Rows(record, "documents"), new[] { "type", "character", "classes", "valid", "code", "note" }, new[] { "Dokument", "RP-Name", "Klassen", "Status", "Prüfcode", "Vermerk" });
        if (editable)
        {
            panel.Controls.Add(ActionButton("Dokument bearbeiten", delegate
            {
                Dictionary<string, object> doc = documents.Selected;
                if (doc == null) { SetStatus("Bitte zuerst ein Dokument auswählen."); return; }
                RecordSearch.RecordScope recordScope = new RecordSearch.RecordScope { search = search, record = record, docs = documents, accountId = TextOf(record, "id") };
                // The edit dialog's state lives in these scope objects. The record scope ties
                // together the search, record, document grid and account id. The save scope holds
                // the editor inputs, the dialog and the selected document for the save handler.
                RecordSearch.RecordScope.SaveScope scope = new RecordSearch.RecordScope.SaveScope { search = search, recordScope = recordScope, editor = new RecordSearch.RecordScope.EditorScope(), dialogScope = new RecordSearch.RecordScope.DialogScope(), document = new RecordSearch.RecordScope.DocumentScope { recordScope = recordScope, search = search, doc = doc } };
                using (Form dialog = new Form { Text = "RP-Dokument bearbeiten", ClientSize = new Size(470, 430), StartPosition = FormStartPosition.CenterParent, Icon = Icon, BackColor = PanelColor })
                {
                    TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(15), AutoScroll = true };
                    // The dialog is stored in the scope before the inputs are built, so the save
                    // handler can reach it.
                    scope.dialogScope.dialog = dialog;
                    scope.editor.rpName = Input(fields, "RP-Name", false, false);
                    scope.editor.rpName.Text = TextOf(doc, "character");
                    if (TextOf(doc, "type") == "Führerschein")
                    {
                        scope.editor.classes = DriverClasses(fields);
                        // Pre-checks each class whose letter occurs anywhere in the document's
                        // classes text; for example, "B,C" checks B · Auto and C · LKW.
                        for (int i = 0; i < scope.editor.classes.Items.Count; i++) { scope.editor.classes.SetItemChecked(i, TextOf(doc, "classes").Contains(scope.editor.classes.Items[i].ToString().Substring(0, 1))); }
                    }
                    scope.reason = Input(fields, "Grund der Änderung", false, true);
                    scope.save = ActionButton("Änderung speichern", scope.SaveClicked, true);
                    fields.Controls.Add(scope.save);
                    dialog.Controls.Add(fields);
                    // Only an OK result from the modal dialog triggers Run with the document
                    // scope's OpenAccount; any other result leaves the panel as it is.
                    if (dialog.ShowDialog(this) == DialogResult.OK) { Run(scope.document.OpenAccount); }
                }
            }, false));
        }
        Cards(panel, Rows(record, "vehicles"), new[] { "plate", "model", "color", "server_id", "state" }, new[] { "Kennzeichen", "Modell", "Farbe", "EH-Server", "Status" });
        Cards(panel, Rows(record, "bans"), new[] { "id", "status", "server_id", "reason", "issued_at", "expires_at" }, new[] { "Bann-ID", "Status", "EH-Server", "Banngrund", "Gebannt am", "Ablauf" });
        // When the record brings no counter options, the supplied actions are written into the
        // record itself. The form below gets them, and the record keeps them afterwards.
        if (Rows(record, "counter_options").Length == 0) { record["counter_options"] = actions; }
        CounterForm(panel, record);
    }

    private static void ShowResult(Label label, Dictionary<string, object> data)
    {
        // Joins five fields with " · " in a fixed order, and missing fields leave empty segments
        // between the separators.
        label.Text = TextOf(data, "type") + " · " + TextOf(data, "character") + " · " + TextOf(data, "valid") + " · " + TextOf(data, "issued") + " · " + TextOf(data, "classes");
    }

    // Asks the website for a seizure token and lets the officer confirm what will be seized: the answer, or null on "Nein".
    private async Task<Dictionary<string, object>> EnsureSeizureCode(string code)
    {
        // The token request is sent before the officer confirms, so a failing Api call ends the
        // seizure before any dialog appears.
        Dictionary<string, object> document = await Api(FormData("seizure_token", "code", code));
        string shown = TextOf(document, "type") + " von " + TextOf(document, "character") + " · " + TextOf(document, "valid") + Environment.NewLine + "Prüfcode " + code;
        // Returns the whole answer, from which the caller reads seizure_token.
        return MessageBox.Show(this, shown + Environment.NewLine + Environment.NewLine + "Soll das RP-Dokument eingezogen werden?", "Polizeikontrolle", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes ? document : null;
    }

    /// <summary>
    /// Builds the criminal register search: a result grid and a read-only text box that summarises
    /// the selected entry from the grid cells.
    /// </summary>
    private void CriminalRegister(TableLayoutPanel body)
    {
        Header(body, "Strafregister", "Rollenspiel-Einträge aus dem gemeinsamen Vorgangsregister.");
        TableLayoutPanel search = Card(body, "Strafregister durchsuchen");
        TextBox query = Input(search, "Kontoname, Konto-ID oder Aktennummer", false, false);
        DataGridView records = Cards(search, new Dictionary<string, object>[0],
            new[] { "number", "title", "subject", "server_id", "author" },
            new[] { "Aktennummer", "Vorgang", "Person", "EH-Server", "Bearbeiter" });
        TextBox details = Input(search, "Ausgewählter Eintrag", false, true);
        details.ReadOnly = true;
        records.SelectionChanged += delegate
        {
            if (records.SelectedRows.Count == 0) { details.Text = ""; return; }
            // Reads cells by position, following the column order given to Cards: number, title,
            // subject, server.
            details.Text = "Aktennummer: " + TextOf(records.SelectedRows[0].Cells[0].Value).Trim() + Environment.NewLine
                + "Vorgang: " + TextOf(records.SelectedRows[0].Cells[1].Value).Trim() + Environment.NewLine
                + "Person: " + TextOf(records.SelectedRows[0].Cells[2].Value).Trim() + Environment.NewLine
                + "Server: " + TextOf(records.SelectedRows[0].Cells[3].Value).Trim();
        };
        search.Controls.Add(ActionButton("Einträge laden", delegate
        {
            Run(async delegate
            {
                // The term is sent trimmed even when it is empty.
                Dictionary<string, object> result = await Api(new Dictionary<string, object>
                {
                    { "action", "search_criminal_records" }, { "term", query.Text.Trim() }
                });
                records.DataSource = Rows(result, "records");
                SetStatus("Das Register wurde aktualisiert.");
            });
        }, true));
    }

    /// <summary>
    /// Builds one of two views. With review true it shows the registration office, an inventory of
    /// vehicle requests with approve, reject and withdraw buttons. With review false it shows the
    /// plate lookup with plate and server filters. Both get a citizen record card below.
    /// </summary>
    private void VehicleRegister(TableLayoutPanel body, bool review)
    {
        if (review)
        {
            Header(body, "Zulassungsbehörde", "Fahrzeuganträge und aktive Zulassungen für beide EH-Server.");
        }
        TableLayoutPanel search = Card(body, review ? "Zulassungsanträge" : "Kennzeichenabfrage");
        // In review mode the plate box and server list are never created and stay null; the
        // handler only touches them when review is false.
        TextBox plate = review ? null : Input(search, "RP-Kennzeichen", false, false);
        ComboBox server = review ? null : Select(search, "EH-Server",
            new[] { "Beide EH-Server", "EH Server 1", "EH Server 2" });
        if (plate != null) { plate.MaxLength = 16; }
        DataGridView results = Cards(search, new Dictionary<string, object>[0],
            new[] { "plate", "model", "color", "server_id", "username", "state" },
            new[] { "Kennzeichen", "Modell", "Farbe", "EH-Server", "Halter", "Status" });
        search.Controls.Add(ActionButton(review ? "Zulassungen laden" : "Kennzeichen suchen", delegate
        {
            Run(async delegate
            {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "action", review ? "vehicle_inventory" : "plate_lookup" }
                };
                if (!review)
                {
                    payload["term"] = plate.Text.Trim();
                    // Index 0 or no selection sends an empty filter, covering both servers.
                    payload["server_filter"] = server.SelectedIndex <= 0 ? "" :
                        server.SelectedIndex == 1 ? "EH Server 1" : "EH Server 2";
                }
                Dictionary<string, object> result = await Api(payload);
                results.DataSource = Rows(result, review ? "vehicles" : "plates");
            });
        }, true));
        if (review)
        {
            TextBox note = Input(search, "Begründung bei Ablehnung oder Abmeldung", false, true);
            note.MaxLength = 500;
            foreach (string choice in new[] { "approved", "rejected", "withdrawn" })
            {
                search.Controls.Add(ActionButton(choice == "approved" ? "Zulassen" :
                    choice == "rejected" ? "Ablehnen" : "Abmelden", delegate
                {
                    if (results.SelectedRows.Count == 0)
                    {
                        SetStatus("Bitte wähle zuerst einen Fahrzeugvorgang aus.");
                        return;
                    }
                    // The grid is bound to dictionaries, so the selected row comes back as the raw
                    // row with its kind and id.
                    Dictionary<string, object> selected = results.SelectedRows[0].DataBoundItem as Dictionary<string, object>;
                    Run(async delegate
                    {
                        Dictionary<string, object> result = await Api(new Dictionary<string, object>
                        {
                            { "action", choice == "approved" ? "approve_question" :
                                choice == "rejected" ? "deny_request" : "revoke_credential" },
                            { "kind", TextOf(selected, "kind") }, { "id", int.Parse(TextOf(selected, "id")) },
                            { "note", note.Text.Trim() }
                        });
                        // The status line shows the server's action label and, if the answer holds
                        // a code, the new code.
                        SetStatus(TextOf(result, "action_label") +
                            (TextOf(result, "code").Length > 0 ? " Neuer Code: " + TextOf(result, "code") : ""));
                    });
                }, false));
            }
        }
        TableLayoutPanel analysis = Card(body, "Bürgerakte zur Kontrolle");
        TextBox name = Input(analysis, "RP-Name, Roblox-/Discord-Name oder ID", false, false);
        name.MaxLength = 100;
        DataGridView people = Cards(analysis, new Dictionary<string, object>[0],
            new[] { "username", "id" }, new[] { "Bürgerkonto", "Konto-ID" });
        DataGridView documents = Cards(analysis, new Dictionary<string, object>[0],
            new[] { "type", "character", "valid" }, new[] { "Dokument", "RP-Name", "Status" });
        DataGridView vehicles = Cards(analysis, new Dictionary<string, object>[0],
            new[] { "plate", "model", "color", "server_id" }, new[] { "Kennzeichen", "Modell", "Farbe", "EH-Server" });
        DataGridView bans = Cards(analysis, new Dictionary<string, object>[0],
            new[] { "id", "status", "server_id", "reason", "issued_at", "banned_by", "expires_at", "revoked_at", "unbanned_by", "revoke_reason" },
            new[] { "Bann-ID", "Status", "EH-Server", "Banngrund", "Gebannt am", "Gebannt von", "Ablauf", "Entbannt am", "Entbannt von", "Entbannungsgrund" });
        Func<string, Task> open = null;
        // In review mode open_citizen is sent and its answer is the record. In lookup mode a
        // search for the id is sent, and the account whose id matches is picked from the accounts
        // list. The request always carries both user_id and term.
        open = async delegate (string userID)
        {
            Dictionary<string, object> result = await Api(new Dictionary<string, object>
            {
                { "action", review ? "open_citizen" : "search" }, { "user_id", userID },
                { "term", userID }
            });
            Dictionary<string, object> record = review ? result :
                Rows(result, "accounts").FirstOrDefault(item => TextOf(item, "id") == userID);
            if (record == null)
            {
                record = Rows(result, "accounts").FirstOrDefault(item => TextOf(item, "id") == userID);
            }
            // If there is still no match, the request is repeated once with the id of an account
            // equal to the wanted one, and the record is taken from that second answer.
            if (record == null)
            {
                foreach (Dictionary<string, object> account in Rows(result, "accounts"))
                {
                    if (!TextOf(account, "id").Equals(userID, StringComparison.Ordinal)) { continue; }
                    Dictionary<string, object> detail = await Api(new Dictionary<string, object>
                    {
                        { "action", review ? "open_citizen" : "search" }, { "user_id", TextOf(account, "id") },
                        { "term", TextOf(account, "id") }
                    });
                    record = Rows(detail, "accounts").FirstOrDefault(item => TextOf(item, "id") == TextOf(account, "id"));
                    result = detail;
                    break;
                }
            }
            // With no record found the delegate throws, so the assignments below are skipped and
            // the grids keep their earlier contents.
            if (record == null)
            {
                throw new InvalidOperationException("Die Bürgerakte konnte nicht geöffnet werden.");
            }
            people.DataSource = new[] { record };
            documents.DataSource = Rows(record, "documents");
            // In review mode vehicles and bans come from the top level of the answer; in lookup
            // mode they come from inside the matched account.
            vehicles.DataSource = review ? Rows(result, "vehicles") : Rows(record, "vehicles");
            bans.DataSource = review ? Rows(result, "bans") : Rows(record, "bans");
            analysis.Dock = DockStyle.Top;
        };
        search.Controls.Add(ActionButton("Akte des Halters öffnen", delegate
        {
            if (results.SelectedRows.Count > 0)
            {
                Dictionary<string, object> selected = results.SelectedRows[0].DataBoundItem as Dictionary<string, object>;
                // Opens the holder through the row's user_id, not its id.
                Run(delegate { return open(TextOf(selected, "user_id")); });
            }
        }, false));
        analysis.Controls.Add(ActionButton("Bürger suchen", delegate
        {
            Run(async delegate
            {
                Dictionary<string, object> result = await Api(new Dictionary<string, object>
                { { "action", review ? "search_citizens" : "search" }, { "term", name.Text.Trim() } });
                people.DataSource = Rows(result, "accounts");
                // A new search empties the three detail grids so they no longer show the
                // previously opened account.
                documents.DataSource = vehicles.DataSource = bans.DataSource = new Dictionary<string, object>[0];
            });
        }, true));
        analysis.Controls.Add(ActionButton("Ausgewählte Akte öffnen", delegate
        {
            if (people.SelectedRows.Count > 0)
            {
                Run(delegate { return open(TextOf((Dictionary<string, object>)people.SelectedRows[0].DataBoundItem, "id")); });
            }
        }, false));
    }

    /// <summary>
    /// Composes the police check page: first the plate lookup and citizen record views, then a card
    /// to show or seize a document by its 24-character code.
    /// </summary>
    private void Seize(TableLayoutPanel body)
    {
        Header(body, "Polizeikontrolle", "Kennzeichen, Bürgerakten und RP-Dokumente für beide EH-Server prüfen.");
        VehicleRegister(body, false);
        TableLayoutPanel card = Card(body, "RP-Dokument prüfen oder einziehen");
        TextBox code = Input(card, "24-stelliger Prüfcode", false, false); code.MaxLength = 24;
        Label result = LabelText("", 11, Ink, false);
        card.Controls.Add(ActionButton("Dokument anzeigen", delegate
        {
            // Showing uses the public action and writes the answer into the result label.
            Run(async delegate { ShowResult(result, await Api(new Dictionary<string, object> { { "action", "public" }, { "code", code.Text.Trim() } })); });
        }, false));
        card.Controls.Add(result);
        TextBox note = Input(card, "Begründung", false, true); note.MaxLength = 500;
        // Seizing takes two steps. EnsureSeizureCode fetches a token and asks for confirmation,
        // and only then is rescind sent with the code, the reason and that token.
        card.Controls.Add(ActionButton("Dokument einziehen", delegate
        {
            Run(async delegate
            {
                Dictionary<string, object> confirmed = await EnsureSeizureCode(code.Text.Trim());
                // A null answer means the officer chose No, so nothing is sent.
                if (confirmed == null)
                {
                    SetStatus("Die Prüfung ist noch nicht bestätigt.");
                    return;
                }
                ShowResult(result, await Api(new Dictionary<string, object> { { "action", "rescind" }, { "code", code.Text.Trim() }, { "note", note.Text.Trim() }, { "seizure_token", TextOf(confirmed, "seizure_token") } }));
                SetStatus("Das Dokument wurde eingezogen.");
            });
        }, true));
    }
}
