//Stand-in for the Core server (LimsConnect portal): the routes CoreConnectionV8 calls, over an in-memory CoreStore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CORE.Repositories;
using CORE.Repositories.Enums;
using CORE.RequestAndResponses;
using CORE.Support;
using LWP.Business;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace CoreServer
{
    public static class CoreServerApp
    {
        const string SessionCookie = "CoreSession";

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<CoreStore>();
            var app = builder.Build();
            var store = app.Services.GetRequiredService<CoreStore>();
            var settings = store.Settings;

            //One request at a time; every route but the login needs a session.
            var gate = new SemaphoreSlim(1);
            app.Use(async (context, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    var session = context.Request.Cookies[SessionCookie];
                    if (context.Request.Path.StartsWithSegments("/LoginPage/SyncLogin") || (session != null && store.Sessions.ContainsKey(session)))
                        await next();
                    else
                        context.Response.StatusCode = 401;
                }
                finally
                {
                    gate.Release();
                }
            });

            app.MapPost("LoginPage/SyncLogin", async (HttpContext context) =>
            {
                var login = (await Body(context.Request)).ToObject<LoginRequest>();
                if (login.UserName == null || !store.Passwords.TryGetValue(login.UserName, out var password) || password != login.Password)
                    return Answer(new { result = (int)LoginResult.Failed, resultString = "Wrong user name or password" });

                var session = Guid.NewGuid().ToString();
                store.Sessions[session] = login.UserName;
                context.Response.Cookies.Append(SessionCookie, session);
                return Answer(new { result = (int)LoginResult.Success, resultString = "Logged in" });
            });

            app.MapGet("LimsConnect/IsCoreReady", () => Answer(true));
            app.MapGet("LimsConnect/GetServiceSettings", () => Answer(new { clientCode = settings["ClientCode"], supportEmailAddress = settings["SupportEmailAddress"], webSiteLink = settings["WebSiteLink"] }));
            app.MapGet("LimsConnect/EncryptionKeys", () => Answer(new { iv = TK5Encode(Convert.ToBase64String(store.IV)), encKey = TK5Encode(Convert.ToBase64String(store.EncKey)) }));
            app.MapGet("LimsConnect/GetCurrentUser", (HttpContext context) => Answer(store.FindUser("userName", store.Sessions[context.Request.Cookies[SessionCookie]])));
            app.MapGet("LimsConnect/GetSyncs", () => Answer(new { repositories = store.Repositories.Keys }));

            app.MapGet("Entity/{repo}/{key}", (string repo, string key) => store.Find(repo, key) is JObject item ? Answer(item) : Results.NotFound());
            app.MapMethods("Entity/{repo}", new[] { "PUT", "POST" }, async (string repo, HttpRequest request) => Answer(store.Save(repo, (JObject)await Body(request))));
            app.MapDelete("Entity/{repo}/{key}", (string repo, string key) => Answer(store.Repository(repo).Remove(key)));
            app.MapPost("Entity/IsUniqueValue/{repo}", async (string repo, HttpRequest request) =>
            {
                var check = (await Body(request)).ToObject<UniqueCheckRequest>();
                var value = Convert.ToString(check.FieldValue);
                return Answer(!store.Repository(repo).Values.Any(o => CoreStore.KeyOf(o) != check.CurrentKey && o.Get(check.FieldName)?.ToString() == value));
            });

            app.MapPost("LimsConnect/Upsert", async (HttpRequest request) => Answer(Upsert(store, (JObject)await Body(request))));
            app.MapPost("LimsConnect/UpsertEnc", async (HttpRequest request) => Answer(Upsert(store, Decode(await Body(request)))));
            app.MapPut("LimsConnect/UpsertClientKey", async (HttpRequest request) =>
            {
                var info = (JObject)await Body(request);
                var clientKey = CoreStore.ClientKeyOf(info.Get("EntityName").ToString(), info.Get("ClientName").ToString(), info.Get("ClientKey").ToString());
                store.ClientKeys[clientKey] = info.Get("LWPKey").ToString();
                return Answer(true);
            });
            app.MapPost("LimsConnect/GetByClientKey", async (HttpRequest request) =>
            {
                var ask = (await Body(request)).ToObject<ClientKeyRequest>();
                return Answer(store.FindByClientKey(ask.RepositoryName, ask.ClientName, ask.ClientKey));
            });
            app.MapPost("LimsConnect/GetOrNewByClientKey", async (HttpRequest request) =>
            {
                var ask = (await Body(request)).ToObject<ClientKeyRequest>();
                var item = store.FindByClientKey(ask.RepositoryName, ask.ClientName, ask.ClientKey);
                if (item == null)
                {
                    item = store.Save(ask.RepositoryName, new JObject { ["limsKey"] = ask.ClientKey });
                    store.ClientKeys[CoreStore.ClientKeyOf(ask.RepositoryName, ask.ClientName, ask.ClientKey)] = CoreStore.KeyOf(item);
                }
                return Answer(item);
            });

            Func<HttpRequest, Task<IResult>> query = async request => Answer(Query(store, (await Body(request)).ToObject<CoreConnectionV8.DataRequestFilter>()));
            app.MapPost("Data/Query", query);
            app.MapPost("Data/GetData/{key}", query);

            app.MapPut("LimsConnect/FromClient", async (HttpRequest request) => Answer(FromClient(store, (JObject)await Body(request))));
            app.MapPut("LimsConnect/FromClientEnc", async (HttpRequest request) => Answer(FromClient(store, Decode(await Body(request)))));
            app.MapGet("LimsConnect/GetSyncJournals/{n}", (int n) => Answer(store.Journals.Where(j => !store.Archived.Contains(j["clientSyncId"].ToString())).Take(n)));
            app.MapPut("LimsConnect/ArchiveJournal", async (HttpRequest request) => Answer(store.Archived.Add((await Body(request)).ToString())));
            app.MapGet("LimsConnect/CleanUp", () => Answer(store.Journals.RemoveAll(j => store.Archived.Contains(j["clientSyncId"].ToString()))));
            app.MapGet("LimsConnect/GetSyncRunners/{n}", (int n) => Answer(store.Repository("SyncRunner").Values.Take(n)));

            app.MapPut("LimsConnect/SendEmail", async (HttpRequest request) =>
            {
                store.Emails.Add(await Body(request));
                return Answer(true);
            });
            app.MapGet("LimsConnect/ProcessNotifications", () =>
            {
                foreach (var email in store.Emails)
                    Console.WriteLine("E-mail: " + email.ToString(Newtonsoft.Json.Formatting.None));
                store.Emails.Clear();
                return Answer(true);
            });
            app.MapPost("LimsConnect/RecordError", async (HttpRequest request) =>
            {
                var error = await Body(request);
                Console.WriteLine("Error recorded: " + error.ToString(Newtonsoft.Json.Formatting.None));
                store.Errors.Add(error);
                return Answer(true);
            });
            app.MapPost("LimsConnect/RestartService", () =>
            {
                Console.WriteLine("A restart of the service was asked for (a service restart is not rebuilt).");
                return Answer(true);
            });

            app.MapGet("Form/Models/{key}", (string key) => Answer(store.Find("FormModels", key)));
            app.MapGet("admin/AllDataRequests", () => Answer(store.Repository("DataRequests").Values));

            app.MapGet("Admin/Users", () => Answer(store.Repository("Users").Values));
            app.MapPost("Admin/AddUser", async (HttpRequest request) =>
            {
                var body = (JObject)await Body(request);
                return Answer(store.AddUser(((JObject)body.Get("UserInfo")).Get("UserName").ToString(), body.Get("UserPassword").ToString()));
            });
            app.MapPost("Admin/ChangePassword", async (HttpRequest request) =>
            {
                var body = (JObject)await Body(request);
                var userName = body.Get("userName").ToString();
                if (!store.Passwords.ContainsKey(userName))
                    return Results.NotFound();

                store.Passwords[userName] = body.Get("newPassword").ToString();
                return Answer(true);
            });
            app.MapPost("Admin/User", async (HttpRequest request) => Answer(store.Save("Users", (JObject)await Body(request))));
            app.MapPost("Account/GetUserByClientKey", async (HttpRequest request) =>
            {
                var ask = (JObject)await Body(request);
                return Answer(store.FindUser(ask.Get("ClientName").ToString(), ask.Get("Value").ToString()));
            });

            app.MapPost("saml/RegistrationFromAnother", async (HttpRequest request) =>
            {
                store.Registrations.Add((await Body(request)).ToObject<Dictionary<string, string>>());
                return Answer(new { isGood = true, message = "The registration is kept." });
            });
            app.MapGet("Saml/GetNewUserRegistrations", () =>
            {
                var registrations = store.Registrations.ToList();
                store.Registrations.Clear();
                return Answer(registrations);
            });

            app.MapPost("Reporting/AddReportInfoFromClient", async (HttpRequest request) => Answer(store.Save("Reporting", (JObject)await Body(request))));
            app.MapGet("Reporting/GetReportbyKey/{key}", (string key) => store.Find("Reporting", key) is JObject report ? Results.Bytes(ReportPdf.Render(report), "application/pdf") : Results.NotFound());

            return app;
        }

        static async Task<JToken> Body(HttpRequest request)
        {
            using (var reader = new StreamReader(request.Body))
            {
                var text = await reader.ReadToEndAsync();
                return string.IsNullOrEmpty(text) ? null : JSON.Deserialize<JToken>(text);
            }
        }

        static IResult Answer(object value)
        {
            return Results.Text(JSON.Serialize(value), "application/json");
        }

        //The encoded routes take a JSON string holding base64 of the JSON
        static JObject Decode(JToken body)
        {
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body.ToString())));
        }

        static string TK5Encode(string value)
        {
            return string.Concat(value.Select(c => "!" + (int)c));
        }

        static JObject Upsert(CoreStore store, JObject body)
        {
            var repoName = body.Get("EntityName").ToString();
            var item = JObject.Parse(body.Get("JsonObjectString").ToString());
            var crudAction = store.Find(repoName, CoreStore.KeyOf(item)) == null ? "Create" : "Update";
            store.Save(repoName, item);
            if (body.Get("RecordJournal")?.ToString() == "True")
                store.AddJournal(crudAction, repoName, CoreStore.KeyOf(item));

            return item;
        }

        static object Query(CoreStore store, CoreConnectionV8.DataRequestFilter filter)
        {
            var items = store.Repository(filter.DataRequestKey).Values
                .Where(o => filter.Filters.All(f => f.Values.Any(v => Convert.ToString(v) == o.Get(f.FieldName)?.ToString())))
                .ToList();
            int page = Math.Max(1, filter.PageNumber);
            return new { data = items.Skip((page - 1) * filter.NumberPerPage).Take(filter.NumberPerPage), totalItems = items.Count };
        }

        //Stores the record's object and maps each of its client keys to the object's key
        static string FromClient(CoreStore store, JObject record)
        {
            var repoName = record.Get("LWPEntityName").ToString();
            var key = CoreStore.KeyOf(store.Save(repoName, (JObject)record.Get("EntityObject")));
            foreach (var clientKey in ((JObject)record.Get("Keys")).Properties())
                store.ClientKeys[CoreStore.ClientKeyOf(repoName, clientKey.Name, clientKey.Value.ToString())] = key;

            return key;
        }
    }
}
