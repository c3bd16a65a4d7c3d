// Start of the care portal API replacement (see PortalServer.cs):
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 --data <seed.json>
// --urls defaults to http://127.0.0.1:5080, --data to the seed.json beside the built server.

namespace RALNEVEX.PortalStub;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        string url = "http://127.0.0.1:5080";
        string data = Path.Combine(AppContext.BaseDirectory, "seed.json");
        for (int i = 0; i < args.Length; i++)
        {
            var (name, value) = args[i].Contains('=') ? (args[i][..args[i].IndexOf('=')], args[i][(args[i].IndexOf('=') + 1)..])
                                                      : (args[i], i + 1 < args.Length ? args[++i] : null);
            if (name == "--urls" && value != null) url = value;
            else if (name == "--data" && value != null) data = value;
            else { Console.Error.WriteLine("usage: Server [--urls http://127.0.0.1:5080] [--data seed.json]"); return 2; }
        }
        if (!File.Exists(data))
        {
            Console.Error.WriteLine($"seed file not found: {Path.GetFullPath(data)}");
            return 2;
        }
        var server = PortalServer.Build(url, data);
        Console.WriteLine($"[portal] seed: {Path.GetFullPath(data)}");
        await server.App.RunAsync();
        return 0;
    }
}
