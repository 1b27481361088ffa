// Engine options before "--" (--quit-after N frames, --display-driver NAME, feature tags such as "android"), the game's user arguments after it.
using Godot;
using Host = Godot.StandIn.Host;

var split = Array.IndexOf(args, "--");
var engineArgs = split < 0 ? args : args[..split];
var userArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
long quitAfter = -1;
for (var i = 0; i < engineArgs.Length; i++)
{
	if (engineArgs[i] == "--quit-after" && i + 1 < engineArgs.Length) quitAfter = long.Parse(engineArgs[++i]);
	else if (engineArgs[i] == "--display-driver" && i + 1 < engineArgs.Length) Host.DisplayName = engineArgs[++i];
	else if (!engineArgs[i].StartsWith('-')) Host.Features.Add(engineArgs[i]);
}
Host.Start(() => new Die.Game.Main(), engineArgs, userArgs);
for (long frame = 0; quitAfter < 0 || frame < quitAfter; frame++)
	if (!Host.Step(1.0 / 60)) break;
foreach (var error in Host.Errors) Console.Error.WriteLine(error);
return Host.ExitCode;
