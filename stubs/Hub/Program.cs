// Stand-in for the hub, the business's online admin panel: see Hub.cs.
// dotnet run --project stubs/Hub -- --urls http://127.0.0.1:5080
Obremex.Hub.HubServer.Build(args, Obremex.Hub.HubData.FromSeed()).Run();
