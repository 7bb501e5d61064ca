// Stand-in for the game's web API: the program that serves it (see Api.cs).
ApiServer.Api.Build(args).Run();
