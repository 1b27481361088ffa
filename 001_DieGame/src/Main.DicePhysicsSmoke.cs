/*
 * Runs a scripted end-to-end smoke pass over the battle table's physical dice and checks each
 * expected behaviour with SmokeCheck and a readable message. The script enters a battle at
 * 1280x720 and lets the dice throw and settle. It then tests reroll, drag and tap actions, keeping
 * dice, undo limits, mana, extra rolls, touch input at 844x390, a ten-die raid, keyboard
 * shortcuts, abilities and long press. Most blocks depend on the table state left by the block
 * before them, so reordering steps changes what each check means. The _dicePhysicsSmoke flag and
 * the window size are restored in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Die.Core.Combat;
using Die.Core.Dice;
using Godot;
using GodotImage = Godot.Image;

namespace Die.Game;

public partial class Main
{
    /// <summary>
    /// The steps run strictly in sequence; each await on ProcessFrame, SettleTable or
    /// NativeSmokeSettle lets the scene advance before the next expectation is read. Fresh tables
    /// from SetupTableSmoke reset the battle between major sections.
    /// </summary>
    private async Task SmokeDicePhysics()
    {
        // Captured before any resize so the finally block can restore the window however the run
        // ends.
        Vector2 originalWindowSize = GetWindow().Size;
        _dicePhysicsSmoke = true;
        try
        {
            string orientation = "display/window/handheld/orientation";
            // The project's handheld orientation setting must equal the value 4 for this check to
            // pass.
            SmokeCheck(((int)ProjectSettings.GetSetting(orientation, default)) == 4,
                "Mobile devices use either landscape direction.");
            // The desktop landscape size is applied before battle entry, so the tray is laid out
            // for it when the automatic throw starts.
            await NativeSmokeResize(new Vector2I(1280, 720));
            SmokeDiceBattleEntry();
            SetupTableSmoke(5);
            // One processed frame lets the tray finish sizing; the message states the automatic
            // throw waits for that.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            SmokeCheck(_diceTray.IsRolling, "Entering a battle automatically throws its dice after the tray is sized.");
            await SettleTable();
            SmokeCheck(_diceTray.BodyCount == 5,
                "Each hero owns a real 3D rigid body.");
            SmokeCheck(!DiceTrayRect().Intersects(TableAbilitiesRect(), false),
                "Abilities start expanded in their own panel without covering the dice tray.");
            SmokeDiceOwnership();

            // Baselines are taken before the click so the later checks compare this throw's own
            // reroll cost and collision delta.
            int rerolls = _battle.State.RerollsRemaining;
            int initialCollisions = _diceTray.CollisionCount;
            SmokeClick(TableRerollRect().GetCenter(), MouseButton.Left);
            SmokeCheck(_battle.State.RerollsRemaining == rerolls - 1 && _diceTray.IsRolling,
                "Clicking the visible Reroll button consumes one reroll and immediately launches the dice.");
            Vector3 firstDieStart = _diceTray.BodyPosition(0);
            bool moved = false;
            // Frames are kept in memory during the loop and written out only after the dice
            // settle, so disk writes do not stall the traced motion.
            List<(GodotImage Image, double Time)> trace = new List<(GodotImage Image, double Time)>();
            long traceStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            double? settledAt = null;
            double nextTraceSample = 0;
            string smokeDirectory = OS.GetEnvironment("PIPSQUAD_SMOKE_DIR");
            // The loop is capped at 4 seconds of wall-clock time. It ends early 0.30 s after the
            // tray stops animating, e.g. if animation ends at 1.9 s the loop breaks on the first
            // frame at or after 2.2 s.
            while (System.Diagnostics.Stopwatch.GetElapsedTime(traceStarted).TotalSeconds < 4)
            {
                double elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(traceStarted).TotalSeconds;
                // The |= latches true once die 0 has ever been more than 0.15 units from its
                // start, even if it later comes back.
                moved |= _diceTray.BodyPosition(0).DistanceTo(firstDieStart) > 0.15f;
                for (int i = 0; i < _heroes.Count; i++)
                {
                    // ScreenPosition X is used as a fraction of the tray width. With the tray at
                    // X=100, width 1000 and fraction 0.3, the slot center is 400 and must lie
                    // within half the owner's target width of that target's center.
                    float traySlotCenter = DiceTrayRect().Position.X +
                        DiceTrayRect().Size.X * _diceTray.ScreenPosition(i).X;
                    SmokeCheck(Mathf.Abs(traySlotCenter - HeroTargetRect(i).GetCenter().X) <
                        HeroTargetRect(i).Size.X / 2f,
                        "Rolling dice stay in their owner's column instead of crossing into another hero's space.");
                }
                // Frames are sampled only when a smoke directory is set, at most once per 1/60 s
                // of elapsed time.
                if (!string.IsNullOrWhiteSpace(smokeDirectory) && elapsed >= nextTraceSample)
                {
                    QueueRedraw();
                    // The forced draw makes the captured viewport texture reflect this frame's
                    // dice positions.
                    RenderingServer.ForceDraw();
                    trace.Add((GetViewport().GetTexture().GetImage(), elapsed));
                    nextTraceSample = elapsed + 1.0 / 60.0;
                }
                // Only the first moment the tray stops animating is recorded; later animation does
                // not reset it.
                if (!_diceTray.IsAnimating && settledAt == null)
                    settledAt = elapsed;
                if (settledAt.HasValue && elapsed - settledAt.Value >= 0.30)
                    break;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // Keep the settled faces visible through their physical hold.
            await SettleTable();
            if (!string.IsNullOrWhiteSpace(smokeDirectory))
            {
                // Creates the output directory if it is missing before any frame is written.
                Directory.CreateDirectory(smokeDirectory);
                for (int index = 0; index < trace.Count; index++)
                {
                    // The three-digit index keeps file order equal to capture order, and line N of
                    // the timings file belongs to frame N.
                    trace[index].Image.SavePng(Path.Combine(smokeDirectory,
                        $"dice-motion-{index:000}.png"));
                    // Each image is disposed right after saving, because the list holds every
                    // captured frame until this point.
                    trace[index].Image.Dispose();
                }
                File.WriteAllLines(Path.Combine(smokeDirectory, "dice-motion-timings.txt"),
                    trace.Select(frame => frame.Time.ToString("F6",
                        CultureInfo.InvariantCulture)));
            }
            // Collisions and movement are checked after the whole trace, since either may only
            // happen partway through the throw.
            SmokeCheck(_diceTray.CollisionCount > initialCollisions && moved,
                "The throw moves physical bodies and registers collisions with the tray while staying above their owners.");
            // Compares the face the 3D body actually shows with the core die's rolled face, index
            // by index.
            for (int i = 0; i < _heroes.Count; i++)
                SmokeCheck(_diceTray.UpFace(i) == _heroes[i].Die.CurrentFaceIndex,
                    "The actual upward 3D face matches the core roll for every hero.");
            // A completed throw is an undo boundary: after undo the reroll stays spent and nothing
            // is left to undo.
            SmokeUndoLastAction();
            SmokeCheck(_battle.State.RerollsRemaining == rerolls - 1 && !_battle.CanUndo,
                "The completed throw cannot be undone or refund a reroll.");

            SetupTableSmoke(5);
            await SettleTable();
            await SmokeScreenshot("dice-01-table");
            // VisualBattleSnapshot is used as a state fingerprint; string equality with an earlier
            // snapshot means the battle did not change.
            string snapshot = VisualBattleSnapshot();
            Vector2 sourcePoint = DieRect(0).GetCenter();
            Vector2 targetPoint = EnemyRect(0).GetCenter();
            TableSmokePress(sourcePoint);
            SmokeMove(targetPoint);
            SmokeCheck(_previewingAction && _tableDragging &&
                _battle.State.Phase == CombatPhase.Rolling &&
                VisualBattleSnapshot() == snapshot,
                "Dragging previews the first action without ending rolling or mutating combat.");
            // The forecast health is read during the preview and later compared with the enemy's
            // real health after the drop.
            int previewedHealth = _forecast.BeforeEnemyTurn[_enemies[0].Id].Health;
            await SmokeScreenshot("dice-02-drag-preview");
            TableSmokeRelease(targetPoint);
            SmokeCheck(_battle.State.Phase == CombatPhase.Actions &&
                _enemies[0].Health == previewedHealth &&
                _battle.IsDieUsed(_heroes[0].Id),
                "Dropping the first die applies the preview and enters actions without a phase button or Confirm.");

            // Records die 0's position after it is spent; a reroll must leave that body where it
            // is.
            Vector3 beforeStillReroll = _diceTray.BodyPosition(0);
            SmokeClick(TableRerollRect().GetCenter(), MouseButton.Left);
            // The message embeds the remaining rerolls, rolling state, rolling ids and current
            // message so a failure shows why.
            SmokeCheck(_battle.State.RerollsRemaining == 1 && _diceTray.IsRolling &&
                !_diceTray.RollingIds.Contains(_heroes[0].Id),
                "The Reroll button still rolls remaining dice after another die has been used. " +
                $"Remaining: {_battle.State.RerollsRemaining}; " +
                $"rolling: {_diceTray.IsRolling}; " +
                $"dice: {string.Join(",", _diceTray.RollingIds)}; " +
                $"message: {_message}");
            await SettleTable();
            SmokeCheck(_battle.IsDieUsed(_heroes[0].Id) &&
                _enemies[0].Health == previewedHealth &&
                _diceTray.BodyPosition(0).IsEqualApprox(beforeStillReroll),
                "Rerolling preserves spent dice and the damage they already dealt.");
            // Snapshot taken right after the reroll marks the undo boundary used by the next two
            // checks.
            string boundaryState = VisualBattleSnapshot();
            SmokeUndoLastAction();
            SmokeCheck(VisualBattleSnapshot() == boundaryState && !_battle.CanUndo,
                "A reroll commits the preceding action and its own dice results.");

            TableSmokePress(DieRect(1).GetCenter());
            SmokeMove(HeroTargetRect(0).GetCenter());
            TableSmokeRelease(HeroTargetRect(0).GetCenter());
            // Die 1 dropped on hero 0's own target is expected to leave that hero with exactly 2
            // shield.
            SmokeCheck(_heroes[0].Shield == 2,
                "An action after the roll still resolves normally.");
            // Undo may revert this later action but must stop at the reroll boundary.
            SmokeUndoLastAction();
            SmokeCheck(VisualBattleSnapshot() == boundaryState && !_battle.CanUndo,
                "Undo restores a later action only as far as the last roll.");

            SetupTableSmoke(5);
            await SettleTable();
            snapshot = VisualBattleSnapshot();
            TableSmokePress(DieRect(0).GetCenter());
            SmokeMove(targetPoint);
            // Releasing at (-100,-100) lands outside every target, so the drag must cancel without
            // spending the die.
            TableSmokeRelease(new Vector2(-100, -100));
            SmokeCheck(VisualBattleSnapshot() == snapshot && _selectedHero < 0,
                "A canceled drag never spends a die or ends rolling.");
            TableSmokePress(DieRect(0).GetCenter());
            SmokeMove(targetPoint);
            // Escape mid-drag cancels; the following move and release over the enemy must not
            // revive the gesture.
            SmokeKey(Key.Escape);
            SmokeMove(targetPoint);
            TableSmokeRelease(targetPoint);
            SmokeCheck(VisualBattleSnapshot() == snapshot && !_tableDragging && _selectedHero < 0,
                "Escape cancels the whole gesture; later motion cannot re-arm it.");
            // Keep two separate, visibly simultaneous decisions: one die stops
            // keeping while another starts, without waiting for the first
            // slide to finish or a whole-table reroll.
            SmokeClick(DieRect(1).GetCenter(), MouseButton.Left);
            // A keep is an animated slide, not a roll, so the tray reports animating but not
            // rolling.
            SmokeCheck(!_diceTray.IsRolling && _diceTray.IsAnimating,
                "Keeping a die animates without blocking the next selection.");
            SmokeClick(DieRect(2).GetCenter(), MouseButton.Left);
            SmokeCheck(_heroes[2].Die.IsLocked,
                "Another die can be kept immediately while the first slides.");
            // Die 2 is tapped a second time while die 1 is still sliding.
            SmokeClick(DieRect(2).GetCenter(), MouseButton.Left);
            await SettleTable();
            SmokeCheck(_heroes[1].Die.IsLocked,
                "Tapping a die keeps it.");
            // The kept die's face and body position are recorded before a direct TableReroll so
            // both can be compared after settling.
            int? lockedFace = _heroes[1].Die.CurrentFaceIndex;
            Vector3 lockedPosition = _diceTray.BodyPosition(1);
            TableReroll();
            SmokeCheck(!_diceTray.RollingIds.Contains(_heroes[1].Id),
                "Kept dice are not relaunched.");
            await SettleTable();
            SmokeCheck(_heroes[1].Die.CurrentFaceIndex == lockedFace &&
                _diceTray.BodyPosition(1).IsEqualApprox(lockedPosition),
                "The kept die stays fixed while others collide.");

            // Undo is followed by the tap-die then tap-target path as an alternative to dragging.
            SmokeUndoLastAction();
            SmokeClick(DieRect(0).GetCenter(), MouseButton.Left);
            await SettleTable();
            SmokeClick(EnemyRect(0).GetCenter(), MouseButton.Left);
            SmokeCheck(_battle.IsDieUsed(_heroes[0].Id),
                "Tap die then tap target is an alternative to dragging.");
            SmokeUndoLastAction();
            await SettleTable();

            // Die 3 dropped on the mana pool must raise the shared total to 2 and enter the
            // actions phase.
            TableSmokePress(DieRect(3).GetCenter());
            SmokeMove(TableManaRect().GetCenter());
            TableSmokeRelease(TableManaRect().GetCenter());
            SmokeCheck(_battle.TotalMana == 2 && _battle.State.Phase == CombatPhase.Actions,
                "Mana drops into the shared pool without Confirm.");
            TableSmokePress(DieRect(4).GetCenter());
            SmokeMove(HeroTargetRect(4).GetCenter());
            TableSmokeRelease(HeroTargetRect(4).GetCenter());
            // After die 4 is used on its own hero, the phase returns to rolling with two rerolls.
            SmokeCheck(_battle.State.Phase == CombatPhase.Rolling &&
                _battle.State.RerollsRemaining == 2,
                "Extra rerolls reopen the tray.");
            // Snapshots before and during the extra throw show the throw has changed state and
            // that undo leaves the throw untouched.
            string beforeExtraRoll = VisualBattleSnapshot();
            TableReroll();
            SmokeCheck(!_diceTray.RollingIds.Contains(_heroes[3].Id) &&
                !_diceTray.RollingIds.Contains(_heroes[4].Id),
                "Used dice stay out of an extra throw.");
            string interruptedState = VisualBattleSnapshot();
            SmokeUndoLastAction();
            SmokeCheck(_diceTray.IsRolling && VisualBattleSnapshot() == interruptedState &&
                interruptedState != beforeExtraRoll,
                "Undo during a throw cannot interrupt its animation or restore its payment.");
            await SettleTable();
            // A fresh table gives a known snapshot to compare across the resize.
            SetupTableSmoke(5);
            await SettleTable();
            string resizeSnapshot = VisualBattleSnapshot();
            // Switching to the small landscape size must keep battle state and must not show the
            // separate native root.
            await NativeSmokeResize(new Vector2I(844, 390));
            await SettleTable();
            SmokeCheck(VisualBattleSnapshot() == resizeSnapshot && !_nativeRoot.Visible,
                "Resizing the landscape window uses the same board and preserves battle state.");
            SmokeCheck(!DiceTrayRect().Intersects(TableAbilitiesRect(), false),
                "Native abilities remain outside the interactive dice tray.");
            SmokeDiceOwnership();
            await SmokeScreenshot("dice-03-mobile-landscape");
            // Two distinct touch indices simulate two fingers; touch events take viewport
            // coordinates, hence CanvasToViewport.
            int touchSource = 7;
            int secondFinger = 8;
            Vector2 touchSourcePoint = CanvasToViewport(DieRect(0).GetCenter());
            Vector2 touchTargetPoint = CanvasToViewport(EnemyRect(0).GetCenter());
            Vector2 secondFingerPoint = CanvasToViewport(DieRect(1).GetCenter());
            NativeSmokeTouch(touchSourcePoint, true, touchSource);
            // The second finger presses and lifts on die 1 while the first finger still holds die
            // 0.
            NativeSmokeTouch(secondFingerPoint, true, secondFinger);
            NativeSmokeTouch(secondFingerPoint, false, secondFinger);
            // The drag event carries the first finger's index, so only that finger's gesture
            // should follow it to the enemy.
            GetViewport().PushInput(new InputEventScreenDrag
            {
                Index = touchSource,
                Position = touchTargetPoint,
                Relative = touchTargetPoint - touchSourcePoint
            }, true);
            SmokeCheck(_tableDragging && _selectedHero == 0,
                "A secondary finger cannot steal the dice drag.");
            // The check below expects this release, sent with the trailing true flag, not to
            // execute the preview.
            NativeSmokeTouch(touchTargetPoint, false, touchSource, true);
            SmokeCheck(VisualBattleSnapshot() == resizeSnapshot,
                "Canceled touch does not execute the preview.");

            // Finger index 0 performs a full press, drag and release, which must commit the action
            // directly.
            NativeSmokeTouch(touchSourcePoint, true, 0);
            GetViewport().PushInput(new InputEventScreenDrag
            {
                Index = 0,
                Position = touchTargetPoint,
                Relative = touchTargetPoint - touchSourcePoint
            }, true);
            await SmokeScreenshot("dice-04-touch-preview");
            NativeSmokeTouch(touchTargetPoint, false, 0);
            SmokeCheck(_battle.IsDieUsed(_heroes[0].Id) && _battle.State.Phase == CombatPhase.Actions,
                "Touch drop commits directly.");
            SmokeUndoLastAction();
            // F1 opens the rules overlay, R is sent while it is open and must not roll, and Escape
            // closes it.
            SmokeKey(Key.F1);
            await NativeSmokeSettle();
            SmokeCheck(_help,
                "The landscape rules overlay remains available during touch play.");
            SmokeKey(Key.R);
            SmokeCheck(VisualBattleSnapshot() == resizeSnapshot,
                "The rules overlay blocks underlying rolls.");
            SmokeKey(Key.Escape);

            await NativeSmokeSettle();
            // The raid setup uses ten heroes, each with its own body in the tray.
            SetupTableSmoke(10);
            await SettleTable();
            SmokeCheck(_diceTray.BodyCount == 10 && _heroes.All(hero => hero.IsAlive),
                "Raid has ten independent visible dice.");
            SmokeDiceOwnership();
            await SmokeScreenshot("dice-05-mobile-landscape-raid");
            // Die 5 starts the second row, so acting with it must mark hero 5's die used and leave
            // hero 0's untouched.
            TableSmokePress(DieRect(5).GetCenter());
            SmokeMove(EnemyRect(0).GetCenter());
            TableSmokeRelease(EnemyRect(0).GetCenter());
            SmokeCheck(_battle.IsDieUsed(_heroes[5].Id) && !_battle.IsDieUsed(_heroes[0].Id),
                "The second row keeps its own identity and action.");
            SmokeUndoLastAction();
            await NativeSmokeResize(new Vector2I(1280, 720));
            await SettleTable();
            // Each die, grown by 2 pixels on every side, must sit fully inside the tray at
            // 1280x720.
            for (int index = 0; index < _heroes.Count; index++)
            {
                Rect2 die = DieRect(index);
                SmokeCheck(DiceTrayRect().Encloses(die.Grow(2)),
                    $"Raid die {index + 1} at {die} stays completely inside the landscape tray {DiceTrayRect()}.");
                if (index < 5)
                {
                    // Indices 0-4 are the upper row and i+5 is the die below. With die 0 ending at
                    // Y=200, die 5 must start below Y=207.
                    SmokeCheck(die.End.Y + 7 < DieRect(index + 5).Position.Y,
                        "The upper dice remain clear of the next row.");
                }
            }
            SmokeDiceOwnership();
            await SmokeScreenshot("dice-06-landscape-raid");
            int round = _battle.State.RoundNumber;
            // Enter must advance the round by exactly one before any die is spent.
            SmokeKey(Key.Enter);
            await SettleTable();
            SmokeCheck(_battle.State.RoundNumber == round + 1,
                "Enter ends a turn directly, even before any die is spent.");
            int secondRound = _battle.State.RoundNumber;
            // Space is checked the same way, without settling the table first.
            SmokeKey(Key.Space);
            SmokeCheck(_battle.State.RoundNumber == secondRound + 1,
                "Space ends a turn as advertised on the command plaque.");
            await SettleTable();
            int before = _battle.State.RerollsRemaining;
            SmokeKey(Key.R);
            SmokeCheck(_battle.State.RerollsRemaining == before - 1 && _diceTray.IsRolling,
                "R launches a real reroll.");
            // A second R while the throw is still running must not spend another reroll.
            SmokeKey(Key.R);
            SmokeCheck(_battle.State.RerollsRemaining == before - 1,
                "A second roll input during the throw cannot spend another reroll.");
            // Z during the throw must neither stop it nor refund the roll, and nothing may become
            // undoable.
            SmokeKey(Key.Z);
            SmokeCheck(_battle.State.RerollsRemaining == before - 1 && _diceTray.IsRolling &&
                !_battle.CanUndo,
                "The unavailable Z shortcut cannot cancel an active throw or refund its roll.");
            await SettleTable();

            // Adds mana and gives hero 0 a tactic, so both a spell and a tactic can be selected in
            // the loop below.
            _battle.GainMana(3);
            _heroes[0].SetTactic(new TacticDefinition("table-parry", "Parry",
                "Pay dice for shield.", FaceKind.Mana, 2, FaceKind.Attack, 3,
                false, TargetShape.Self));
            // The first pass selects the spell "burst" and targets enemy 0; the second selects the
            // "table-parry" tactic and targets hero 1.
            foreach (bool tactic in new[] { false, true })
            {
                string abilitySnapshot = VisualBattleSnapshot();
                SmokeCheck(!TableAbilitiesRect().Intersects(TableRerollRect(), false) &&
                    !TableAbilitiesRect().Intersects(TableEndRect(), false),
                    "Abilities share the bottom command row without overlapping reroll or end turn.");
                int abilityIndex = BattleAbilities.ToList().FindIndex(ability => tactic
                    ? ability.Tactic?.Id == "table-parry" : ability.Spell?.Id == "burst");
                // Abilities are paged five at a time, so index 7 needs one Next click to reach
                // page 1.
                while (_spellPage < abilityIndex / 5)
                    SmokeClick(SpellNextRect().GetCenter(), MouseButton.Left);
                SmokeClick(SpellRect(abilityIndex).GetCenter(), MouseButton.Left);
                SmokeCheck(HasSelectedAbility,
                    "Selecting an ability keeps its panel open while choosing a target.");
                Vector2 target = tactic
                    ? HeroTargetRect(1).GetCenter() : EnemyRect(0).GetCenter();
                // Holding the press shows the preview without committing, so the snapshot must
                // still match.
                TableSmokePress(target);
                SmokeCheck(_previewingAction && VisualBattleSnapshot() == abilitySnapshot,
                    "Holding an ability target previews without leaving rolling.");
                TableSmokeRelease(target);
                SmokeCheck(_battle.State.Phase == CombatPhase.Actions && !HasSelectedAbility,
                    "An ability can be the first committed action.");
                // One undo must restore the payment, the effect and the rolling phase together.
                SmokeUndoLastAction();
                SmokeCheck(VisualBattleSnapshot() == abilitySnapshot,
                    "One undo restores ability payment, effect and rolling.");
            }

            await NativeSmokeResize(new Vector2I(844, 390));
            await SettleTable();
            // Die 9 is the tenth die; the touch stays down while the loop polls each frame, for up
            // to 2 seconds, until a hero is inspected.
            Vector2 holdPoint = CanvasToViewport(DieRect(9).GetCenter());
            NativeSmokeTouch(holdPoint, true, 0);
            long holdStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            while (_inspected == null &&
                System.Diagnostics.Stopwatch.GetElapsedTime(holdStarted).TotalSeconds < 2)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            SmokeCheck(_inspected == _heroes[9],
                "Long press inspects the exact tenth die without spending it.");
            NativeSmokeTouch(holdPoint, false, 0);
            // Escape closes the inspection before the landing and enemy intent tests run on the
            // same table.
            SmokeKey(Key.Escape);
            await NativeSmokeSettle();
            await SmokeDiceLanding();
            await SmokeEnemyIntentLinks();

            // The success marker is printed only after every earlier step has completed.
            GD.Print("PIPSQUAD_DICE_TABLE_OK: physical rolls, collision, all six landing faces without post-landing flips, keep/reroll, previews, drag/tap, atomic undo, mana, extra rolls, touch cancellation, secondary fingers, overlays, landscape resizing, ten dice and enemy intent links");
        }
        finally
        {
            // The flag is cleared and the window size restored even when the run stops partway.
            _dicePhysicsSmoke = false;
            await NativeSmokeResize(originalWindowSize);
        }
    }

}
