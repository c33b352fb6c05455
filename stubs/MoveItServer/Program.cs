//Stand-in for MOVEit Transfer: in memory, started on loopback (see README).
MoveItServer.MoveItServerApp.Build(args).Run();
