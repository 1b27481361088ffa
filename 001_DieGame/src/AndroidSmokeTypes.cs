using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Godot;

namespace Die.Game;

/// <summary>One stage of an Android suite's report.</summary>
public sealed record AndroidSmokeStage(string Name, bool Ok, double Milliseconds, string Failure);

/// <summary>A measured frame-timing window: one timestamp per drawn frame in a fixed buffer.</summary>
public sealed class AndroidPerformanceWindow
{
    public AndroidPerformanceWindow(string name, double requestedSeconds)
    {
        Name = name;
        RequestedSeconds = requestedSeconds;
        // Room for 240 frames a second plus slack, allocated before measuring.
        Timestamps = new long[(int)(requestedSeconds * 240) + 64];
    }

    public string Name { get; }
    public double RequestedSeconds { get; }
    public long[] Timestamps { get; }
    public int Count { get; set; }
    public bool Active { get; set; }
    public bool Overflow { get; set; }
    public bool SawRolling { get; set; }
    public double StartedSeconds { get; set; }
    public double EndedSeconds { get; set; }
    public ulong PhysicsFrames { get; set; }
}

/// <summary>
/// Android reports one Back press both as the go-back notification and as a cancel key; the gate
/// lets the first through and drops the repeat within the same frame.
/// </summary>
public sealed class AndroidBackNotificationGate
{
    ulong _frame = ulong.MaxValue;

    public bool Accept(ulong frame)
    {
        if (frame == _frame) return false;
        _frame = frame;
        return true;
    }

    public void Reset() => _frame = ulong.MaxValue;
}

/// <summary>Orders the controls of a scrolled column by their distance from the column's top.</summary>
public static class AndroidSmokeScrollVisit
{
    public static List<(Control, float)> Column(IEnumerable<Node> nodes) => nodes
        .OfType<Control>()
        .Where(control => control.IsVisibleInTree())
        .Select(control => (control, control.GetGlobalRect().Position.Y))
        .ToList();
}

/// <summary>The failures the network suite drives through a team upload, in order.</summary>
public enum AndroidNetworkFailure
{
    ConnectionRefused,
    ServerError,
    MalformedResponse,
}

/// <summary>
/// A numeric-loopback HTTP responder for the network self-check: answers one request the way its
/// failure kind asks, and keeps the request text or the error.
/// </summary>
public sealed class AndroidNetworkResponder : IDisposable
{
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();

    public AndroidNetworkResponder(AndroidNetworkFailure failure)
    {
        Failure = failure;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // A refused connection is simulated by closing the port before any request.
        if (failure == AndroidNetworkFailure.ConnectionRefused) _listener.Stop();
        else _ = Serve();
    }

    public AndroidNetworkFailure Failure { get; }
    public int Port { get; }
    public string Url => $"http://{IPAddress.Loopback}:{Port}/teams";
    public volatile string Request;
    public volatile string Error;

    async System.Threading.Tasks.Task Serve()
    {
        try
        {
            using var client = await _listener.AcceptTcpClientAsync(_stop.Token);
            using var stream = client.GetStream();
            var buffer = new byte[65536];
            var text = new StringBuilder();
            int length = -1;
            while (true)
            {
                int read = await stream.ReadAsync(buffer, _stop.Token);
                if (read == 0) break;
                text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                string received = text.ToString();
                int end = received.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end < 0) continue;
                if (length < 0)
                {
                    var header = received[..end].Split("\r\n").FirstOrDefault(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
                    length = header == null ? 0 : int.Parse(header[15..].Trim());
                }
                if (Encoding.UTF8.GetByteCount(received) - Encoding.UTF8.GetByteCount(received[..(end + 4)]) >= length) break;
            }
            string reply = Failure == AndroidNetworkFailure.ServerError
                ? "HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                : "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 9\r\nConnection: close\r\n\r\nnot json!";
            var bytes = Encoding.UTF8.GetBytes(reply);
            await stream.WriteAsync(bytes, _stop.Token);
            Request = text.ToString();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Error = exception.Message;
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
    }
}
