// Stands in for the Central server: its five web services, file transfer and pages over the SQLite database (wire format: Program.cs).
using System.Data;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CentralServer;

public sealed class Central
{
    const string Engine = "/CentralWFAdminSite/", Portal = "/CentralPortal/WebServices/";
    const string PolicySql = "SELECT DISTINCT p.code FROM group_policy p JOIN group_member m ON m.group_ref = p.group_ref "
        + "WHERE m.person_ref = @userRef AND m.active AND p.workflow_id = @workflowId";
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly HashSet<string> Private = new(StringComparer.OrdinalIgnoreCase) { "users", "auth_code", "attachment_file" };
    readonly object _gate = new();
    readonly string _path;

    public Central(string path, string seed)
    {
        _path = path;
        Delete();
        ConnectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        Execute(seed);
    }

    public string ConnectionString { get; }

    // Runs SQL against the server's data (tests use it to change what the server holds).
    public void Execute(string sql) => Run(c => c.Exec(sql));

    public void Delete() => File.Delete(_path);

    public void Map(WebApplication app)
    {
        foreach (var (url, methods) in Services())
        {
            app.MapPost(url + "/{method}", (HttpContext ctx, string method) => Handle(ctx, methods, method));
        }
        app.MapPost("/CentralPortal/Upload.ashx", Upload);
        app.MapGet("/CentralPortal/Download.ashx", Download);
        app.MapGet("/news", News);
        app.MapGet("/tos", () => Results.Content("<html><head><title>Terms of Service</title></head><body><h1>Terms of Service</h1><p>By signing you "
            + "confirm that the work described was carried out to your satisfaction and agree to be invoiced for it.</p></body></html>", "text/html"));
        app.MapGet(Run(c => (string)c.Scalar("SELECT value FROM global_property WHERE name = 'wfengine.resource'")), FormReport);
    }

