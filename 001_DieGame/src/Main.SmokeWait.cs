/*
 * Polls a readiness predicate once per process frame until it holds or a real-time budget runs
 * out, then hands the result to SmokeCheck. When it times out, it first prints a one-line JSON
 * snapshot tagged with a fixed prefix. The snapshot covers engine frame counters, pause and
 * suspension flags, dice tray and battle state, and input state, all read from the shared fields
 * of this partial class.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Godot;
using GD = Godot.GD;

namespace Die.Game
{
    public partial class Main : Godot.Node2D
    {
        /// <summary>
        /// Waits process frames until <paramref name="ready"/> holds or
        /// <paramref name="seconds"/> elapse; on timeout dumps a diagnostic
        /// snapshot before the smoke check fails.
        /// </summary>
        private async Task WaitForSmokeCondition(Func<bool> ready, double seconds, string message)
        {
            // Start values are kept so the snapshot can show whether physics and process frames
            // advanced during the wait.
            long startTimestamp = Stopwatch.GetTimestamp();
            ulong startPhysicsFrames = Engine.GetPhysicsFrames();
            ulong startProcessFrames = Engine.GetProcessFrames();

            // Stopwatch measures wall-clock time, so Engine.TimeScale does not stretch the
            // timeout. With seconds at 0 the predicate is tested once and no frame is awaited.
            while (!ready() && Stopwatch.GetElapsedTime(startTimestamp).TotalSeconds < seconds)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }

            // The predicate is re-evaluated because the loop can end on the timeout test. This
            // final value decides the outcome.
            bool satisfied = ready();
            if (!satisfied)
            {
                var snapshot = new
                {
                    message,
                    seconds,
                    elapsedSeconds = Stopwatch.GetElapsedTime(startTimestamp).TotalSeconds,
                    physicsFramesStart = startPhysicsFrames,
                    physicsFramesNow = Engine.GetPhysicsFrames(),
                    processFramesStart = startProcessFrames,
                    processFramesNow = Engine.GetProcessFrames(),
                    framesPerSecond = Engine.GetFramesPerSecond(),
                    timeScale = Engine.TimeScale,
                    platformSuspended = _platformSuspended,
                    treePaused = GetTree().Paused,
                    mode = _mode.ToString(),
                    diceCanvasActive = DiceCanvasActive,
                    diceRolling = _diceTray.IsRolling,
                    diceAnimating = _diceTray.IsAnimating,
                    diceBodyCount = _diceTray.BodyCount,
                    diceProcessMode = _diceTray.ProcessMode.ToString(),
                    diceCanProcess = _diceTray.CanProcess(),
                    diceAnimation = _diceTray.AnimationDiagnostics(),
                    battlePhase = _battle?.State.Phase.ToString(),
                    battleRound = _battle?.State.RoundNumber,
                    enemyTurnPresentationPending = _enemyTurnPresentationPending,
                    nativeRefreshQueued = _nativeRefreshQueued,
                    touchIndex = _touchIndex,
                    tablePressed = _tablePressed,
                    battleGuiPressed = _battleGuiPressed,
                    windowSize = GetWindow().Size.ToString(),
                    visibleRect = GetViewport().GetVisibleRect().ToString(),
                };
                // Named literals let NaN or Infinity values serialize as strings instead of making
                // the serializer throw.
                var options = new JsonSerializerOptions
                {
                    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
                };
                GD.Print("DALRATO_ANDROID_WAIT_TIMEOUT: " + JsonSerializer.Serialize(snapshot, options));
            }
            // Reached on success too, so every wait ends in a SmokeCheck call.
            SmokeCheck(satisfied, message);
        }
    }
}
