/*
 * Runs an Android smoke test of the battle table through real touch input, for a party of the
 * given size. It clears run and setup state, builds a table fixture, and then drives each touch
 * gesture in order: lock and unlock a die, a two-finger drag, a canceled drop, a committed drop,
 * long-press inspection, platform Back, resource targets, reroll and End Turn. Every step reads
 * and mutates the shared battle fields (_battle, _diceTray, _heroes, _enemies) and is judged by
 * SmokeCheck. Between steps it waits for the dice tray to stop animating, so each touch lands on
 * settled dice.
 */
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;
using System;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;

namespace Die.Game;

public partial class Main : Node2D
{
    private async Task AndroidSmokeTouchRoute(int count)
    {
        // Gestures, overlays and run, setup, draft and resume state are cleared before the fixture
        // is built, so nothing from an earlier screen changes how touches are routed.
        CancelPlatformGestures();
        CloseNativeOverlay();
        _run = null;
        _setup = null;
        _partyDraft = null;
        _resumeMode = null;
        SetupTableSmoke(count);
        await AndroidSmokeSettle();
        await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Actual Android dice finish their opening physical throw.", 12);
        SmokeCheck(_diceTray.BodyCount == count, "Every party member has a physical die.");

        // When count equals EnemyPageSize, the actor is die 5, the first slot of the second row;
        // otherwise it is die 0.
        int actor = count == EnemyPageSize ? 5 : 0;
        foreach (int hero in Enumerable.Range(0, _heroes.Count))
        {
            // A negative TableDieAt result means no die claims the point, so each hero card's
            // center must stay outside every enlarged die target.
            SmokeCheck(TableDieAt(HeroTargetRect(hero).GetCenter()) < 0,
                "Expanded die targets leave the hero card available for tap-to-use.");
        }
        if (count == EnemyPageSize)
        {
            for (int slot = 0; slot < 5; slot++)
            {
                // Slot and slot + 5 are the vertically paired dice of the two five-die rows.
                SmokeCheck(!TableDieTouchRect(slot).Intersects(TableDieTouchRect(slot + 5), false),
                    "Raid enlarged die targets never overlap the other row.");
            }
        }
        Rect2 dieRect = DieRect(actor);
        Rect2 actionRect = TableDieTouchRect(actor);
        // If the enlarged touch rect starts above the die, the tap lands halfway between the two
        // tops, inside the enlarged area only. For example, an action top of 100 and a die top of
        // 140 give y = 120.
        Vector2 dieLockPoint = actionRect.Position.Y < dieRect.Position.Y
            ? new Vector2(dieRect.GetCenter().X, (actionRect.Position.Y + dieRect.Position.Y) / 2f)
            : dieRect.GetCenter();
        await AndroidSmokeTapCanvas(dieLockPoint);
        SmokeCheck(_heroes[actor].Die.IsLocked &&
            _heroes.Where((hero, index) => index != actor).All(hero => !hero.Die.IsLocked),
            "Touch locks only the intended Classic/Raid die.");
        await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Locked die settles.", 12);
        // A second tap on the die's own center should toggle the lock back off.
        await AndroidSmokeTapCanvas(DieRect(actor).GetCenter());
        await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Unlocked die settles.", 12);
        SmokeCheck(!_heroes[actor].Die.IsLocked, "Second tap unlocks the same die.");
        // Clears the selection left by the lock taps, so the drag tests start from no selected
        // hero.
        CancelTableSelection();

        // This snapshot is the baseline that later checks compare against to prove combat was not
        // changed.
        string before = VisualBattleSnapshot();
        Vector2 heroPoint = AndroidSmokeCanvasPoint(DieRect(actor).GetCenter());
        Vector2 enemyPoint = AndroidSmokeCanvasPoint(EnemyRect(0).GetCenter());
        // Finger 0 presses the actor die, then a second finger presses and lifts on die 1 before
        // finger 0 drags. The preview must stay with the first finger.
        AndroidSmokeTouch(heroPoint, true);
        AndroidSmokeTouch(AndroidSmokeCanvasPoint(DieRect(1).GetCenter()), true, 8);
        AndroidSmokeTouch(AndroidSmokeCanvasPoint(DieRect(1).GetCenter()), false, 8);
        AndroidSmokeDrag(heroPoint, enemyPoint);
        SmokeCheck(_tableDragging && _selectedHero == actor && _previewingAction &&
            VisualBattleSnapshot() == before,
            "A second finger cannot steal the real preview drag or mutate combat.");
        // Releasing over the enemy as a canceled touch must end the drag without applying the
        // action.
        AndroidSmokeTouch(enemyPoint, false, 7, true);
        SmokeCheck(VisualBattleSnapshot() == before && !_tableDragging,
            "Canceled touch never executes a die action.");
        AndroidSmokeTouch(heroPoint, true);
        AndroidSmokeDrag(heroPoint, enemyPoint);
        // The forecast health is read before the drop, so the committed result can be compared
        // with what the preview showed.
        int previewedHealth = _forecast.BeforeEnemyTurn[_enemies[0].Id].Health;
        AndroidSmokeTouch(enemyPoint, false);
        SmokeCheck(_battle.IsDieUsed(_heroes[actor].Id) &&
            _enemies[0].Health == previewedHealth,
            "Real touch drop commits exactly the previewed damage.");
        SmokeCheck(!_battleButtons.ContainsKey("Undo:0"),
            "The removed Undo button has no enlarged touch target.");
        // There is no Undo button, so the fixture reset is done through SmokeUndoLastAction.
        SmokeUndoLastAction();
        SmokeCheck(VisualBattleSnapshot() == before, "Fixture reset restores the preceding action.");
        await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Undone die settles.", 12);
        // The point is taken again because the undone die has re-settled and may have moved.
        heroPoint = AndroidSmokeCanvasPoint(DieRect(actor).GetCenter());

        AndroidSmokeTouch(heroPoint, true);
        // The finger is held down and not released until the inspector appears, which is how a
        // long press is exercised.
        await AndroidSmokeWait(() => _inspected != null, "Holding the actual die opens its inspector.", 4);
        AndroidSmokeTouch(heroPoint, false);
        SmokeCheck(_inspected == _heroes[actor] && VisualBattleSnapshot() == before,
            "Long press inspects without locking or spending the die.");
        await AndroidSmokeCapture("touch-inspector-" + count);
        RequestPlatformBack("internal");
        await AndroidSmokeSettle();
        SmokeCheck(_inspected == null && _mode == UiMode.Battle,
            "Platform Back dismisses the inspector.");

        // This step runs only for a five-member party. Role 1 is dropped on hero 0's target and
        // role 3 on the shared mana area, and each action is undone afterwards.
        if (count == 5)
        {
            (int Role, Vector2 Point)[] resourceTargets =
            {
                (1, HeroTargetRect(0).GetCenter()),
                (3, TableManaRect().GetCenter())
            };
            foreach ((int role, Vector2 point) in resourceTargets)
            {
                Vector2 die = AndroidSmokeCanvasPoint(DieRect(role).GetCenter());
                Vector2 resource = AndroidSmokeCanvasPoint(point);
                AndroidSmokeTouch(die, true);
                AndroidSmokeDrag(die, resource);
                AndroidSmokeTouch(resource, false);
                SmokeCheck(_battle.IsDieUsed(_heroes[role].Id),
                    "Touch targets accept shield and shared mana dice.");
                SmokeUndoLastAction();
                SmokeCheck(VisualBattleSnapshot() == before,
                    "Fixture reset restores ally and shared-resource actions.");
                await AndroidSmokeWait(() => !_diceTray.IsAnimating,
                    "Undone resource die settles.", 12);
            }
        }

        int rerollsBefore = _battle.State.RerollsRemaining;
        await AndroidSmokeTapCanvas(TableRerollRect().GetCenter());
        SmokeCheck(_battle.State.RerollsRemaining == rerollsBefore - 1,
            "Touch Reroll spends exactly one reroll.");
        await AndroidSmokeWait(() => !_diceTray.IsAnimating,
            "The touched reroll settles through Android physics.", 12);
        // After a real reroll, the actions before it can no longer be undone.
        SmokeCheck(!_battle.CanUndo, "A real reroll remains an undo boundary.");
        int round = _battle.State.RoundNumber;
        Button endButton = _battleButtons["EndTurn:0"];
        int endSignals = 0;
        // Counting Pressed signals shows that one touch produced exactly one press. The handler is
        // removed in finally, so it never stays attached to the button.
        void CountPress() => endSignals += 1;
        endButton.Pressed += CountPress;
        // The tap is made only after the button and the battle both accept an end of turn, so a
        // tap during the roll is not mistaken for a failure.
        bool Ready() => endButton.Visible && !endButton.Disabled &&
            !_battlePaused && !_diceTray.AreActionButtonsPassive &&
            _battle.CanEndTurn && !_gameOver;
        try
        {
            AndroidSmokeEndTurnDiagnostic("awaiting-native-ready", count, round, endSignals);
            await AndroidSmokeWait(Ready, "The real End Turn button becomes visible and enabled after the roll.", 12);
            AndroidSmokeEndTurnDiagnostic("before-touch", count, round, endSignals);
            await AndroidSmokeTapCanvas(TableEndRect().GetCenter());
            AndroidSmokeEndTurnDiagnostic("after-touch", count, round, endSignals);
            SmokeCheck(endSignals == 1, "One real End Turn touch emits exactly one native Pressed signal.");
            await AndroidSmokeWait(() => _battle.State.RoundNumber == round + 1 &&
                _battle.State.Phase == TurnPhase.PlayerRoll && _battleResult == null,
                "Touch End Turn resolves the enemy turn and begins a new round.", 12);
            AndroidSmokeEndTurnDiagnostic("next-round", count, round, endSignals);
        }
        catch (Exception error)
        {
            AndroidSmokeEndTurnDiagnostic("failed", count, round, endSignals);
            // An error from the capture is only printed, so it cannot replace the End Turn
            // failure.
            try
            {
                await AndroidSmokeCapture("touch-end-turn-failed-" + count);
            }
            catch (Exception captureError)
            {
                GD.Print("PIPSQUAD_ANDROID_SMOKE_CAPTURE_FAILED: " + captureError.Message);
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original exception's stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
        finally
        {
            endButton.Pressed -= CountPress;
        }
        // The final capture is taken after the new round's dice have settled.
        await AndroidSmokeWait(() => !_diceTray.IsAnimating, "The next round's opening dice settle.", 12);
        await AndroidSmokeCapture("touch-battle-" + count);
    }
}
