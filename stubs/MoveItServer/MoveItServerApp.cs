//Stand-in for MOVEit Transfer's REST API: tokens, and the files of the folders in its settings, in memory.
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using LWP.Business;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MoveItServer
{
    public static class MoveItServerApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<MoveItStore>();
            var app = builder.Build();
            var store = app.Services.GetRequiredService<MoveItStore>();
            var settings = app.Configuration;
            var folders = settings.GetSection("Folders").GetChildren().Select(f => f.Value).ToList();

            //One request at a time; every route but the token routes needs a live bearer token.
            var gate = new SemaphoreSlim(1);
            app.Use(async (context, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var auth);
                    bool bearer = auth != null && auth.Scheme.Equals("bearer", StringComparison.OrdinalIgnoreCase) && store.AccessTokens.Contains(auth.Parameter);
                    if (context.Request.Path.StartsWithSegments("/api/v1/token") || bearer)
                        await next();
                    else
                        context.Response.StatusCode = 401;
                }
                finally
                {
                    gate.Release();
                }
            });

            app.MapPost("api/v1/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                bool granted = form["grant_type"] == "password"
                    ? form["username"] == settings["User"] && form["password"] == settings["Password"]
                    : form["grant_type"] == "refresh_token" && store.RefreshTokens.Remove(form["refresh_token"]);
                if (!granted)
                    return Results.Text(JSON.Serialize(new { error = "invalid_grant" }), "application/json", statusCode: 400);

                // The access token never lapses in this stub, since only revoke removes it from
                // the store, although expires_in says 3600; MOVEit Transfer rejects access tokens
                // once their lifetime is over.
                var token = new { access_token = Guid.NewGuid().ToString("N"), token_type = "bearer", expires_in = 3600, refresh_token = Guid.NewGuid().ToString("N") };
                store.AccessTokens.Add(token.access_token);
                store.RefreshTokens.Add(token.refresh_token);
                return Answer(token);
            });
            app.MapPost("api/v1/token/revoke", async (HttpRequest request) => Answer(store.AccessTokens.Remove((await request.ReadFormAsync())["token"])));

            app.MapGet("api/v1/folders/{id}/files", (string id) =>
            {
                if (!folders.Contains(id))
                    return Results.NotFound();

                var items = store.Files.Where(f => f.Value.Folder == id).Select(f => new { id = f.Key, name = f.Value.Name, size = f.Value.Bytes.Length });
                return Answer(new { items });
            });
            app.MapPost("api/v1/folders/{id}/files", async (string id, HttpRequest request) =>
            {
                if (!folders.Contains(id))
                    return Results.NotFound();

                var file = (await request.ReadFormAsync()).Files.Single();
                using (var bytes = new MemoryStream())
                {
                    await file.CopyToAsync(bytes);
                    var fileId = Guid.NewGuid().ToString("N");
                    store.Files[fileId] = (id, file.FileName, bytes.ToArray());
                    return Answer(new { id = fileId, name = file.FileName, size = bytes.Length });
                }
            });
            app.MapGet("api/v1/folders/{id}/files/{fileId}/download", (string id, string fileId) =>
                store.Files.TryGetValue(fileId, out var file) && file.Folder == id ? Results.Bytes(file.Bytes, "application/octet-stream") : Results.NotFound());
            app.MapDelete("api/v1/files/{fileId}", (string fileId) => store.Files.Remove(fileId) ? Answer(true) : Results.NotFound());

            return app;
        }

        static IResult Answer(object value)
        {
            return Results.Text(JSON.Serialize(value), "application/json");
        }
    }
}