    Dictionary<string, Dictionary<string, Func<Call, object>>> Services() => new()
    {
        [Engine + "workflowengine/WorkflowEngineWS.asmx"] = new()
        {
            ["Authenticate"] = Authenticate,
            ["GetWorkflows"] = c => c.Read("SELECT workflow_id, display_name, version FROM workflow")
                .Select(r => new WorkflowMobile(r.GetString(0), r.GetString(1), float.Parse(r.GetString(2), CultureInfo.InvariantCulture), [])).ToList(),
            ["SearchTokens"] = SearchTokens,
            ["GetManyTokensByIds"] = c => Tokens(c, "t.tokenId IN (SELECT value FROM json_each(@tokenIds))"),
            ["GetTokenByRefWorkflow"] = c => Tokens(c, "t.ref = @tokenRef AND t.workflow = @workflow").FirstOrDefault()
                ?? throw new InvalidOperationException($"No {c.Str("workflow")} token with ref {c.Int("tokenRef")}"),
            ["GetTransitions"] = GetTransitions,
            ["DoTransition"] = c => Transition(c, c.Str("transitionId"), c.Int("tokenId"), c.Args["props"]),
            ["DoManyTransitions"] = DoManyTransitions,
            ["GetGlobalPropertiesIfModified"] = c => DateTime.Parse(c.Str("lastModifiedUTC"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).Ticks
                < long.Parse((string)c.Scalar("SELECT value FROM global_property WHERE name = 'config.lastModifiedTicks'")) ? GlobalProperties(c) : null,
            ["GetGlobalProperties"] = GlobalProperties,
            ["PollForConnection"] = _ => true,
            ["GetGlobalProperty"] = c => c.Scalar("SELECT value FROM global_property WHERE name = @propName"),
            ["AddToken"] = AddToken,
        },
        [Engine + "contentengine/ContentEngineWS.asmx"] = new()
        {
            ["GetDatabaseContent"] = c => Xml(Content(c, [Convert.ToInt32(c.Scalar("SELECT tokenId FROM tokens WHERE ref = @tokenRef AND workflow = @workflow")
                ?? throw new InvalidOperationException($"No {c.Str("workflow")} token with ref {c.Int("tokenRef")}"))])),
            ["GetDatabaseContentByTokenId"] = c => Xml(Content(c, [Token(c, c.Int("tokenId")).TokenId])),
            ["GetManyDatabaseContentsByTokenIds"] = c => Xml(Content(c, c.Args["tokenIds"].AsArray().Select(n => (int)n))),
            ["GetDatabaseEmptyContent"] = c => Xml(WfTables(c, c.Str("workflow")).Aggregate(new DataSet(), (ds, t) => c.Fill(ds, t.Name, $"SELECT * FROM \"{t.Name}\" WHERE 0"))),
        },
        [Portal + "GeneralDataAccess.asmx"] = new()
        {
            ["GetTableData"] = GetTableData,
            ["GetAttachments"] = Q(("attachment", "SELECT * FROM attachment WHERE token_id = @tokenId"),
                ("attachment_type", "SELECT * FROM attachment_type WHERE attachment_id IN (SELECT id FROM attachment WHERE token_id = @tokenId) "
                    + "AND (COALESCE(@typeId, 0) = 0 OR type_id = @typeId)"),
                ("attachment_access_right", "SELECT * FROM attachment_access_right WHERE attachment_id IN (SELECT id FROM attachment WHERE token_id = @tokenId)")),
            ["CreateAuthCode"] = c =>
            {
                var code = Guid.NewGuid().ToString("N");
                c.Exec("INSERT INTO auth_code VALUES (@p0, @tokenId, @fileName, @metaData, @p1)", code, DateTime.UtcNow.AddDays(Math.Max(1, c.Int("expireInDays"))));
                return code;
            },
            ["GetSurveyLink"] = Q(("survey_link", "SELECT * FROM survey_link WHERE workflow_id = @workflowId AND nature_id IN (0, @natureId) "
                + "AND COALESCE(@displayForm, '') IN ('', display_form) ORDER BY display_order")),
            ["GetSurveyType"] = Q(("survey_type", "SELECT * FROM survey_type WHERE id IN (SELECT value FROM json_each(@typeIds))")),
            ["GetSurveySections"] = Q(("survey_section", "SELECT * FROM survey_section WHERE survey_type_id = @surveyType ORDER BY number")),
            ["GetSurveySectionQuestions"] = Q(("survey_question", "SELECT * FROM survey_question WHERE survey_type_id = @surveyType AND section_id = @surveySection ORDER BY number")),
            ["GetSurveyOptions"] = Q(("survey_option", "SELECT * FROM survey_option WHERE survey_type_id = @surveyType ORDER BY display_order")),
            ["GetMarkupChargeRate"] = c => c.Scalar("SELECT charge_rate FROM markup_charge_rate WHERE scale_id = @chargeMarkupScaleId AND billing_category_id = @billingCategoryId"),
            ["GetMarkupPercentage"] = c => c.Scalar("SELECT COALESCE((SELECT percentage FROM markup_percentage WHERE scale_id = @markupScaleId AND inv_type_id = @invTypeId), 0.0)"),
            ["GetInventoryItemsById"] = Q(("inv_item", "SELECT * FROM inv_item WHERE @invItem AND id IN (SELECT value FROM json_each(@inventoryItemIds))"),
                ("inv_item_supplier", "SELECT * FROM inv_item_supplier WHERE @invItemSupplier AND inv_item_id IN (SELECT value FROM json_each(@inventoryItemIds))"),
                ("inv_item_location", "SELECT * FROM inv_item_location WHERE @invItemLocation AND inv_item_id IN (SELECT value FROM json_each(@inventoryItemIds))")),
            ["SearchInventory"] = Q(("inv_item", "SELECT * FROM inv_item WHERE name LIKE '%' || COALESCE(@name, '') || '%' AND @supplierRef IN (0, supplier_ref) "
                    + "AND @inventoryTypeId IN (0, type_id) AND COALESCE(@identifier, '') IN ('', barcode, code, supplier_part_no, external_ref) AND (NOT @inUse OR in_use) "
                    + "AND (NOT @inStock OR id IN (SELECT inv_item_id FROM inv_item_location WHERE quantity > 0 AND @invLocationId IN (0, location_id)))"),
                ("inv_item_supplier", "SELECT * FROM inv_item_supplier WHERE @showSuppliers AND (NOT @primarySuppliersOnly OR is_primary)")),
            ["GetAllInventoryLocations"] = Q(("inv_location", "SELECT * FROM inv_location ORDER BY name")),
            ["GetPersonInventoryLocationId"] = c => c.Scalar("SELECT COALESCE((SELECT inventory_location_id FROM person WHERE ref = @personRef), 0)"),
        },
        [Portal + "MiscDataAccess.asmx"] = new()
        {
            ["GetTransitionHistory"] = Q(("transition_log", "SELECT * FROM transition_log WHERE tokenId = @tokenId ORDER BY transitionTime")),
            ["GetParentTasks"] = Q(("task_sub_task", "SELECT token_id AS tokenId FROM task_sub_task WHERE sub_token_id = @tokenId")),
        },
        [Portal + "CrmDataAccess.asmx"] = new()
        {
            ["GetGroupPolicyCodesForUser"] = c => c.Read(PolicySql).Select(r => r.GetString(0)).ToArray(),
            ["GetCompanyInventoryMarkup"] = c => c.Scalar("SELECT COALESCE((SELECT inventory_markup_scale_id FROM company WHERE ref = @companyRef), 0)"),
            ["GetCompanyChargeMarkup"] = c => c.Scalar("SELECT COALESCE((SELECT charge_markup_scale_id FROM company WHERE ref = @companyRef), 0)"),
            ["GetPersonInventoryMarkup"] = c => c.Scalar("SELECT COALESCE((SELECT inventory_markup_scale_id FROM person WHERE ref = @personRef), 0)"),
            ["GetPersonChargeMarkup"] = c => c.Scalar("SELECT COALESCE((SELECT charge_markup_scale_id FROM person WHERE ref = @personRef), 0)"),
            ["GetComponentUserGroups"] = Q(("user_group", "SELECT ref, group_name FROM user_group WHERE workflow_id = @workflowId "
                + "AND (NOT @assignable OR assignable) AND NOT (@excludeSpecialGroups AND special) ORDER BY group_name")),
            ["GetGroupMembers"] = Q(("group_member", "SELECT u.ref AS person_ref, u.first_name, u.surname, m.active FROM group_member m "
                + "JOIN users u ON u.ref = m.person_ref WHERE m.group_ref = @groupRef AND (NOT @activeOnly OR m.active) ORDER BY u.first_name")),
            ["GetLocationFullAddress"] = c => c.Scalar("SELECT full_address FROM company_location WHERE company_ref = @compRef AND id = @locationId"),
            ["GetPersonAddress"] = Q(("PersonAddress", "SELECT * FROM person_address WHERE person_ref = @personRef AND id = @addressId")),
        },
    };

    async Task<IResult> Handle(HttpContext ctx, Dictionary<string, Func<Call, object>> methods, string method)
    {
        try
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            var args = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body).AsObject();
            if (!methods.TryGetValue(method, out var f))
            {
                throw new InvalidOperationException($"Unknown method {method}");
            }
            var value = Run(c =>
            {
                c.UserRef = Login(c, (string)args["credentials"]?["UserName"], (string)args["credentials"]?["Password"]);
                if (c.UserRef == 0 && method != "Authenticate")
                {
                    throw new InvalidOperationException("Invalid credentials");
                }
                c.Exec("BEGIN");
                try
                {
                    var v = f(c);
                    c.Exec("COMMIT");
                    return v;
                }
                catch
                {
                    c.Exec("ROLLBACK");
                    throw;
                }
            }, args, ctx.Request);
            return Results.Json(new Dictionary<string, object> { ["d"] = value }, Json);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{method}: {e.Message}");
            return Results.Json(new Dictionary<string, string> { ["Message"] = e.Message }, Json, statusCode: 500);
        }
    }

    T Run<T>(Func<Call, T> f, JsonObject args = null, HttpRequest request = null)
    {
        lock (_gate)
        {
            using var db = new SqliteConnection(ConnectionString);
            db.Open();
            return f(new Call(db, args, request));
        }
    }

    static int Login(Call c, string user, string password) =>
        Convert.ToInt32(c.Scalar("SELECT ref FROM users WHERE username = @p0 AND password = @p1", user, password) ?? 0);

    static object Authenticate(Call c)
    {
        if (c.UserRef == 0)
        {
            return null;
        }
        var policies = c.Read("SELECT DISTINCT p.workflow_id, p.code FROM group_policy p JOIN group_member m ON m.group_ref = p.group_ref "
                + "WHERE m.person_ref = @me AND m.active").Select(r => (Workflow: r.GetString(0), Code: r.GetString(1))).ToList()
            .GroupBy(p => p.Workflow).ToDictionary(g => g.Key, g => g.Select(p => p.Code).ToArray());
        return c.Read("SELECT ref, first_name, surname, allow_desktop_access, allow_mobile_access, allow_mobile_billing, time_zone_country_id, "
                + "time_zone_state_id FROM users WHERE ref = @me")
            .Select(r => new UserMobile(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetBoolean(3), r.GetBoolean(4), r.GetBoolean(5),
                r.GetInt32(6), r.GetInt32(7), policies, Guid.NewGuid())).Single();
    }

    // Runs the given SELECT (its first column: token ids) and answers token_id, token_current_place, token_display_name, token_ref
    // and the columns of the workflow's first content table for those tokens, ordered by the group then the sort column, paged.
    static object SearchTokens(Call c)
    {
        var query = c.Str("query").Trim();
        if (!query.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) || query.Contains(';'))
        {
            throw new InvalidOperationException("The query must be one SELECT");
        }
        var o = c.Args["searchOptions"];
        var main = WfTables(c, c.Str("workflowId")).Select(t => t.Name).FirstOrDefault();
        var cols = main == null ? "" : string.Concat(Columns(c, main).Where(n => n != "token_id").Select(n => $", m.\"{n}\""));
        var owner = (bool?)c.Args["checkIsOwner"] ?? (bool?)o?["CheckIsOwner"] ?? false;
        var order = new List<string>();
        if (Ident(o?["GroupColumn"]) is { } g)
        {
            order.Add(((bool?)o["IsGroupingByDate"] == true ? $"date(\"{g}\")" : $"\"{g}\"") + Dir(o["GroupOrder"]));
        }
        if (Ident(o?["SortColumn"]) is { } s)
        {
            order.Add($"\"{s}\"" + Dir(o["SortOrder"]));
        }
        int from = c.Int("fromRow"), to = c.Int("toRow");
        var sql = $"SELECT t.tokenId AS token_id, t.currentPlace AS token_current_place, t.displayName AS token_display_name, t.ref AS token_ref{cols} "
            + $"FROM tokens t {(main == null ? "" : $"LEFT JOIN \"{main}\" m ON m.token_id = t.tokenId ")}WHERE t.workflow = @workflowId "
            + $"AND t.tokenId IN ({query}){(owner ? " AND t.owner = @me" : "")} ORDER BY {string.Join(", ", order.Append("token_id"))} "
            + $"LIMIT {(to > from ? to - from : -1)} OFFSET {Math.Max(from, 0)}";
        return Xml(c.Fill(new DataSet(), "tokens", sql));
    }

    static string Ident(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) && Regex.IsMatch(s, @"^\w+$") ? s : null;

    static string Dir(JsonNode n) => string.Equals((string)n, "DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : "";

    static List<TokenMobile> Tokens(Call c, string where, params object[] ps) => c.Read(
            "SELECT t.tokenId, t.displayName, t.workflow, COALESCE(w.version, '1'), t.currentPlace, COALESCE(p.sort_place_display_name, t.currentPlace), "
            + "t.lastModified, COALESCE(t.lastUser, t.owner), t.owner, t.ref, COALESCE(t.createdDate, t.lastModified), t.ownerType FROM tokens t "
            + "LEFT JOIN workflow w ON w.workflow_id = t.workflow LEFT JOIN workflow_place_sort_order p ON p.sort_workflow = t.workflow "
            + $"AND p.sort_place_id = t.currentPlace WHERE {where} ORDER BY t.tokenId", ps)
        .Select(r => new TokenMobile(r.GetInt32(0), r.GetString(1), r.GetString(2), float.Parse(r.GetString(3), CultureInfo.InvariantCulture),
            r.GetString(4), r.GetString(5), r.GetDateTime(6).Ticks, r.GetInt32(7), r.GetInt32(8), r.GetInt32(11), r.GetInt64(9).ToString(), null,
            r.GetDateTime(10).Ticks, 0, 0, false, 0, r.GetDateTime(6).Ticks.ToString("x"), r.GetDateTime(6).Ticks)).ToList();

    static TokenMobile Token(Call c, int tokenId) =>
        Tokens(c, "t.tokenId = @p0", tokenId).FirstOrDefault() ?? throw new InvalidOperationException($"No token {tokenId}");

    static object GetTransitions(Call c)
    {
        var t = Token(c, c.Int("tokenId"));
        return c.Read("SELECT display_name, id, transition_type FROM transitions WHERE workflow_id = @p0 AND from_place IN ('*', @p1) ORDER BY sort",
                t.Workflow, t.CurrentPlace).Select(r => (Name: r.GetString(0), Id: r.GetString(1), Type: r.GetInt32(2))).ToList()
            .Select(x => new WorkflowTransitionMobile(x.Name, x.Id, c.Read("SELECT name, value FROM transition_property WHERE workflow_id = @p0 "
                + "AND transition_id = @p1", t.Workflow, x.Id).ToDictionary(r => r.GetString(0), r => r.GetString(1)), x.Type, t.Workflow)).ToList();
    }

    static WorkflowResponseMobile Transition(Call c, string id, int tokenId, JsonNode props)
    {
        var t = Token(c, tokenId);
        var tr = c.Read("SELECT COALESCE(to_place, @p2), display_name FROM transitions WHERE workflow_id = @p0 AND id = @p1 AND from_place IN ('*', @p2)",
            t.Workflow, id, t.CurrentPlace).Select(r => (To: r.GetString(0), Name: r.GetString(1))).ToList();
        if (tr.Count == 0)
        {
            return new(false, $"Transition '{id}' is not available from '{t.CurrentPlaceDisplayName}'", t, [tokenId]);
        }
        var p = Props(props);
        Store(c, t.Workflow, tokenId, p.GetValueOrDefault("contentData"), 0);
        Attach(c, t, p.GetValueOrDefault("attachmentsToProcess"));
        c.Exec("UPDATE tokens SET currentPlace = @p0, lastModified = @p1, lastUser = @me WHERE tokenId = @p2", tr[0].To, DateTime.UtcNow, tokenId);
        Log(c, tokenId, id, tr[0].Name, t.CurrentPlace, t.Owner, p);
        TimeTrack(c, tokenId, p);
        return new(true, "", Token(c, tokenId), []);
    }

    // The billing of the state a transition leaves (time_track_billing form, the work log's time-track category): a billing_time_track
    // row that the transition's log entry points at (timeTrackId); "timeTrackItemsBilled" marks the rows a work log billed.
    static void TimeTrack(Call c, int tokenId, Dictionary<string, string> p)
    {
        if (int.TryParse(p.GetValueOrDefault("billingCategoryId"), out var category) && category > 0)
        {
            var id = Convert.ToInt64(c.Scalar("SELECT COALESCE(MAX(id), 0) + 1 FROM billing_time_track"));
            c.Exec("INSERT INTO billing_time_track VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", id, tokenId,
                int.TryParse(p.GetValueOrDefault("settingsId"), out var settings) ? settings : 0, p.GetValueOrDefault("billed") == "true", category,
                p.GetValueOrDefault("billingCategory") ?? "", int.TryParse(p.GetValueOrDefault("costCenterCodeId"), out var code) ? code : 0);
            c.Exec("UPDATE transition_log SET timeTrackId = @p0 WHERE id = (SELECT MAX(id) FROM transition_log WHERE tokenId = @p1)", id, tokenId);
        }
        c.Exec("UPDATE billing_time_track SET billed = 1 WHERE token_id = @p0 AND id IN (SELECT value FROM json_each('[' || @p1 || ']'))",
            tokenId, p.GetValueOrDefault("timeTrackItemsBilled") ?? "");
    }

    static object DoManyTransitions(Call c)
    {
        var all = c.Args["transitions"].AsArray().Select(t => Transition(c, (string)t["TransitionId"], (int)t["TokenId"], t["TransitionProps"])).ToList();
        var failed = all.Where(r => !r.Succeeded).ToList();
        return new WorkflowResponseMobile(failed.Count == 0, string.Join("; ", failed.Select(r => r.StatusMessage)), all.LastOrDefault()?.Token,
            failed.SelectMany(r => r.FailedTokenIds).ToArray());
    }

    static object AddToken(Call c)
    {
        var workflow = c.Str("workflowId");
        var tr = c.Read("SELECT COALESCE(to_place, (SELECT sort_place_id FROM workflow_place_sort_order WHERE sort_workflow = @workflowId "
                + "AND is_initial_place)), display_name FROM transitions WHERE workflow_id = @workflowId AND id = @createId AND from_place IS NULL")
            .Select(r => (To: r.GetString(0), Name: r.GetString(1))).ToList();
        if (tr.Count == 0)
        {
            return new WorkflowResponseMobile(false, $"'{c.Str("createId")}' does not create {workflow} tokens", null, []);
        }
        var p = Props(c.Args["props"]);
        var id = Convert.ToInt32(c.Scalar("SELECT COALESCE(MAX(tokenId), 0) + 1 FROM tokens"));
        var re = Convert.ToInt64(c.Scalar("SELECT COALESCE(MAX(ref), 0) + 1 FROM tokens WHERE workflow = @workflowId"));
        c.Exec("INSERT INTO tokens VALUES (@p0, @p1, @workflowId, @p2, @me, @p3, @p4, @p4, @me, 1)", id, re, tr[0].To,
            p.GetValueOrDefault("displayName") ?? $"{workflow} {re}", DateTime.UtcNow);
        Store(c, workflow, id, p.GetValueOrDefault("contentData"), re);
        Log(c, id, c.Str("createId"), tr[0].Name, null, 0, p);
        return new WorkflowResponseMobile(true, "", Token(c, id), []);
    }

    static Dictionary<string, string> Props(JsonNode props)
    {
        var d = new Dictionary<string, string>();
        foreach (var p in props?.AsArray() ?? [])
        {
            d[(string)p["Name"]] = (string)p["Value"];
        }
        return d;
    }

    // Replaces the token's rows of each content table that the dataset holds; token_id and (for a new token) ref of -1 or 0 become the token's.
    static void Store(Call c, string workflow, int tokenId, string xml, long newRef)
    {
        if (string.IsNullOrEmpty(xml))
        {
            return;
        }
        var ds = Parse(xml);
        var tables = WfTables(c, workflow).Where(t => ds.Tables.Contains(t.Name)).ToList();
        foreach (var (name, key) in Enumerable.Reverse(tables))
        {
            c.Exec($"DELETE FROM \"{name}\" WHERE {key} = @p0", tokenId);
        }
        foreach (var (name, _) in tables)
        {
            Insert(c, name, ds.Tables[name], (col, v) => col switch
            {
                "token_id" when v is DBNull || Convert.ToInt64(v) <= 0 => tokenId,
                "ref" when newRef > 0 && (v is DBNull || Convert.ToInt64(v) <= 0) => newRef,
                _ => v,
            });
        }
    }

    static void Insert(Call c, string table, DataTable data, Func<string, object, object> fix)
    {
        var cols = Columns(c, table).Where(data.Columns.Contains).ToList();
        var sql = $"INSERT INTO \"{table}\" ({string.Join(", ", cols.Select(n => $"\"{n}\""))}) "
            + $"VALUES ({string.Join(", ", cols.Select((_, i) => "@p" + i))})";
        foreach (var row in data.Rows.Cast<DataRow>().Where(r => cols.Count > 0 && r.RowState != DataRowState.Deleted))
        {
            c.Exec(sql, cols.Select(n => fix(n.ToLowerInvariant(), row[n]) switch { Guid g => g.ToString(), var v => v }).ToArray());
        }
    }

    // Attaches the files uploaded for the app's AttachmentToProcess entries of type Add.
    static void Attach(Call c, TokenMobile t, string json)
    {
        foreach (var a in string.IsNullOrEmpty(json) ? [] : JsonNode.Parse(json).AsArray())
        {
            if (a["ProcessType"]?.ToString() is not ("0" or "Add"))
            {
                continue;
            }
            var name = (string)a["FileName"];
            if (c.Exec("UPDATE attachment_file SET token_id = @p0, file_name = @p1 WHERE rowid = (SELECT MAX(rowid) FROM attachment_file "
                + "WHERE token_id = 0 AND (file_name LIKE '%--' || @p1 OR file_name LIKE '%/' || @p1))", t.TokenId, name) == 0)
            {
                throw new InvalidOperationException($"{name} was not uploaded");
            }
            c.Exec("INSERT INTO attachment (token_id, workflow_id, file_name, description, hidden, uploaded_date, user_ref) VALUES (@p0, @p1, @p2, @p3, 0, @p4, @me)",
                t.TokenId, t.Workflow, name, (string)a["Description"] ?? "", DateTime.UtcNow);
            var id = c.Scalar("SELECT last_insert_rowid()");
            foreach (var type in a["AttachmentTypes"]?.AsArray() ?? [])
            {
                c.Exec("INSERT INTO attachment_type VALUES (@p0, @p1)", id, (int)type);
            }
            // AccessRights: the app's AttachmentAccessLevel (None, List, View, Update, Delete) by number or name; none given: everyone may view.
            foreach (var r in a["AccessRights"]?.AsArray() ?? [new JsonObject { ["PersonRef"] = 0, ["AccessLevel"] = "View" }])
            {
                var level = r["AccessLevel"]?.ToString();
                c.Exec("INSERT INTO attachment_access_right VALUES (@p0, @p1, @p2)", id, (int)r["PersonRef"],
                    int.TryParse(level, out var n) ? new[] { "None", "List", "View", "Update", "Delete" }[n] : level);
            }
        }
    }

    static void Log(Call c, int tokenId, string id, string name, string fromPlace, int fromOwner, Dictionary<string, string> p) => c.Exec(
        "INSERT INTO transition_log (tokenId, wfUser, wfUser_name, workflow, workflowDN, transition, transitionDN, status, transitionTime, previousOwner, "
        + "currentOwner, previousPlace, currentPlace, previousWfVersion, currentWfVersion, additionalInfo, isAutoTransition, itemId, timeTrackId) "
        + "SELECT t.tokenId, u.ref, u.first_name || ' ' || u.surname, w.workflow_id, w.display_name, @p1, @p2, 'ok', @p3, @p4, t.owner, @p5, "
        + "t.currentPlace, w.version, w.version, '', 0, @p6, 0 FROM tokens t JOIN workflow w ON w.workflow_id = t.workflow JOIN users u ON u.ref = @me "
        + "WHERE t.tokenId = @p0", tokenId, id, name, DateTime.UtcNow, fromOwner, fromPlace,
        long.TryParse(p.GetValueOrDefault("transitionItemId"), out var item) ? item : 0);

    static List<(string Name, string Key)> WfTables(Call c, string workflow) =>
        c.Read("SELECT table_name, key FROM wf_table WHERE workflow_id = @p0 ORDER BY sort", workflow).Select(r => (r.GetString(0), r.GetString(1))).ToList();

    static List<string> Columns(Call c, string table) => c.Read("SELECT name FROM pragma_table_info(@p0)", table).Select(r => r.GetString(0)).ToList();

    static DataSet Content(Call c, IEnumerable<int> ids)
    {
        var ds = new DataSet();
        var tokens = c.Read($"SELECT workflow, tokenId FROM tokens WHERE tokenId IN ({string.Join(",", ids)})").Select(r => (W: r.GetString(0), Id: r.GetInt32(1))).ToList();
        foreach (var g in tokens.GroupBy(x => x.W))
        {
            foreach (var (name, key) in WfTables(c, g.Key))
            {
                c.Fill(ds, name, $"SELECT * FROM \"{name}\" WHERE {key} IN ({string.Join(",", g.Select(x => x.Id))})");
            }
        }
        return ds;
    }

    static object GlobalProperties(Call c) => Xml(Absolute(c, c.Fill(new DataSet(), "global_property", "SELECT name, value FROM global_property")));

    static object GetTableData(Call c)
    {
        var ds = new DataSet();
        foreach (var name in c.Args["tables"]?.AsArray().Select(n => (string)n) ?? [])
        {
            if (Private.Contains(name) || c.Scalar("SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @p0", name) == null)
            {
                throw new InvalidOperationException($"Unknown table {name}");
            }
            c.Fill(ds, name, $"SELECT * FROM \"{name}\"");
        }
        return Xml(Absolute(c, ds));
    }

    // "~/..." cells become urls on this server.
    static DataSet Absolute(Call c, DataSet ds)
    {
        foreach (var row in ds.Tables.Cast<DataTable>().SelectMany(t => t.Rows.Cast<DataRow>()))
        {
            foreach (DataColumn col in row.Table.Columns)
            {
                if (row[col] is string s && s.StartsWith("~/"))
                {
                    row[col] = $"{c.Request.Scheme}://{c.Request.Host}/{s[2..]}";
                }
            }
        }
        return ds;
    }

    static Func<Call, object> Q(params (string Table, string Sql)[] queries) =>
        c => Xml(queries.Aggregate(new DataSet(), (ds, q) => c.Fill(ds, q.Table, q.Sql)));

    static string Xml(DataSet ds)
    {
        var w = new StringWriter();
        ds.WriteXml(w, XmlWriteMode.WriteSchema);
        return w.ToString();
    }

    static DataSet Parse(string xml)
    {
        var ds = new DataSet();
        ds.ReadXml(new StringReader(xml));
        return ds;
    }

    async Task<IResult> Upload(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        var pair = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2) : [];
        using var body = new MemoryStream();
        await req.Body.CopyToAsync(body);
        return Run(c =>
        {
            if (pair.Length < 2 || Login(c, pair[0], pair[1]) == 0)
            {
                return Results.Text("ERROR: Invalid credentials", statusCode: 401);
            }
            c.Exec("INSERT INTO attachment_file VALUES (0, @p0, @p1)", (string)req.Query["path"], body.ToArray());
            return Results.Text("OK");
        });
    }

    IResult Download(HttpRequest req) => Run(c =>
    {
        var code = c.Read("SELECT token_id, file_name FROM auth_code WHERE code = @p0 AND expires > @p1", (string)req.Query["authcode"], DateTime.UtcNow)
            .Select(r => (Token: r.GetInt32(0), File: r.GetString(1))).ToList();
        if (code.Count == 0)
        {
            return Results.Text("ERROR: invalid auth code", statusCode: 403);
        }
        var name = (string)req.Query["file"] ?? code[0].File;
        var data = c.Scalar("SELECT data FROM attachment_file WHERE token_id = @p0 AND file_name = @p1", code[0].Token, name)
            ?? c.Scalar("SELECT data FROM attachment_file WHERE token_id = @p0 AND file_name LIKE @p1 || '.%'", code[0].Token, Regex.Replace(name, @"_thumb\.\w+$", ""));
        return data is byte[] b ? Results.Bytes(b, "application/octet-stream") : Results.Text($"ERROR: {name} not found", statusCode: 404);
    });

    IResult News(HttpRequest req)
    {
        var html = Run(c => "<html><head><title>Latest News</title></head><body><h1>Latest News</h1>" + string.Concat(
            c.Read("SELECT title, posted, body FROM news ORDER BY posted DESC").Select(r => $"<h2>{WebUtility.HtmlEncode(r.GetString(0))}</h2>"
                + $"<p><small>{r.GetDateTime(1):d MMM yyyy}</small></p>{r.GetString(2)}")) + "</body></html>");
        return req.Query["do"] == "export_md5" ? Results.Text(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(html))))
            : Results.Content(html, "text/html");
    }

    // A form report: the named tokens with their current place and the fields of their first content table.
    IResult FormReport(HttpRequest req) => Run(c =>
    {
        if (c.Scalar("SELECT 1 FROM auth_code WHERE code = @p0 AND expires > @p1", (string)req.Query["authcode"], DateTime.UtcNow) == null)
        {
            return Results.Text("ERROR: invalid auth code", statusCode: 403);
        }
        var html = new StringBuilder("<html><body><h1>" + WebUtility.HtmlEncode((string)c.Scalar("SELECT report_display_name FROM form_report "
            + "WHERE report_file_name = @p0", (string)req.Query["report"]) ?? req.Query["report"]) + "</h1>");
        var ids = $"{req.Query["token_id"]},{req.Query["token_ids"]}".Split(',').Where(s => int.TryParse(s, out _));
        foreach (var t in Tokens(c, $"t.tokenId IN ({string.Join(",", ids)})"))
        {
            html.Append($"<h2>{WebUtility.HtmlEncode(t.DisplayName)}</h2><p>{WebUtility.HtmlEncode(t.CurrentPlaceDisplayName)}</p><table>");
            foreach (var table in Content(c, [t.TokenId]).Tables.Cast<DataTable>().Where(d => d.Rows.Count > 0).Take(1))
            {
                html.AppendJoin("", table.Columns.Cast<DataColumn>().Select(col => $"<tr><th>{col}</th><td>{WebUtility.HtmlEncode(table.Rows[0][col].ToString())}</td></tr>"));
            }
            html.Append("</table>");
        }
        return Results.Content(html + "</body></html>", "text/html");
    });
}

