// Stand-in for a MongoDB server: starts the in-memory MongoStandInServer on 127.0.0.1.
// Usage: dotnet run --project stubs/MongoStandIn -- <port>   (0 takes a free port)
using MongoStandIn;

int port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 27017;
using var server = new MongoStandInServer(port);
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
