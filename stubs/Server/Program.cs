// Stand-in for the back end (see StandInServer.cs): dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
valmetra.Standard.Api.Server.StandInServer.Build(args).Run();
