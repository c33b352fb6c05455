/*
 * Starts the Core and MoveIt servers inside the test process on loopback and holds the credentials
 * and folder both servers were given. Each server is started as its property is built, and both
 * are stopped when the fixture is disposed.
 */
using System;
using System.Linq;
using CoreServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MoveItServer;

namespace Tests
{
    //The stand-in servers, in-process on free loopback ports, with the settings the tests use
    public class StandIns : IDisposable
    {
        public const string CoreUser = "sync";
        public const string CorePassword = "sync-secret";
        public const string MoveItUser = "dorvetia";
        public const string MoveItPassword = "moveit-secret";
        public const string MoveItFolder = "1001";

        /// <summary>
        /// Port 0 lets the system pick a free port; Urls reports the bound address only after the
        /// start, which is why Start runs here.
        /// </summary>
        public WebApplication Core { get; } = Start(CoreServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--User", CoreUser, "--Password", CorePassword, "--ClientCode", "DORVETIA", "--SupportEmailAddress", "support@dorvetia.example" }));

        public string CoreUrl => Core.Urls.First();
        public CoreStore CoreStore => Core.Services.GetRequiredService<CoreStore>();

        public WebApplication MoveIt { get; } = Start(MoveItServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--User", MoveItUser, "--Password", MoveItPassword, "--Folders:0", MoveItFolder }));

        public string MoveItUrl => MoveIt.Urls.First() + "/api/v1/";
        public MoveItStore MoveItStore => MoveIt.Services.GetRequiredService<MoveItStore>();

        static WebApplication Start(WebApplication app)
        {
            // A property initializer cannot await, so this blocks until the server is listening.
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public void Dispose()
        {
            Core.StopAsync().GetAwaiter().GetResult();
            MoveIt.StopAsync().GetAwaiter().GetResult();
        }
    }
}
