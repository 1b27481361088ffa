// Stand-in for the Godot engine's C# API (no renderer, no physics solver, no sound): objects, signals,
// variants, the main-loop queue and the host hook.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Godot
{
    public partial class GodotObject : IDisposable
    {
        Dictionary<string, List<SignalAwaiter>> _awaiters;
        internal bool Freed;
        public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) => Freed = true;
        /// <summary>Awaitable that completes, on the main loop, the next time <paramref name="source"/> emits the signal.</summary>
        public SignalAwaiter ToSignal(GodotObject source, StringName signal)
        {
            var awaiter = new SignalAwaiter();
            source._awaiters ??= new();
            if (!source._awaiters.TryGetValue(signal.ToString(), out var list)) source._awaiters[signal.ToString()] = list = new();
            list.Add(awaiter);
            return awaiter;
        }
        /// <summary>Completes the awaiters waiting for this signal; awaiters added meanwhile wait for the next emission.</summary>
        internal void EmitSignal(string signal, params Variant[] args)
        {
            if (_awaiters == null || !_awaiters.Remove(signal, out var list)) return;
            foreach (var awaiter in list) awaiter.Complete(args);
        }
    }

    public class SignalAwaiter : INotifyCompletion
    {
        Action _continuation;
        Variant[] _result;
        public bool IsCompleted { get; private set; }
        public SignalAwaiter GetAwaiter() => this;
        public Variant[] GetResult() => _result;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        internal void Complete(Variant[] args)
        {
            IsCompleted = true; _result = args;
            var continuation = _continuation; _continuation = null;
            if (continuation != null) Loop.Guard(continuation);
        }
    }

    public class RefCounted : GodotObject { }

    public class Resource : RefCounted
    {
        public string ResourcePath { get; set; } = "";
    }

    public sealed class StringName
    {
        readonly string _value;
        public StringName(string name) => _value = name ?? "";
        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from?._value;
        public static bool operator ==(StringName left, StringName right) => left?._value == right?._value;
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        public static bool operator ==(StringName left, string right) => left?._value == right;
        public static bool operator !=(StringName left, string right) => !(left == right);
        public static bool operator ==(string left, StringName right) => left == right?._value;
        public static bool operator !=(string left, StringName right) => !(left == right);
        public override bool Equals(object obj) => obj is StringName other && other._value == _value || obj is string text && text == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    public sealed class NodePath
    {
        readonly string _path;
        public NodePath(string path) => _path = path ?? "";
        public static implicit operator NodePath(string from) => new(from);
        public static implicit operator string(NodePath from) => from?._path;
        public bool IsEmpty => _path.Length == 0;
        public override bool Equals(object obj) => obj is NodePath other && other._path == _path;
        public override int GetHashCode() => _path.GetHashCode();
        public override string ToString() => _path;
    }

    public enum Error
    {
        Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, FileNotFound = 7, FileCantOpen = 12, FileCantWrite = 13,
        FileCantRead = 14, CantCreate = 20, CantConnect = 25, InvalidData = 30, InvalidParameter = 31, ParseError = 43, Busy = 44
    }

    /// <summary>A dynamic value; holds any object, with the conversions the callers use.</summary>
    public readonly struct Variant
    {
        readonly object _value;
        internal Variant(object value) => _value = value;
        internal object Obj => _value;
        public double AsDouble() => _value switch { null => 0, string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0, _ => Convert.ToDouble(_value, CultureInfo.InvariantCulture) };
        public int AsInt32() => (int)AsInt64();
        public long AsInt64() => _value is string s ? (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0) : (long)AsDouble();
        public bool AsBool() => _value switch { null => false, bool b => b, string s => s.Length > 0, _ => AsDouble() != 0 };
        public string AsString() => _value switch { null => "", bool b => b ? "true" : "false", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => _value.ToString() };
        public override string ToString() => AsString();
        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new((long)from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(float from) => new((double)from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator int(Variant from) => from.AsInt32();
        public static explicit operator long(Variant from) => from.AsInt64();
        public static explicit operator float(Variant from) => (float)from.AsDouble();
        public static explicit operator double(Variant from) => from.AsDouble();
        public static explicit operator string(Variant from) => from.AsString();
    }

    public readonly struct Callable
    {
        readonly Action _action;
        Callable(Action action) => _action = action;
        public static Callable From(Action action) => new(action);
        /// <summary>Runs the action on the main loop, at the next flush of deferred calls.</summary>
        public void CallDeferred(params Variant[] args) { var action = _action; if (action != null) Loop.Post(action); }
    }

    public static class GD
    {
        public static T Load<T>(string path) where T : class => ResourceFiles.Load<T>(path);
        public static void Print(string what) => Console.WriteLine(what);
        public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    }

    /// <summary>The main loop's queue (deferred calls, continuations, cross-thread completions) and error guard.</summary>
    internal static class Loop
    {
        static readonly ConcurrentQueue<Action> Queue = new();
        internal static readonly SynchronizationContext Context = new MainLoopContext();
        internal static readonly List<Exception> Errors = new();
        internal static void Post(Action action) => Queue.Enqueue(action);
        internal static void Flush() { while (Queue.TryDequeue(out var action)) Guard(action); }
        /// <summary>Like the engine, a script error is printed and the loop goes on.</summary>
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception exception)
            {
                lock (Errors) Errors.Add(exception);
                Console.Error.WriteLine("ERROR: " + exception);
            }
        }
        sealed class MainLoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Queue.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

namespace Godot.Collections
{
    public sealed class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }
}

namespace Godot.StandIn
{
    /// <summary>
    /// The engine's start for a host or a test: opens a main scene in a new tree and runs frames.
    /// Frames don't sleep; the caller paces them (or not).
    /// </summary>
    public static class Host
    {
        public static SceneTree Tree { get; private set; }
        /// <summary>Feature tags answered by OS.HasFeature (e.g. add "android").</summary>
        public static HashSet<string> Features { get; } = new(StringComparer.Ordinal) { "pc", "64", OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux" };
        /// <summary>What DisplayServer.GetName answers; there is no renderer, so "headless" by default.</summary>
        public static string DisplayName { get; set; } = "headless";
        /// <summary>Script errors caught on the main loop (the engine prints them and goes on).</summary>
        public static IReadOnlyList<Exception> Errors => Loop.Errors;
        public static int ExitCode => Tree?.ExitCode ?? 0;

        /// <summary>Makes a new tree whose root window holds <paramref name="mainScene"/> (its _EnterTree and _Ready run here).</summary>
        public static SceneTree Start(Node mainScene, string[] engineArgs = null, string[] userArgs = null) =>
            Start(() => mainScene, engineArgs, userArgs);

        /// <summary>As the engine does, the arguments are set before the main scene is made.</summary>
        public static SceneTree Start(Func<Node> createMainScene, string[] engineArgs = null, string[] userArgs = null)
        {
            OS.CmdlineArgs = engineArgs ?? System.Array.Empty<string>();
            OS.CmdlineUserArgs = userArgs ?? System.Array.Empty<string>();
            var mainScene = createMainScene();
            Tree = new SceneTree();
            if (mainScene != null) Tree.RunOnLoop(() => Tree.Root.AddChild(mainScene));
            return Tree;
        }

        /// <summary>One main-loop iteration of <paramref name="delta"/> seconds; false once Quit was called.</summary>
        public static bool Step(double delta = 1.0 / 60) => Tree?.Iterate(delta) ?? false;

        /// <summary>Sends an OS notification (e.g. Node.NotificationWMGoBackRequest) to every node in the tree.</summary>
        public static void Notify(int what) => Tree?.RunOnLoop(() => { foreach (var node in Tree.Root.Subtree()) node.Notify(what); });
    }
}
