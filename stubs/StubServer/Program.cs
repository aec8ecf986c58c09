// Stand-in server for CyveRel's outside servers (see StubServer.cs): starts it on 127.0.0.1.
// dotnet run --project stubs/StubServer -- <port> [data folder]
var port = args.Length > 0 ? args[0] : "5080";
var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
CyveRel.Stubs.StubServer.Create(data, $"http://127.0.0.1:{port}").Run();
