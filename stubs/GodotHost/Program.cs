// Engine options before "--" (--quit-after N frames, --max-fps N frames a second, --display-driver NAME, feature tags such as "android"), the game's user arguments after it.
using Godot;
using Host = Godot.StandIn.Host;

var split = Array.IndexOf(args, "--");
var engineArgs = split < 0 ? args : args[..split];
var userArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
long quitAfter = -1;
var maxFps = 0;
for (var i = 0; i < engineArgs.Length; i++)
{
	if (engineArgs[i] == "--quit-after" && i + 1 < engineArgs.Length) quitAfter = long.Parse(engineArgs[++i]);
	else if (engineArgs[i] == "--max-fps" && i + 1 < engineArgs.Length) Engine.MaxFps = maxFps = int.Parse(engineArgs[++i]);
	else if (engineArgs[i] == "--display-driver" && i + 1 < engineArgs.Length) Host.DisplayName = engineArgs[++i];
	else if (!engineArgs[i].StartsWith('-')) Host.Features.Add(engineArgs[i]);
}
Host.Start(() => new Die.Game.Main(), engineArgs, userArgs);
// With --max-fps each frame waits for its turn in wall time, as the engine caps the frames drawn each second.
var clock = System.Diagnostics.Stopwatch.StartNew();
for (long frame = 0; quitAfter < 0 || frame < quitAfter; frame++)
{
	if (maxFps > 0 && TimeSpan.FromSeconds((double)frame / maxFps) - clock.Elapsed is { Ticks: > 0 } wait) Thread.Sleep(wait);
	if (!Host.Step(maxFps > 0 ? 1.0 / maxFps : 1.0 / 60)) break;
}
foreach (var error in Host.Errors) Console.Error.WriteLine(error);
return Host.ExitCode;
