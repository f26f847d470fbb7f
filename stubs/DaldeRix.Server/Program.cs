// Stand-in for the DaldeRix web service, which can't be had here: an ASP.NET Core minimal API that keeps
// everything in memory and serves the routes the agent's jobs call, written from what DaldeRixApiClient
// sends and reads. It checks the device key, stores bytes, verifies hashes and counts for real.
//
//   dotnet run --project stubs/DaldeRix.Server -- --urls http://127.0.0.1:5080 [--quota-bytes N] [--pairing-seconds N]
//     [--direct-from-bytes N] [--direct-part-bytes N]

DaldeRix.Server.DaldeRixServer.Create(args).Run();
