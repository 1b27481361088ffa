// Stand-in for the Godot engine's C# API (no renderer, no physics solver, no sound): OS, display,
// project settings, res:// and user:// paths, files, config files and HTTP requests.
using System.Globalization;
using System.Net.Http;
using System.Text;
using Godot.StandIn;

namespace Godot;

public static class OS
{
    internal static string[] CmdlineArgs = System.Array.Empty<string>(), CmdlineUserArgs = System.Array.Empty<string>();
    public static string[] GetCmdlineArgs() => (string[])CmdlineArgs.Clone();
    public static string[] GetCmdlineUserArgs() => (string[])CmdlineUserArgs.Clone();
    public static bool HasFeature(string tagName) => Host.Features.Contains(tagName);
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";
    /// <summary>
    /// Every system other than Windows, macOS or the "android" feature tag is reported as "Linux"
    /// here. The engine names other systems, such as FreeBSD or Web, as themselves.
    /// </summary>
    public static string GetName() => HasFeature("android") ? "Android" : OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
    public static string GetUserDataDir() => ProjectSettings.UserDir;
    public static void DelayMsec(int msec) => Thread.Sleep(msec);
}

public static partial class DisplayServer
{
    public static string GetName() => Host.DisplayName;
    /// <summary>
    /// The result is a fixed 1920×1080 whatever screen is asked for, where the engine reports that
    /// screen's real size.
    /// </summary>
    public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
    /// <summary>
    /// The result is always 96 here, where the engine reports the screen's real DPI.
    /// </summary>
    public static int ScreenGetDpi(int screen = -1) => 96;
}

/// <summary>
/// res:// is the 001_DieGame folder (DIE_RES_DIR, else found above the program or the working folder);
/// user:// is DIE_USER_DIR, else ~/.local/share/die-game. Settings come from res://project.godot when there is one.
/// </summary>
public static class ProjectSettings
{
    static string _resDir;
    static ConfigFile _project;

    internal static string ResDir => _resDir ??= FindResDir();
    internal static string UserDir
    {
        get
        {
            string dir = System.Environment.GetEnvironmentVariable("DIE_USER_DIR");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "die-game");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    static string FindResDir()
    {
        string dir = System.Environment.GetEnvironmentVariable("DIE_RES_DIR");
        if (!string.IsNullOrEmpty(dir)) return Path.GetFullPath(dir);
        foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
            {
                if (folder.Name == "001_DieGame") return folder.FullName;
                if (Directory.Exists(Path.Combine(folder.FullName, "001_DieGame"))) return Path.Combine(folder.FullName, "001_DieGame");
            }
        return Directory.GetCurrentDirectory();
    }

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal) ? Path.Combine(ResDir, path.Substring(6)) :
        path.StartsWith("user://", StringComparison.Ordinal) ? Path.Combine(UserDir, path.Substring(7)) : path;

    public static Variant GetSetting(string name, Variant defaultValue = default)
    {
        if (_project == null) { var project = new ConfigFile(); project.Load("res://project.godot"); _project = project; }
        int slash = name.IndexOf('/');
        return slash < 0 ? defaultValue : _project.GetValue(name.Substring(0, slash), name.Substring(slash + 1), defaultValue);
    }
}

/// <summary>Sections of key=value lines; strings are quoted, numbers and booleans plain (values on one line).</summary>
public partial class ConfigFile : RefCounted
{
    readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (string raw in File.ReadLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[' && line[^1] == ']') { section = line[1..^1]; continue; }
            int equals = line.IndexOf('=');
            if (equals > 0) SetValue(section, line[..equals].Trim(), Parse(line[(equals + 1)..].Trim()));
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, values) in _sections)
        {
            if (section.Length > 0) text.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in values) text.Append(key).Append('=').Append(Write(value)).Append('\n');
            text.Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString()); return Error.Ok; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : @default;

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = new();
        values[key] = value;
    }

    public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var values) && values.ContainsKey(key);

    /// <summary>
    /// The engine's ConfigFile reads any Variant text, including Vector2(1, 2), arrays and
    /// dictionaries. This stub knows only quoted strings, booleans, integers and floats, and keeps
    /// anything else as a string of its raw text, so Vector2(1, 2) comes back as the text
    /// "Vector2(1, 2)".
    /// </summary>
    static Variant Parse(string text)
    {
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            return System.Text.RegularExpressions.Regex.Unescape(text[1..^1]);
        if (text is "true" or "false") return text == "true";
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer)) return integer;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
        return new Variant(text);
    }

    /// <summary>
    /// Values other than strings and doubles are written through AsString, so they are not written
    /// in the engine's Variant text form.
    /// </summary>
    static string Write(Variant value) => value.Obj switch
    {
        string text => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        double real => double.IsInteger(real) ? real.ToString("0.0", CultureInfo.InvariantCulture) : real.ToString("R", CultureInfo.InvariantCulture),
        _ => value.AsString(),
    };
}

