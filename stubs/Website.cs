// Stand-in of the Talviren website for machines that lack it: desktop-api.php, the index.php pages that
// Talviren Amt opens, and the desktop Setup download. Bound to 127.0.0.1; its state lives in memory,
// seeded from website.json, and every answer is computed from that state. No bot, mail or machine is
// commanded: bot orders and maintenance are recorded only.
// Start: mono Talviren-Website.exe PORT [SETUP.exe VERSION]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

/// <summary>
/// Answers each request in turn on one background thread under a single lock, so no two requests
/// ever change the in-memory state at the same time. Nothing is ever written back to website.json,
/// so every account, document, session and code created while it runs is lost when the process
/// exits. A repeated Discord notice for a dispatch call only raises that call's "notices" counter:
/// no message is sent, even though the reply says it was sent again.
/// </summary>
sealed class Website
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly string[] Flags = { "can_review", "can_intake", "can_dispatch_manage", "can_seize", "can_criminal", "can_vehicle_review", "can_control_bot" };
    static readonly Dictionary<string, string> CallStates = new Dictionary<string, string> { { "open", "Offen" }, { "en_route", "Unterwegs" }, { "arrived", "Vor Ort" }, { "resolved", "Abgeschlossen" } };
    static readonly Dictionary<string, string> VehicleStates = new Dictionary<string, string> { { "pending", "Beantragt" }, { "approved", "Zugelassen" }, { "rejected", "Abgelehnt" }, { "withdrawn", "Abgemeldet" } };
    static readonly Dictionary<string, string> Orders = new Dictionary<string, string> { { "start", "Starten" }, { "stop", "Stoppen" }, { "restart", "Neustarten" } };

    readonly HttpListener listener = new HttpListener();
    readonly object gate = new object();
    readonly Dictionary<string, object> data;
    readonly Dictionary<string, int> sessions = new Dictionary<string, int>(), loginCodes = new Dictionary<string, int>(), passwordLinks = new Dictionary<string, int>(), seizures = new Dictionary<string, int>();
    readonly Dictionary<string, Dictionary<string, object>> pairings = new Dictionary<string, Dictionary<string, object>>();
    string setupFile, desktopVersion;
    bool maintenance;
    public readonly string Origin;

    public Website(string dataFile, int port)
    {
        data = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(dataFile));
        foreach (string table in new[] { "accounts", "documents", "requests", "vehicles", "bans", "criminal_records", "calls", "factions", "counter_options", "orders" })
            data[table] = ((object[])data[table]).Cast<Dictionary<string, object>>().ToList();
        desktopVersion = Text(Row(data, "desktop"), "version");
        Origin = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Origin);
    }

    static int Main(string[] args)
    {
        if (args.Length != 1 && args.Length != 3) { Console.Error.WriteLine("Aufruf: Talviren-Website.exe PORT [SETUP.exe VERSION]"); return 2; }
        Website site = new Website(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "website.json"), int.Parse(args[0]));
        if (args.Length == 3) site.Publish(Path.GetFullPath(args[1]), args[2]);
        site.Start();
        Console.WriteLine("Talviren-Website (Stand-in) läuft auf " + site.Origin);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // The desktop version the website offers, and the Setup file it serves for it.
    public void Publish(string setup, string version)
    {
        lock (gate) { setupFile = setup; desktopVersion = version; }
    }

    public void Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            lock (gate) Answer(context);
        }
    }

    void Answer(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        byte[] output;
        try
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/desktop-api.php")
            {
                response.ContentType = "application/json; charset=utf-8";
                try { output = Encoding.UTF8.GetBytes(Json.Serialize(Api(Json.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>(), context.Request.Headers["X-Talviren-Desktop-Token"]))); }
                catch (Refusal refusal)
                {
                    response.StatusCode = refusal.Status;
                    output = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "error", refusal.Message } }));
                }
            }
            else if (path == "/downloads/Talviren-Setup.exe" && setupFile != null)
            {
                response.ContentType = "application/octet-stream";
                output = File.ReadAllBytes(setupFile);
            }
            else if (path == "/index.php" || path == "/")
            {
                response.ContentType = "text/html; charset=utf-8";
                output = Encoding.UTF8.GetBytes(Page(context.Request.QueryString["page"] ?? "", context.Request.QueryString, context.Request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(body) : null));
            }
            else
            {
                response.StatusCode = 404;
                output = Encoding.UTF8.GetBytes("Nicht gefunden");
            }
        }
        catch (Exception error)
        {
            response.StatusCode = 500;
            output = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "error", "Interner Fehler: " + error.Message } }));
        }
        response.ContentLength64 = output.Length;
        response.OutputStream.Write(output, 0, output.Length);
        response.Close();
    }

    sealed class Refusal : Exception
    {
        public readonly int Status;
        public Refusal(int status, string message) : base(message) { Status = status; }
    }

    // -- desktop-api.php ---------------------------------------------------

    Dictionary<string, object> Api(Dictionary<string, object> input, string token)
    {
        string action = Text(input, "action");
        object[] values = Val(input, "values") as object[] ?? new object[0];
        switch (action)
        {
            case "pair_start":
                string challenge = Text(input, "challenge");
                if (challenge.Length != 64) throw new Refusal(422, "Ungültige Anmeldeanfrage.");
                string request = Hex(16);
                pairings[request] = new Dictionary<string, object> { { "challenge", challenge } };
                return Reply("id", request);
            case "pair_poll":
                Dictionary<string, object> pairing;
                if (!pairings.TryGetValue(Text(input, "id"), out pairing)) throw new Refusal(404, "Die Anmeldeanfrage ist abgelaufen. Starte sie erneut.");
                if (!pairing.ContainsKey("account_id")) return Reply("status", "pending");
                if (Sha256(Text(input, "verifier")) != Text(pairing, "challenge")) throw new Refusal(403, "Die Anmeldebestätigung passt nicht zu dieser Anfrage.");
                pairings.Remove(Text(input, "id"));
                return Reply("token", Session(Number(pairing, "account_id")));
            case "register":
                Dictionary<string, object> known = Credentials(Arg(values, 0), Arg(values, 1));
                if (known == null) throw new Refusal(403, "E-Mail-Adresse oder Passwort ist falsch.");
                return Reply("token", Session(Number(known, "id")));
            case "login_code":
                int owner;
                if (!loginCodes.TryGetValue(Text(input, "code"), out owner)) throw new Refusal(403, "Der Anmeldecode ist ungültig oder wurde bereits verwendet.");
                loginCodes.Remove(Text(input, "code"));
                return Reply("token", Session(owner));
            case "public":
                return Public(Document(Text(input, "code")));
            case "desktop_version":
                return new Dictionary<string, object> { { "version", desktopVersion }, { "setup", setupFile == null ? "" : "downloads/Talviren-Setup.exe" }, { "sha256", setupFile == null ? "" : Sha256(File.ReadAllBytes(setupFile)) } };
        }
        int accountId;
        if (token == null || !sessions.TryGetValue(token, out accountId)) throw new Refusal(401, "Bitte melde dich erneut an.");
        Dictionary<string, object> me = Account(accountId);
        Dictionary<string, object> option = Table("counter_options").FirstOrDefault(item => Text(item, "action") == action);
        if (option != null) return Counter(me, option, input);
        switch (action)
        {
            case "snapshot": return Snapshot(me);
            case "logout":
                sessions.Remove(token);
                return Reply("message", "Abgemeldet.");
            case "request": return Request(me, values);
            case "bot_status":
                Need(me, "can_control_bot");
                return new Dictionary<string, object>
                {
                    { "process_running", Flag(Row(data, "bot"), "process_running") }, { "task_running", Flag(Row(data, "bot"), "task_running") },
                    { "site_maintenance", maintenance }, { "orders", Table("orders").AsEnumerable().Reverse().ToArray() }
                };
            case "bot_order":
                Need(me, "can_control_bot");
                if (!Orders.ContainsKey(Arg(values, 0)) || Arg(values, 1).Trim().Length == 0) throw new Refusal(422, "Bitte Aktion und Grund angeben.");
                Table("orders").Add(new Dictionary<string, object> { { "operation_label", Orders[Arg(values, 0)] }, { "status_label", "Erfasst · wartet auf den Steuerdienst" }, { "reason", Arg(values, 1).Trim() }, { "created_at", Now() }, { "result", "" }, { "by", Text(me, "username") } });
                return Reply("message", "Der Auftrag wurde erfasst.");
            case "maintenance":
                Need(me, "can_control_bot");
                maintenance = Arg(values, 0) == "1";
                return Reply("message", maintenance ? "Wartungsmodus aktiv." : "Website freigegeben.");
            case "dispatch": return Dispatch(me, input);
            case "update_dispatch": return UpdateDispatch(me, input);
            case "approve_credential": case "deny_credential": case "approve_identity": case "decide_request": return Decide(me, action, input);
            case "search":
                Need(me, "can_review", "can_seize");
                return Reply("accounts", Matches(Text(input, "term")).Select(Citizen).ToArray());
            case "search_citizens":
                Need(me, "can_vehicle_review");
                return Reply("accounts", Matches(Text(input, "term")).Select(item => new Dictionary<string, object> { { "id", item["id"] }, { "username", item["username"] } }).ToArray());
            case "open_citizen":
                Need(me, "can_review", "can_vehicle_review");
                Dictionary<string, object> record = Citizen(Account(Number(input, "user_id")));
                record["counter_factions"] = Table("factions").ToArray();
                return record;
            case "create_intake": return Intake(me, input);
            case "rp_document_edit": return EditDocument(me, input);
            case "search_criminal_records":
                Need(me, "can_criminal");
                string term = Text(input, "term").Trim();
                return Reply("records", Table("criminal_records").Where(item => term.Length == 0 || Text(item, "subject_id") == term || new[] { "number", "title", "subject" }.Any(key => Contains(Text(item, key), term))).ToArray());
            case "vehicle_inventory":
                Need(me, "can_vehicle_review");
                return Reply("vehicles", Table("vehicles").Select(Vehicle).ToArray());
            case "plate_lookup":
                Need(me, "can_seize");
                string plate = Text(input, "term").Replace(" ", ""), server = Text(input, "server_filter");
                return Reply("plates", Table("vehicles").Where(item => Contains(Text(item, "plate").Replace(" ", ""), plate) && (server.Length == 0 || Text(item, "server_id") == server)).Select(Vehicle).ToArray());
            case "approve_question": case "deny_request": case "revoke_credential": return DecideVehicle(me, action, input);
            case "seizure_token":
                Need(me, "can_seize");
                Dictionary<string, object> held = Document(Text(input, "code"));
                if (Text(held, "seized").Length > 0) throw new Refusal(409, "Dieses RP-Dokument ist bereits eingezogen.");
                Dictionary<string, object> confirm = Public(held);
                confirm["seizure_token"] = Hex(16);
                seizures[(string)confirm["seizure_token"]] = Number(held, "id");
                return confirm;
            case "rescind":
                Need(me, "can_seize");
                Dictionary<string, object> seized = Document(Text(input, "code"));
                int pending;
                if (!seizures.TryGetValue(Text(input, "seizure_token"), out pending) || pending != Number(seized, "id")) throw new Refusal(403, "Die Einziehung wurde nicht bestätigt.");
                seizures.Remove(Text(input, "seizure_token"));
                seized["seized"] = Now();
                seized["note"] = "Eingezogen von " + Text(me, "username") + (Text(input, "note").Length > 0 ? ": " + Text(input, "note") : "");
                return Public(seized);
        }
        throw new Refusal(400, "Unbekannte Aktion: " + action);
    }

    Dictionary<string, object> Snapshot(Dictionary<string, object> me)
    {
        int id = Number(me, "id");
        Dictionary<string, object> model = new Dictionary<string, object>
        {
            { "account", new Dictionary<string, object> { { "id", id }, { "name", me["username"] }, { "role", me["role"] }, { "property", me["property"] }, { "discord_id", me["discord_id"] } } },
            { "requests", Table("requests").Where(item => Number(item, "account_id") == id).Reverse().Select(item => new Dictionary<string, object>
                { { "id", item["id"] }, { "type", item["type"] }, { "created_at", item["created_at"] }, { "status_label", RequestState(item) }, { "decision_note", item["decision_note"] } }).ToArray() },
            { "documents", Documents(id) },
            { "calls", Table("calls").Where(item => Text(item, "status") != "resolved" && (Has(me, "can_dispatch_manage") || Row(item, "notes").ContainsKey(Text(me, "faction")))).Select(item => Call(me, item)).ToArray() }
        };
        foreach (string flag in Flags) model[flag] = Has(me, flag);
        if (Has(me, "can_review"))
        {
            model["queue"] = Table("requests").Where(item => Text(item, "status") == "open").Select(item => new Dictionary<string, object>
                { { "id", item["id"] }, { "type", item["type"] }, { "character", Account(Number(item, "account_id"))["username"] }, { "created_at", item["created_at"] },
                  { "reason", string.Join(" · ", new[] { Text(item, "purpose"), Text(item, "property").Length > 0 ? "Immobilie " + Text(item, "property") : "", Text(item, "reason") }.Where(part => part.Length > 0)) } }).ToArray();
            model["actions"] = Table("counter_options").ToArray();
        }
        return model;
    }

    Dictionary<string, object> Request(Dictionary<string, object> me, object[] values)
    {
        string type = Arg(values, 0), property = Arg(values, 2).Trim();
        if (!((object[])data["request_types"]).Contains(type)) throw new Refusal(422, "Diese Antragsart gibt es nicht.");
        if (type == "Wohnsitz ummelden" && !Property(property)) throw new Refusal(422, "Für die Ummeldung wird eine RP-Immobiliennummer von 01 bis 46 benötigt.");
        Table("requests").Add(new Dictionary<string, object>
        {
            { "id", NextId("requests") }, { "account_id", me["id"] }, { "type", type }, { "purpose", Arg(values, 1) }, { "property", property }, { "discord", Arg(values, 3).Trim() },
            { "reason", Arg(values, 4).Trim() }, { "status", "open" }, { "decision_note", "" }, { "created_at", Now() }
        });
        return Reply("message", "Antrag eingereicht.");
    }

    // approve_credential / deny_credential (Staat-ID), approve_identity (Personalausweis), decide_request (the rest):
    // deny_credential, request_action "deny" or a decide_request without "name" refuses the application;
    // an approval with a blank or missing "name" is turned back while the type issues a document.
    Dictionary<string, object> Decide(Dictionary<string, object> me, string action, Dictionary<string, object> input)
    {
        Need(me, "can_review");
        Dictionary<string, object> application = Table("requests").FirstOrDefault(item => Number(item, "id") == Number(input, "id"));
        if (application == null || Text(application, "status") != "open") throw new Refusal(409, "Dieser Antrag ist nicht mehr offen.");
        string note = Text(input, action.EndsWith("_credential") ? "ausgabe_note" : "note").Trim(), name = Text(input, "name").Trim(), type = Text(application, "type");
        Dictionary<string, object> applicant = Account(Number(application, "account_id"));
        if (action == "deny_credential" || Text(input, "request_action") == "deny" || action == "decide_request" && !input.ContainsKey("name"))
        {
            application["status"] = "denied";
            application["decision_note"] = note.Length > 0 ? note : "Der Antrag wurde abgelehnt.";
            return Reply("message", "Der Antrag wurde abgelehnt.");
        }
        string code = "";
        if (type == "Wohnsitz ummelden") applicant["property"] = application["property"];
        else
        {
            if (name.Length == 0) throw new Refusal(422, "Bitte den RP-Namen für das neue Dokument angeben.");
            if (type == "Führerschein" && Text(input, "classes").Length == 0) throw new Refusal(422, "Ein Führerschein braucht mindestens eine Fahrzeugklasse.");
            code = Text(Issue(applicant, type, name, type == "Personalausweis" ? Text(applicant, "property") : "", Text(input, "classes"), ""), "code");
        }
        application["status"] = "approved";
        application["decision_note"] = note.Length > 0 ? note : "Genehmigt von " + Text(me, "username") + ".";
        return new Dictionary<string, object> { { "code", code }, { "message", "Der Antrag wurde genehmigt." } };
    }

    // A counter visit: the option of counter_options whose "action" was sent issues, moves or revokes.
    Dictionary<string, object> Counter(Dictionary<string, object> me, Dictionary<string, object> option, Dictionary<string, object> input)
    {
        Need(me, "can_review");
        Dictionary<string, object> citizen = Account(Number(input, "account_id"));
        string name = Text(input, "name").Trim(), property = Text(input, "property_number").Trim(), message;
        if (Flag(option, "move"))
        {
            if (!Property(property)) throw new Refusal(422, "Bitte eine RP-Immobiliennummer von 01 bis 46 angeben.");
            citizen["property"] = property;
            message = "Wohnsitz auf Immobilie " + property + " umgemeldet.";
        }
        else if (Text(option, "revoke").Length > 0)
        {
            foreach (Dictionary<string, object> held in Table("documents").Where(item => Number(item, "account_id") == Number(citizen, "id") && Text(item, "type") == Text(option, "revoke") && Text(item, "seized").Length == 0))
            {
                held["seized"] = Now();
                held["note"] = Text(input, "note");
            }
            message = Text(option, "revoke") + " eingezogen.";
        }
        else
        {
            Dictionary<string, object> faction = Table("factions").FirstOrDefault(item => Number(item, "value") == Number(input, "faction_id"));
            if (Text(option, "input") == "faction" && faction == null) throw new Refusal(422, "Bitte eine zugelassene Fraktion wählen.");
            if (Text(option, "input") == "all" && !Property(property)) throw new Refusal(422, "Bitte eine RP-Immobiliennummer von 01 bis 46 angeben.");
            Dictionary<string, object> issued = Issue(citizen, Text(option, "issue"), name.Length > 0 ? name : Text(citizen, "username"), property, Text(input, "classes"), faction == null ? "" : "Fraktion " + Text(faction, "label"));
            if (Text(option, "input") == "all") citizen["property"] = property;
            message = Text(option, "issue") + " ausgestellt · Prüfcode " + Text(issued, "code");
        }
        return Reply("message", message);
    }

    Dictionary<string, object> Dispatch(Dictionary<string, object> me, Dictionary<string, object> input)
    {
        Need(me, "can_dispatch_manage");
        if (Text(input, "stichwort").Trim().Length == 0 || Text(input, "po").Trim().Length == 0) throw new Refusal(422, "Bitte Einsatzstichwort und RP-Einsatzort angeben.");
        Dictionary<string, object> notes = new Dictionary<string, object>();
        foreach (Dictionary<string, object> faction in Table("factions"))
            if (Text(input, Text(faction, "note")).Trim().Length > 0) notes[Text(faction, "key")] = Text(input, Text(faction, "note")).Trim();
        if (notes.Count == 0) throw new Refusal(422, "Bitte mindestens einer Fraktion einen Auftrag geben.");
        int id = NextId("calls");
        Table("calls").Add(new Dictionary<string, object>
        {
            { "id", id }, { "kind", Text(input, "stichwort").Trim() }, { "location", Text(input, "po").Trim() }, { "server_id", Text(input, "server_id") }, { "priority", Text(input, "priority") },
            { "notes", notes }, { "status", "open" }, { "reported", Now() }, { "notices", Flag(input, "notify") ? 1 : 0 }
        });
        return new Dictionary<string, object> { { "id", id }, { "message", "Einsatz angelegt." } };
    }

    Dictionary<string, object> UpdateDispatch(Dictionary<string, object> me, Dictionary<string, object> input)
    {
        Dictionary<string, object> call = Table("calls").FirstOrDefault(item => Number(item, "id") == Number(input, "id") && (Has(me, "can_dispatch_manage") || Row(item, "notes").ContainsKey(Text(me, "faction"))));
        if (call == null) throw new Refusal(404, "Diesen Einsatz gibt es für dich nicht.");
        if (Flag(input, "notify"))
        {
            Need(me, "can_dispatch_manage");
            call["notices"] = Number(call, "notices") + 1;
            return Reply("message", "Die Discord-Meldung wurde erneut gesendet.");
        }
        if (!CallStates.ContainsKey(Text(input, "status"))) throw new Refusal(422, "Unbekannter Einsatzstatus.");
        call["status"] = Text(input, "status");
        return Reply("message", "Status: " + CallStates[Text(input, "status")]);
    }

    Dictionary<string, object> Intake(Dictionary<string, object> me, Dictionary<string, object> input)
    {
        Need(me, "can_intake");
        string name = Text(input, "username").Trim(), email = Text(input, "email").Trim();
        if (name.Length < 2 || !email.Contains("@")) throw new Refusal(422, "Bitte Anzeigename und E-Mail-Adresse angeben.");
        if (Table("accounts").Any(item => string.Equals(Text(item, "email"), email, StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "Für diese E-Mail-Adresse besteht bereits ein Konto.");
        int id = NextId("accounts");
        Table("accounts").Add(new Dictionary<string, object>
        {
            { "id", id }, { "username", name }, { "email", email }, { "password", "" }, { "role", "Bürger" }, { "property", Text(input, "address").Trim() }, { "discord_id", "" },
            { "roblox", "" }, { "faction", "" }, { "flags", new object[0] }, { "note", Text(input, "note") }
        });
        return new Dictionary<string, object> { { "id", id }, { "setup_link", PasswordLink(id) } };
    }

    Dictionary<string, object> EditDocument(Dictionary<string, object> me, Dictionary<string, object> input)
    {
        Need(me, "can_review");
        Dictionary<string, object> document = Table("documents").FirstOrDefault(item => Number(item, "id") == Number(input, "id"));
        if (document == null) throw new Refusal(404, "Dieses RP-Dokument gibt es nicht.");
        if (Text(input, "character_name").Trim().Length == 0) throw new Refusal(422, "Bitte einen RP-Namen angeben.");
        document["character"] = Text(input, "character_name").Trim();
        if (Text(document, "type") == "Führerschein" && Text(input, "driver_classes").Length > 0) document["classes"] = Text(input, "driver_classes");
        document["note"] = Text(input, "note").Trim();
        return Reply("message", "Das RP-Dokument wurde aktualisiert.");
    }

    Dictionary<string, object> DecideVehicle(Dictionary<string, object> me, string action, Dictionary<string, object> input)
    {
        Need(me, "can_vehicle_review");
        Dictionary<string, object> vehicle = Table("vehicles").FirstOrDefault(item => Number(item, "id") == Number(input, "id"));
        string from = action == "revoke_credential" ? "approved" : "pending";
        if (vehicle == null || Text(vehicle, "state") != from) throw new Refusal(409, action == "revoke_credential" ? "Nur zugelassene Fahrzeuge können abgemeldet werden." : "Dieser Fahrzeugantrag ist nicht mehr offen.");
        vehicle["note"] = Text(input, "note").Trim();
        if (action == "approve_question")
        {
            vehicle["state"] = "approved";
            vehicle["code"] = Code();
            return new Dictionary<string, object> { { "action_label", "Fahrzeug " + Text(vehicle, "plate") + " zugelassen." }, { "code", vehicle["code"] } };
        }
        vehicle["state"] = action == "deny_request" ? "rejected" : "withdrawn";
        return Reply("action_label", "Fahrzeug " + Text(vehicle, "plate") + (action == "deny_request" ? ": Antrag abgelehnt." : " abgemeldet."));
    }

    // -- rows as the client reads them ------------------------------------

    Dictionary<string, object> Issue(Dictionary<string, object> holder, string type, string character, string property, string classes, string note)
    {
        Dictionary<string, object> document = new Dictionary<string, object>
        {
            { "id", NextId("documents") }, { "account_id", holder["id"] }, { "type", type }, { "character", character }, { "property", property }, { "classes", classes },
            { "issued", DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) }, { "expires", DateTime.Now.AddYears(1).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) },
            { "code", Code() }, { "note", note }, { "seized", "" }
        };
        Table("documents").Add(document);
        return document;
    }

    Dictionary<string, object>[] Documents(int accountId)
    {
        return Table("documents").Where(item => Number(item, "account_id") == accountId).Select(item => new Dictionary<string, object>
        {
            { "id", item["id"] }, { "type", item["type"] }, { "character", item["character"] }, { "property", item["property"] }, { "classes", item["classes"] },
            { "issued", item["issued"] }, { "valid", Valid(item) }, { "code", Text(item, "seized").Length > 0 ? "" : item["code"] }, { "note", item["note"] }
        }).ToArray();
    }

    static Dictionary<string, object> Public(Dictionary<string, object> document)
    {
        return new Dictionary<string, object> { { "type", document["type"] }, { "character", document["character"] }, { "valid", Valid(document) }, { "issued", document["issued"] }, { "classes", document["classes"] } };
    }

    static string Valid(Dictionary<string, object> document)
    {
        return Text(document, "seized").Length > 0 ? "Eingezogen am " + Text(document, "seized") : "Gültig bis " + Text(document, "expires");
    }

    Dictionary<string, object> Citizen(Dictionary<string, object> account)
    {
        int id = Number(account, "id");
        return new Dictionary<string, object>
        {
            { "id", id }, { "username", account["username"] }, { "property", account["property"] }, { "documents", Documents(id) },
            { "vehicles", Table("vehicles").Where(item => Number(item, "account_id") == id).Select(Vehicle).ToArray() },
            { "bans", Table("bans").Where(item => Number(item, "account_id") == id).ToArray() }
        };
    }

    Dictionary<string, object> Vehicle(Dictionary<string, object> vehicle)
    {
        return new Dictionary<string, object>
        {
            { "id", vehicle["id"] }, { "kind", Text(vehicle, "state") == "pending" ? "application" : "registration" }, { "plate", vehicle["plate"] }, { "model", vehicle["model"] },
            { "color", vehicle["color"] }, { "server_id", vehicle["server_id"] }, { "user_id", vehicle["account_id"] }, { "username", Account(Number(vehicle, "account_id"))["username"] },
            { "state", VehicleStates[Text(vehicle, "state")] }
        };
    }

    Dictionary<string, object> Call(Dictionary<string, object> me, Dictionary<string, object> call)
    {
        Dictionary<string, object> notes = Row(call, "notes");
        List<Dictionary<string, object>> given = Table("factions").Where(item => notes.ContainsKey(Text(item, "key"))).ToList();
        return new Dictionary<string, object>
        {
            { "id", call["id"] }, { "kind", call["kind"] }, { "location", call["location"] }, { "server_id", call["server_id"] },
            { "faction_label", string.Join(", ", given.Select(item => Text(item, "label"))) }, { "status_label", CallStates[Text(call, "status")] },
            { "reported", "Gemeldet " + Text(call, "reported") + " · Priorität " + Text(call, "priority") + " · Discord-Meldungen: " + Text(call, "notices") },
            { "note", string.Join("\r\n", given.Where(item => Has(me, "can_dispatch_manage") || Text(item, "key") == Text(me, "faction")).Select(item => Text(item, "label") + ": " + Text(notes, Text(item, "key")))) }
        };
    }

    static string RequestState(Dictionary<string, object> request)
    {
        return Text(request, "status") == "approved" ? "Genehmigt" : Text(request, "status") == "denied" ? "Abgelehnt" : "In Bearbeitung";
    }

    IEnumerable<Dictionary<string, object>> Matches(string term)
    {
        term = term.Trim();
        return Table("accounts").Where(item => term.Length == 0 || Text(item, "id") == term || new[] { "username", "roblox", "discord_id" }.Any(key => Contains(Text(item, key), term)));
    }

    // -- index.php ---------------------------------------------------------

    string Page(string page, NameValueCollection query, NameValueCollection form)
    {
        string error = null;
        switch (page)
        {
            case "desktop-verbinden":
                Dictionary<string, object> pairing;
                if (!pairings.TryGetValue(query["vorgang"] ?? "", out pairing)) return Html("Windows-Anmeldung", "<p>Diese Anmeldeanfrage ist unbekannt oder abgelaufen.</p>");
                if (form != null)
                {
                    Dictionary<string, object> approved = Credentials(form["email"], form["password"]);
                    if (approved != null)
                    {
                        pairing["account_id"] = approved["id"];
                        return Html("Windows-Anmeldung bestätigt", "<p>Talviren Amt ist für " + Encode(Text(approved, "username")) + " freigegeben. Du kannst zum Programm zurückkehren.</p>");
                    }
                    error = "E-Mail-Adresse oder Passwort ist falsch.";
                }
                return Html("Windows-Anmeldung bestätigen", "<p>Code im Programm: <strong>" + query["vorgang"].Substring(0, 6).ToUpperInvariant() + "</strong></p>" + SignIn("Anmelden und Talviren Amt freigeben", error));
            case "desktop-code":
                if (form != null)
                {
                    Dictionary<string, object> holder = Credentials(form["email"], form["password"]);
                    if (holder != null)
                    {
                        string code = Code().Substring(0, 10);
                        loginCodes[code] = Number(holder, "id");
                        return Html("Anmeldecode für Talviren Amt", "<p>Einmaliger Code: <strong id=\"code\">" + code + "</strong></p><p>Start: <code>Talviren-Amt.exe --login " + code + "</code></p>");
                    }
                    error = "E-Mail-Adresse oder Passwort ist falsch.";
                }
                return Html("Anmeldecode für Talviren Amt", SignIn("Code erzeugen", error));
            case "konto-aktivieren":
                int owner;
                if (!passwordLinks.TryGetValue(query["token"] ?? "", out owner)) return Html("Passwort festlegen", "<p>Dieser Link ist ungültig oder wurde bereits verwendet.</p>");
                if (form != null)
                {
                    if ((form["password"] ?? "").Length >= 8)
                    {
                        Account(owner)["password"] = form["password"];
                        passwordLinks.Remove(query["token"]);
                        return Html("Passwort festgelegt", "<p>Dein Talviren-Konto ist bereit. Melde dich in Talviren Amt an.</p>");
                    }
                    error = "Das Passwort braucht mindestens 8 Zeichen.";
                }
                return Html("Passwort festlegen", (error == null ? "" : "<p class=\"error\">" + error + "</p>") + "<form method=\"post\"><label>Neues Passwort <input name=\"password\" type=\"password\"></label> <button>Speichern</button></form>");
            case "passwort-vergessen":
                if (form != null)
                {
                    Dictionary<string, object> account = Table("accounts").FirstOrDefault(item => string.Equals(Text(item, "email"), (form["email"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                    // The stand-in sends no mail: the link that the mail would carry is shown here.
                    return Html("Passwort vergessen", account == null ? "<p>Zu dieser E-Mail-Adresse gibt es kein Konto.</p>" : "<p>Link zum Zurücksetzen: <a href=\"" + PasswordLink(Number(account, "id")) + "\">Passwort festlegen</a></p>");
                }
                return Html("Passwort vergessen", "<form method=\"post\"><label>E-Mail-Adresse <input name=\"email\" type=\"email\"></label> <button>Link anfordern</button></form>");
            case "buergeramt":
                StringBuilder rows = new StringBuilder();
                for (int number = 1; number <= 46; number++)
                {
                    string property = number.ToString("00");
                    rows.Append("<tr><td>" + property + "</td><td>" + Table("accounts").Count(item => Text(item, "property") == property) + "</td></tr>");
                }
                return Html("Bürgeramt · Immobilienverzeichnis", "<table><tr><th>RP-Immobilie</th><th>Gemeldete Bürger</th></tr>" + rows + "</table>");
        }
        return Html("Talviren Roleplay", "<p>Bürgeramt, RP-Ausweise und Leitstelle für beide EH-Server.</p>" + (maintenance ? "<p>Die Website ist im Wartungsmodus.</p>" : ""));
    }

    static string Html(string title, string body)
    {
        return "<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>" + Encode(title) + " · Talviren</title></head><body><h1>" + Encode(title) + "</h1>" + body + "</body></html>";
    }

    static string SignIn(string button, string error)
    {
        return (error == null ? "" : "<p class=\"error\">" + error + "</p>") + "<form method=\"post\"><label>E-Mail-Adresse <input name=\"email\" type=\"email\"></label> <label>Passwort <input name=\"password\" type=\"password\"></label> <button>" + Encode(button) + "</button></form>";
    }

    // -- state helpers -----------------------------------------------------

    List<Dictionary<string, object>> Table(string name)
    {
        return (List<Dictionary<string, object>>)data[name];
    }

    Dictionary<string, object> Account(int id)
    {
        Dictionary<string, object> account = Table("accounts").FirstOrDefault(item => Number(item, "id") == id);
        if (account == null) throw new Refusal(404, "Dieses Bürgerkonto gibt es nicht.");
        return account;
    }

    Dictionary<string, object> Credentials(string email, string password)
    {
        return Table("accounts").FirstOrDefault(item => string.Equals(Text(item, "email"), (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && Text(item, "password").Length > 0 && Text(item, "password") == password);
    }

    Dictionary<string, object> Document(string code)
    {
        Dictionary<string, object> document = Table("documents").FirstOrDefault(item => Text(item, "code") == code.Trim().ToUpperInvariant());
        if (document == null) throw new Refusal(404, "Zu diesem Prüfcode gibt es kein RP-Dokument.");
        return document;
    }

    string Session(int accountId)
    {
        string token = Hex(32);
        sessions[token] = accountId;
        return token;
    }

    string PasswordLink(int accountId)
    {
        string token = Hex(16);
        passwordLinks[token] = accountId;
        return Origin + "index.php?page=konto-aktivieren&token=" + token;
    }

    int NextId(string table)
    {
        return Table(table).Select(item => Number(item, "id")).DefaultIfEmpty(0).Max() + 1;
    }

    static void Need(Dictionary<string, object> account, params string[] flags)
    {
        if (!flags.Any(flag => Has(account, flag))) throw new Refusal(403, "Dafür fehlt deinem Konto die Berechtigung.");
    }

    static bool Has(Dictionary<string, object> account, string flag)
    {
        return ((object[])account["flags"]).Contains(flag);
    }

    static bool Property(string number)
    {
        int value;
        return number.Length == 2 && int.TryParse(number, out value) && value >= 1 && value <= 46;
    }

    static Dictionary<string, object> Reply(string key, object value)
    {
        return new Dictionary<string, object> { { key, value } };
    }

    static object Val(Dictionary<string, object> row, string key)
    {
        object value;
        return row != null && row.TryGetValue(key, out value) ? value : null;
    }

    static string Text(Dictionary<string, object> row, string key)
    {
        return Convert.ToString(Val(row, key), CultureInfo.InvariantCulture) ?? "";
    }

    static int Number(Dictionary<string, object> row, string key)
    {
        int value;
        return int.TryParse(Text(row, key), out value) ? value : 0;
    }

    static bool Flag(Dictionary<string, object> row, string key)
    {
        return Val(row, key) is bool && (bool)Val(row, key);
    }

    static Dictionary<string, object> Row(Dictionary<string, object> row, string key)
    {
        return Val(row, key) as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    static string Arg(object[] values, int index)
    {
        return index < values.Length ? Convert.ToString(values[index], CultureInfo.InvariantCulture) ?? "" : "";
    }

    static bool Contains(string text, string term)
    {
        return text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static string Now()
    {
        return DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    static string Encode(string text)
    {
        return WebUtility.HtmlEncode(text);
    }

    static string Code()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        byte[] bytes = new byte[24];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return new string(bytes.Select(item => alphabet[item % alphabet.Length]).ToArray());
    }

    static string Hex(int length)
    {
        byte[] bytes = new byte[length];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    static string Sha256(string text)
    {
        return Sha256(Encoding.ASCII.GetBytes(text));
    }

    static string Sha256(byte[] bytes)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
}