// One call's connection, arguments (bound as @name, JSON true/false as 1/0, arrays as JSON text) and user (@me).
sealed class Call(SqliteConnection db, JsonObject args, HttpRequest request)
{
    public JsonObject Args { get; } = args ?? [];
    public HttpRequest Request { get; } = request;
    public int UserRef { get; set; }

    public int Int(string name) => (int?)Args[name] ?? 0;

    public string Str(string name) => (string)Args[name];

    public int Exec(string sql, params object[] ps) => Cmd(sql, ps).ExecuteNonQuery();

    public object Scalar(string sql, params object[] ps) => Cmd(sql, ps).ExecuteScalar() switch { DBNull => null, var v => v };

    public IEnumerable<SqliteDataReader> Read(string sql, params object[] ps)
    {
        using var r = Cmd(sql, ps).ExecuteReader();
        while (r.Read())
        {
            yield return r;
        }
    }

    // Adds the rows of sql to the table of that name (made with the columns' declared types if missing).
    public DataSet Fill(DataSet ds, string table, string sql, params object[] ps)
    {
        using var r = Cmd(sql, ps).ExecuteReader();
        var t = ds.Tables[table];
        if (t == null)
        {
            t = ds.Tables.Add(table);
            for (var i = 0; i < r.FieldCount; i++)
            {
                var col = t.Columns.Add(r.GetName(i), TypeOf(r.GetDataTypeName(i).ToUpperInvariant()));
                if (col.DataType == typeof(DateTime))
                {
                    col.DateTimeMode = DataSetDateTime.Unspecified;
                }
            }
        }
        while (r.Read())
        {
            t.Rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => Cell(r, i, t.Columns[i].DataType)).ToArray());
        }
        return ds;
    }

    SqliteCommand Cmd(string sql, object[] ps)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < ps.Length; i++)
        {
            cmd.Parameters.AddWithValue("@p" + i, ps[i] ?? DBNull.Value);
        }
        foreach (var (name, value) in Args)
        {
            cmd.Parameters.AddWithValue("@" + name, value switch
            {
                null => DBNull.Value,
                JsonValue v when v.TryGetValue(out bool b) => b ? 1L : 0L,
                JsonValue v when v.TryGetValue(out long l) => l,
                JsonValue v when v.TryGetValue(out double d) => d,
                JsonValue v when v.TryGetValue(out string s) => s,
                _ => value.ToJsonString(),
            });
        }
        cmd.Parameters.AddWithValue("@me", UserRef);
        foreach (var name in Regex.Matches(sql, @"@\w+").Select(m => m.Value).Where(n => !cmd.Parameters.Contains(n)).Distinct())
        {
            cmd.Parameters.AddWithValue(name, DBNull.Value);
        }
        return cmd;
    }

    static Type TypeOf(string d) => d.Contains("BIGINT") ? typeof(long) : d.Contains("INT") ? typeof(int) : d.Contains("BOOL") ? typeof(bool)
        : d.Contains("DATE") || d.Contains("TIME") ? typeof(DateTime) : d is "REAL" or "FLOAT" or "DOUBLE" or "NUMERIC" ? typeof(double)
        : d == "BLOB" ? typeof(byte[]) : d == "GUID" ? typeof(Guid) : typeof(string);

    static object Cell(SqliteDataReader r, int i, Type t) => r.IsDBNull(i) ? DBNull.Value : Type.GetTypeCode(t) switch
    {
        TypeCode.Int32 => r.GetInt32(i),
        TypeCode.Int64 => r.GetInt64(i),
        TypeCode.Boolean => r.GetBoolean(i),
        TypeCode.DateTime => r.GetDateTime(i),
        TypeCode.Double => r.GetDouble(i),
        TypeCode.String => r.GetString(i),
        _ => t == typeof(Guid) ? r.GetGuid(i) : r.GetFieldValue<byte[]>(i),
    };
}

// The answers' shapes, with the property names of the app's classes.
record UserMobile(int Ref, string FirstName, string SurName, bool AllowDesktopAccess, bool AllowMobileAccess, bool AllowMobileBilling,
    int TimeZoneCountryId, int TimeZoneStateId, Dictionary<string, string[]> EnabledPolicies, Guid SessionUid);

record WorkflowMobile(string Id, string DisplayName, float Version, object[] Properties);

record WorkflowTransitionMobile(string DisplayName, string Id, Dictionary<string, string> Properties, int TransitionType, string WorkflowId);

record WorkflowResponseMobile(bool Succeeded, string StatusMessage, TokenMobile Token, int[] FailedTokenIds);

// CurrentOwnershipType: 0 Group, 1 Person.
record TokenMobile(int TokenId, string DisplayName, string Workflow, float WorkflowVersion, string CurrentPlace, string CurrentPlaceDisplayName,
    long LastModified, int LastUser, int Owner, int CurrentOwnershipType, string Ref, string HighlightColour, long CreatedDate, long ReactivatedDate,
    int Rank, bool Private, int EsclationStep, string Hash, long ContentLastModified);
