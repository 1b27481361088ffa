using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Die.Game;

// --trailer-capture: plays the trailer scenes and writes their frames and marks under
// user://trailer (--fps=N sets the frame rate the marks are timed at, 60 by default).
public partial class Main
{
    const string TrailerDirectory = "user://trailer";
    int _trailerFrame;
    StreamWriter _trailerMarks;

    /// <summary>Reads "--name=N" or "--name N" from the user arguments, else the fallback.</summary>
    static int TrailerIntArg(string name, int fallback)
    {
        var args = OS.GetCmdlineUserArgs();
        for (int index = 0; index < args.Length; index++)
        {
            string value = args[index] == "--" + name && index + 1 < args.Length ? args[index + 1]
                : args[index].StartsWith("--" + name + "=", StringComparison.Ordinal) ? args[index][(name.Length + 3)..] : null;
            if (value != null && int.TryParse(value, out int number) && number > 0) return number;
        }
        return fallback;
    }

    public async Task RunTrailerCapture()
    {
        string directory = ProjectSettings.GlobalizePath(TrailerDirectory);
        Directory.CreateDirectory(directory);
        _trailerFrame = 0;
        int failed = 0;
        using (_trailerMarks = new StreamWriter(Path.Combine(directory, "marks.jsonl")) { AutoFlush = true })
        {
            foreach (var (name, scene) in new (string, Func<Task>)[] { (nameof(TrailerArchetypesScene), TrailerArchetypesScene) })
            {
                TrailerMark("scene", name, new Dictionary<string, object>());
                try
                {
                    await scene();
                    GD.Print($"{name}: captured");
                }
                catch (Exception exception)
                {
                    failed++;
                    GD.Print($"{name}: FAILED: {exception.Message}");
                }
            }
            _trailerRecording = false;
        }
        _trailerMarks = null;
        GD.Print($"Trailer frames: {_trailerFrame} in {directory}");
        GetTree().Quit(failed == 0 ? 0 : 1);
    }

    /// <summary>Waits the given frames; while recording, each drawn frame is written as a numbered PNG.</summary>
    async Task TrailerFrames(int count)
    {
        for (int frame = 0; frame < count; frame++)
        {
            QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!_trailerRecording) continue;
            RenderingServer.ForceDraw(false);
            using var image = GetViewport().GetTexture().GetImage();
            image.SavePng(Path.Combine(ProjectSettings.GlobalizePath(TrailerDirectory), $"frame-{_trailerFrame:00000}.png"));
            _trailerFrame++;
        }
    }

    /// <summary>Appends a timed mark (kind, label, data) at the current frame to marks.jsonl.</summary>
    void TrailerMark(string kind, string label, Dictionary<string, object> data)
    {
        string line = JsonSerializer.Serialize(new { frame = _trailerFrame, seconds = (double)_trailerFrame / TrailerFps, kind, label, data });
        if (_trailerMarks != null) _trailerMarks.WriteLine(line);
        else GD.Print("TRAILER_MARK: " + line);
    }
}
