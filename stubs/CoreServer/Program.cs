//Stand-in for the Core server: in memory, started on loopback (see README).
CoreServer.CoreServerApp.Build(args).Run();
