// Stands in for the Central server (its WorkflowEngine, ContentEngine, GeneralDataAccess, MiscDataAccess and CrmDataAccess web
// services), small: ASP.NET Core on loopback over an SQLite file made from seed.sql at each start.
//
// Start: dotnet run --project stubs/CentralServer -- --urls http://127.0.0.1:8085 [--db path]   (without --db: a temp file)
// In-process (tests): var app = await CentralServerProgram.Start("http://127.0.0.1:0"); var url = app.Urls.First();
//   app.Services.GetRequiredService<Central>().Execute(sql) changes its data; await app.StopAsync() (or DisposeAsync) stops it.
//
// Wire format, shared with the app's clients:
// - POST <service url>/<Method>, service urls as Login builds them (/CentralWFAdminSite/workflowengine/WorkflowEngineWS.asmx,
//   /CentralWFAdminSite/contentengine/ContentEngineWS.asmx, /CentralPortal/WebServices/GeneralDataAccess.asmx (DataAccessMobile),
//   .../MiscDataAccess.asmx, .../CrmDataAccess.asmx). Body: a JSON object of the method's arguments named as the parameters of the
//   abstract methods, plus "credentials": {"UserName": "...", "Password": "..."}, e.g.
//   {"transitionId": "StartWork", "tokenId": 101, "props": [...], "credentials": {"UserName": "demo", "Password": "demo"}}.
//   params arrays travel as JSON arrays (tokenIds, tables, typeIds, inventoryItemIds); Connect is a call too (answers true).
// - Answer: 200 {"d": value}, objects with the C# property names of the app's classes (UserMobile, TokenMobile, WorkflowMobile,
//   PlaceMobile, WorkflowTransitionMobile, WorkflowResponseMobile), enums as numbers; or 500 {"Message": "..."} for bad credentials,
//   an unknown method or any error (SQL included). Authenticate alone answers {"d": null} for bad credentials.
// - IDataSetMobile, both ways (answers, "contentData" and "performedActions" props, SaveAttachment's "attachment"): a string of
//   System.Data.DataSet XML with its inline schema (WriteXml(w, XmlWriteMode.WriteSchema)), so cell types survive; DateTime columns
//   have DateTimeMode Unspecified and hold UTC.
// - Object[] props (IWorkflowProperty): a JSON array of {"Name": "...", "Value": "..."}; TransitionMobile[] transitions:
//   [{"TransitionId": "...", "TokenId": 1, "TransitionProps": [{"Name", "Value"}]}]; TokenSearchOptions searchOptions: a JSON object
//   of its properties (CheckIsOwner, GroupColumn, GroupOrder, SortColumn, SortOrder, IsGroupingByDate, ...).
// - Dates: DateTime arguments as ISO 8601 strings ("2025-01-10T09:00:00", as Newtonsoft writes them); TokenMobile.LastModified and
//   CreatedDate as DateTime ticks (UTC).
// - Files: POST /CentralPortal/Upload.ashx?path=<destPath> (body: the bytes; HTTP Basic credentials) answers "OK"; a later
//   DoTransition prop "attachmentsToProcess" (the app's JSON) attaches them. GET /CentralPortal/Download.ashx?authcode=<code from
//   CreateAuthCode>&file=<name> answers the bytes (a missing "<name>_thumb.jpg" falls back to the file itself), else 404 "ERROR: ...".
// - GET /news: the news page (desktop_link ext_news is "~/news"; GetTableData serves "~/" as this server's base url);
//   GET /news?do=export_md5: the page's MD5 (hex). GET /tos: the terms a signature shows (Tasks.TOS.NavigateUrl "~/tos"; global
//   properties, like GetTableData cells, have "~/" made this server's url). GET <wfengine.resource>?authcode=..&report=<file>&token_id=..: a form report page.
namespace CentralServer;

public static class CentralServerProgram
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    // --urls and --db as on the command line; the database is made afresh from seed.sql.
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var db = builder.Configuration["db"];
        var temp = string.IsNullOrEmpty(db);
        var central = new Central(temp ? Path.Combine(Path.GetTempPath(), $"central-{Guid.NewGuid():N}.db") : db,
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")));
        builder.Services.AddSingleton(central);
        var app = builder.Build();
        if (temp)
        {
            app.Lifetime.ApplicationStopped.Register(central.Delete);
        }
        central.Map(app);
        return app;
    }

    // Starts the server on url (port 0: a free port, read back from app.Urls); stop it with StopAsync or DisposeAsync.
    public static async Task<WebApplication> Start(string url = "http://127.0.0.1:0", string db = null)
    {
        var app = Build(db == null ? ["--urls", url] : ["--urls", url, "--db", db]);
        await app.StartAsync();
        return app;
    }
}
