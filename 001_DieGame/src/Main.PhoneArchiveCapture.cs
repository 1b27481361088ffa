/*
 * Saves the current viewport frame as a PNG named after the given string, after requesting a
 * redraw and waiting three process frames, and passes whether the save succeeded to SmokeCheck.
 */
using System;
using System.IO.Compression;
using System.Threading.Tasks;
using Godot;
using Die.Core;

namespace Die.Game;

public partial class Main : Node2D
{
    private async Task SmokeCapturePhoneArchivePresentations(string name)
    {
        QueueRedraw();
        // Waiting several process frames gives the queued redraw time to render before the
        // viewport texture is read.
        for (var i = 0; i < 3; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        using var image = GetViewport().GetTexture().GetImage();
        SmokeCheck(image.SavePng(ProjectSettings.GlobalizePath($"user://android-validation/{name}.png")) == Error.Ok,
            $"The current phone archive/help frame is saved without rebuilding focused controls: {name}");
    }
}
