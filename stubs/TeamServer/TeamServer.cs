// A stand-in for the team publishing server, which can't be had here: it listens on this machine
// only (localhost), accepts a team the game POSTs after a victory and answers with the team's page,
// which it also serves. Teams are kept in memory.
//
//     dotnet run --project stubs/TeamServer -- [port]        (5099 by default)
//
// The game reads the address from user://team_server.cfg:  [team]  url="http://localhost:5099/teams"
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Die.TeamServer;

public sealed class TeamServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly ConcurrentDictionary<string, string> _teams = new();

    public TeamServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = Serve();
    }

    public int Port { get; }
    public string Url => $"http://localhost:{Port}/teams";
    /// <summary>The teams received, by id, as the JSON the game sent.</summary>
    public IReadOnlyDictionary<string, string> Teams => _teams;

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            try { Answer(context); }
            catch (Exception exception) { Console.Error.WriteLine("Team server: " + exception.Message); context.Response.Abort(); }
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "POST" && path == "/teams")
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            try { using var _ = JsonDocument.Parse(body); }
            catch (JsonException) { Reply(context, 400, "{\"error\":\"The team is not JSON.\"}"); return; }
            string id = Guid.NewGuid().ToString("N")[..12];
            _teams[id] = body;
            Console.WriteLine("Team published: " + id);
            Reply(context, 201, JsonSerializer.Serialize(new { id, url = $"http://localhost:{Port}/teams/{id}" }));
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/teams/") && _teams.TryGetValue(path[7..], out var team))
            Reply(context, 200, team);
        else Reply(context, 404, "{\"error\":\"Not found.\"}");
    }

    static void Reply(HttpListenerContext context, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();

    static void Main(string[] args)
    {
        int port = args.Length > 0 && int.TryParse(args[0], out int value) ? value : 5099;
        using var server = new TeamServer(port);
        Console.WriteLine($"Team server stand-in on {server.Url} (Ctrl+C stops it)");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