public partial class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
    FileStream _stream;
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
    /// <summary>Null when the file can't be opened, like the engine.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        try
        {
            var mode = flags switch { ModeFlags.Read => FileMode.Open, ModeFlags.ReadWrite => FileMode.Open, _ => FileMode.Create };
            return new FileAccess { _stream = new FileStream(ProjectSettings.GlobalizePath(path), mode, flags == ModeFlags.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite) };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
    public void StoreString(string @string) { var bytes = Encoding.UTF8.GetBytes(@string); _stream.Write(bytes); }
    public string GetAsText() { _stream.Position = 0; return new StreamReader(_stream, Encoding.UTF8, true, 4096, true).ReadToEnd(); }
    public void Close() { _stream?.Dispose(); _stream = null; }
    protected override void Dispose(bool disposing) { Close(); base.Dispose(disposing); }
}

public partial class DirAccess : RefCounted
{
    public static Error RemoveAbsolute(string path)
    {
        string target = ProjectSettings.GlobalizePath(path);
        try
        {
            if (File.Exists(target)) File.Delete(target);
            else if (Directory.Exists(target)) Directory.Delete(target);
            else return Error.Failed;
            return Error.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Error.Failed; }
    }
}

public partial class HttpClient : RefCounted
{
    public enum Method : long { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch }
}

/// <summary>Sends through .NET's HttpClient; RequestCompleted is raised on the main loop.</summary>
public partial class HttpRequest : Node
{
    public enum Result : long { Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, TlsHandshakeError, NoResponse, BodySizeLimitExceeded, BodyDecompressFailed, RequestFailed, DownloadFileCantOpen, DownloadFileWriteError, RedirectLimitReached, Timeout }
    public static class SignalName { public static readonly StringName RequestCompleted = "request_completed"; }
    public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);
    public event RequestCompletedEventHandler RequestCompleted;
    public double Timeout { get; set; }
    public int MaxRedirects { get; set; } = 8;
    bool _busy;
    /// <summary>Forgets the request in flight: its completion is not reported.</summary>
    public void CancelRequest() => _busy = false;

    public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
    {
        if (!IsInsideTree()) return Error.Unconfigured;
        if (_busy) return Error.Busy;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return Error.InvalidParameter;
        _busy = true;
        _ = Send(uri, customHeaders ?? System.Array.Empty<string>(), method, requestData ?? "");
        return Error.Ok;
    }

    async Task Send(Uri uri, string[] customHeaders, HttpClient.Method method, string requestData)
    {
        Result result = Result.Success;
        long code = 0;
        string[] headers = System.Array.Empty<string>();
        byte[] body = System.Array.Empty<byte>();
        try
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = MaxRedirects != 0, MaxAutomaticRedirections = MaxRedirects > 0 ? MaxRedirects : 50 };
            using var client = new System.Net.Http.HttpClient(handler) { Timeout = Timeout > 0 ? TimeSpan.FromSeconds(Timeout) : System.Threading.Timeout.InfiniteTimeSpan };
            using var message = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), uri);
            if (requestData.Length > 0 || method is HttpClient.Method.Post or HttpClient.Method.Put or HttpClient.Method.Patch)
            {
                message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(requestData));
            }
            foreach (string header in customHeaders)
            {
                int colon = header.IndexOf(':');
                if (colon <= 0) continue;
                string name = header[..colon].Trim(), value = header[(colon + 1)..].Trim();
                if (!message.Headers.TryAddWithoutValidation(name, value)) message.Content?.Headers.TryAddWithoutValidation(name, value);
            }
            using var response = await client.SendAsync(message).ConfigureAwait(false);
            code = (long)response.StatusCode;
            headers = response.Headers.Concat(response.Content.Headers).Select(pair => pair.Key + ": " + string.Join(", ", pair.Value)).ToArray();
            body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        catch (TaskCanceledException) { result = Result.Timeout; }
        catch (HttpRequestException exception)
        {
            result = exception.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => Result.CantResolve,
                HttpRequestError.ConnectionError => Result.CantConnect,
                HttpRequestError.SecureConnectionError => Result.TlsHandshakeError,
                _ => Result.ConnectionError,
            };
        }
        catch (Exception) { result = Result.RequestFailed; }
        Loop.Post(() =>
        {
            _busy = false;
            if (Freed) return;
            RequestCompleted?.Invoke((long)result, code, headers, body);
            EmitSignal(SignalName.RequestCompleted, (long)result, code, new Variant(headers), new Variant(body));
        });
    }
}
