// Runs the 115 stand-in (see Cloud115Server.cs) until Ctrl+C: dotnet run --project stubs/Cloud115 [address]
await using var server = await Cloud115.Cloud115Server.StartAsync(args.FirstOrDefault() ?? "http://127.0.0.1:5115");
Console.WriteLine($"115 stand-in on {server.BaseUrl}; set P115_BASE_URL={server.BaseUrl}");
await server.WaitForShutdownAsync();
