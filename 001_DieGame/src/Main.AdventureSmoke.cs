/*
 * Drives a scripted smoke test of a challenge event, using UI taps, keys and checkpoint JSON
 * comparisons to show that previews, inspections, pausing and reloads leave the run unchanged
 * until the offer is accepted. After skipping the challenge, it loads a separate copy of the run
 * and builds that encounter without the UI, which gives the enemy list without challenge
 * additions. It then writes the unaccepted fixture back over the checkpoint file and reloads it to
 * take the accept path. Enemy definition ids in the live encounter are compared with that copy, so
 * the offered enemies are added once and are gone by the next fight.
 */
using Godot;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Die.Game;

public partial class Main
{
    private async Task AdventureSmokeAsync()
    {
        // Three catalog modifiers at Challenger difficulty give the permanent enemy health, face
        // and shield bonuses that the inspection checks below add to the offered enemy's base
        // stats.
        var effects = new RunModifiers(RunModifierCatalog.All.Where(static effect =>
            effect.Id is "stout_foes" or "fangs" or "iron_scales"), RunDifficulty.Challenger);
        var challenge = SmokeEventFixture(RunEventKind.Challenge, effects: effects);
        // Kept to be written into the checkpoint file later, so a reload can rewind past the skip
        // to the still-open offer.
        var expectedCheckpoint = challenge.SaveCheckpointJson();
        SmokeLoadEventFixture(challenge);
        var offer = _run.CurrentEvent!;
        // Reference JSON for every purity check until the offer is accepted or skipped.
        var checkpoint = _run.SaveCheckpointJson();
        // Asking for the preview twice lets the check below show that repeated previews write
        // nothing into the run.
        _run.GetEventPreview();
        _run.GetEventPreview();
        await NativeSmokeSettle();
        var accept = AdventureSmokeControl<Button>("p_event_accept");
        var acceptPoint = accept.GetGlobalRect().GetCenter();
        SmokeMove(acceptPoint);
        // The press lands on Accept but the release is reported outside it, which counts as a
        // canceled touch; the mode must stay on the event.
        NativeSmokeTouch(acceptPoint, true, 3);
        NativeSmokeTouch(acceptPoint, false, 3, outside: true);
        await NativeSmokeSettle();
        SmokeCheck(_run.SaveCheckpointJson() == checkpoint, "Repeated event and hover previews are pure.");
        SmokeCheck(_mode == UiMode.RunEvent, "A canceled touch on the event footer cannot accept or enter equipment.");
        // F5 before Escape, so the pause and the F9 reload below both start from the pending
        // offer.
        SmokeKey(Key.F5);
        SmokeKey(Key.Escape);
        SmokeCheck(_mode == UiMode.Pause && _resumeMode == UiMode.RunEvent, "Pending event can pause.");
        SmokeAdvance();
        SmokeCheck(_mode == UiMode.RunEvent && _run.SaveCheckpointJson() == checkpoint, "Pending event resumes unchanged.");
        SmokeKey(Key.F9);
        SmokeCheck(_mode == UiMode.RunEvent && _run.SaveCheckpointJson() == checkpoint, "Pending event reload keeps the exact frozen offer.");
        await SmokeScreenshot("64-challenge-landscape");
        await NativeSmokeSettle();
        SmokeCheck(_run.SaveCheckpointJson() == checkpoint, "Rendering an event preserves its unaccepted state.");
        // Read again after the reload and screenshot, so the modal pass-through test uses the
        // button's current position.
        accept = AdventureSmokeControl<Button>("p_event_accept");
        acceptPoint = accept.GetGlobalRect().GetCenter();
        await NativeSmokeTap("p_event_enemy_0");
        SmokeCheck(_inspected is not null && _run.SaveCheckpointJson() == checkpoint,
            "Challenge enemy inspection is a pure preview.");
        var modifiedEnemy = offer.AdditionalEnemies[0];
        // The expected maximum is the offered enemy's base maximum plus MonsterMaxHealthBonus, and
        // health must start full at that value.
        SmokeCheck(_inspected!.MaxHealth == modifiedEnemy.MaxHealth + effects.MonsterMaxHealthBonus
            && _inspected.Health == _inspected.MaxHealth,
            "Challenge inspection includes the current permanent enemy health modifier.");
        // Zip pairs faces by index, so each inspected face must equal its base strength plus
        // MonsterFaceBonus.
        SmokeCheck(_inspected.Die.Definition.Faces.Zip(modifiedEnemy.Faces)
            .All(pair => pair.First.Strength == pair.Second.Strength + effects.MonsterFaceBonus),
            "All challenge inspection damage sides include the current permanent enemy damage modifier.");
        // The recovery text must contain the shield amount as written by ToString and the word
        // shield in any letter case.
        SmokeCheck(_inspectRecovery?.Contains(effects.MonsterRoundStartShield.ToString(), StringComparison.Ordinal) == true
            && _inspectRecovery.Contains("shield", StringComparison.OrdinalIgnoreCase),
            "Challenge inspection explains the permanent round-start enemy shield.");
        SmokeCheck(_run.SaveCheckpointJson() == checkpoint,
            "Inspecting modified challenge enemies cannot alter the live run.");
        await NativeSmokeTap("p_overlay_close");
        await NativeSmokeTap("p_event_item_0");
        SmokeCheck(_nativeDetailTitle == offer.Items[0].Name
            && _run.SaveCheckpointJson() == checkpoint,
            "Challenge item details do not grant the item.");
        await SmokeNativeKey(Key.Enter);
        await SmokeNativeKey(Key.R);
        SmokeCheck(_run.SaveCheckpointJson() == checkpoint && _mode == UiMode.RunEvent,
            "Event item details block underlying confirmation and combat keys.");
        // If Enter or R closed the detail modal, it is reopened so the footer tap below is tested
        // with the modal on top.
        if (_nativeDetailTitle is null) await NativeSmokeTap("p_event_item_0");
        NativeSmokeTouch(acceptPoint, true, 0);
        NativeSmokeTouch(acceptPoint, false, 0);
        await NativeSmokeSettle();
        SmokeCheck(_run.SaveCheckpointJson() == checkpoint && _run.AwaitingEvent,
            "Tapping the modal footer cannot pass through to the underlying event Accept button.");
        if (_nativeDetailTitle is not null) await NativeSmokeTap("p_overlay_close");
        await SmokeScreenshot("65-challenge-landscape");
        // New loot is appended after this count, so it serves both as the no-loot check for the
        // skip and as the index of the first granted item.
        var stashEquipmentCount = _run.EquipmentInventory.Count;
        await NativeSmokeTap("p_event_skip");
        SmokeCheck(_mode == UiMode.Equipment && !_run.AwaitingEvent
            && _run.AwaitingPreparation && _run.EquipmentInventory.Count == stashEquipmentCount,
            "Skipping a challenge gives no loot and opens normal preparation.");
        // A separate run loaded from the post-skip checkpoint builds the ordinary encounter for
        // this node without touching the live run.
        var skippedLoad = RunState.LoadCheckpointJson(_run.SaveCheckpointJson(), _catalog);
        skippedLoad.FinishPreparation();
        var expectedEnemies = skippedLoad.CreateEncounter().Enemies
            .Select(enemy => enemy.DefinitionId).ToArray();
        // The using block closes the file before F9 reads it, so the reload returns to the
        // unaccepted offer instead of the skipped state.
        using (var writer = Godot.FileAccess.Open(CheckpointPath, Godot.FileAccess.ModeFlags.Write))
            writer.StoreString(expectedCheckpoint);
        await NativeSmokeTap("p_header_menu");
        await SmokeNativeKey(Key.F9);
        await NativeSmokeTap("p_event_accept");
        SmokeCheck(_mode == UiMode.Equipment && !_run.AwaitingEvent
            && _run.AwaitingPreparation
            && _run.EquipmentInventory.Count == stashEquipmentCount + offer.Items.Length,
            "Accepting a challenge grants its frozen loot before combat.");
        // Picks the first granted item, which sits at the old stash count, and equips it in the
        // first hero's first slot.
        await AdventureSmokeTap("adventure_equipment_stash_item_" + stashEquipmentCount);
        await AdventureSmokeTap("adventure_equipment_slot_0_0");
        SmokeCheck(_run.EquipmentInventory[stashEquipmentCount].HeroId == _heroes[0].Id,
            "Advance challenge loot is equipable before the challenged fight.");
        var challengedCheckpoint = _run.SaveCheckpointJson();
        await NativeSmokeTap("p_header_menu");
        await SmokeNativeKey(Key.F5);
        await SmokeNativeKey(Key.F9);
        SmokeCheck(_mode == UiMode.Equipment && _run.SaveCheckpointJson() == challengedCheckpoint,
            "Accepted challenge and equipped loot persist without duplication.");
        await AdventureSmokeTap("adventure_equipment_continue");
        var actualEnemies = _enemies.Select(enemy => enemy.DefinitionId).ToArray();
        // Only the count is checked here: two baseline enemies and one offered enemy must give
        // three.
        SmokeCheck(actualEnemies.Length == expectedEnemies.Length + offer.AdditionalEnemies.Length,
            "The challenged encounter adds exactly the offered enemies.");
        await NativeSmokeTap("p_header_menu");
        await SmokeNativeKey(Key.F5);
        await SmokeNativeKey(Key.F9);
        SmokeCheck(_mode == UiMode.Battle
            && actualEnemies.SequenceEqual(_enemies.Select(enemy => enemy.DefinitionId)),
            "Reloading the challenged fight does not append the enemies twice.");
        // Recorded so the later check can show the run advances exactly one node.
        var defeatedNode = _run.CurrentNode.Number;
        // Damage far above any health forces a win without playing the round.
        foreach (var enemy in _enemies) enemy.TakeDamage(9999);
        SmokeFinishRolling();
        await NativeSmokeTap("p_battle_end");
        SmokeCheck(_mode is UiMode.Upgrade or UiMode.Reward, "Challenge victory still presents its ordinary growth choice.");
        var saveMode = _mode;
        var accepted = _run.SaveCheckpointJson();
        await NativeSmokeTap("p_header_menu");
        await SmokeNativeKey(Key.F5);
        await SmokeNativeKey(Key.F9);
        SmokeCheck(_mode == saveMode && _run.SaveCheckpointJson() == accepted,
            "Saving at ordinary growth retains the accepted event history without reopening the offer.");
        // Either growth screen may appear; the reward path stashes the first reward.
        if (_mode == UiMode.Upgrade) await AdventureSmokeTap("adventure_upgrade_skip");
        else if (_mode == UiMode.Reward)
        {
            await AdventureSmokeTap("adventure_reward_select_0");
            await AdventureSmokeTap("adventure_reward_stash");
            await AdventureSmokeTap("adventure_reward_confirm");
        }
        // An event offered after growth is skipped so the run reaches normal preparation.
        if (_mode == UiMode.RunEvent) await NativeSmokeTap("p_event_skip");
        SmokeCheck(_mode == UiMode.Equipment && _run.CurrentNode.Number == defeatedNode + 1,
            "A challenged victory still follows ordinary growth and advances once.");
        // The separate run repeats the same steps without the UI: a won battle, every pending
        // upgrade skipped, the first reward chosen and any event skipped. Its next encounter is
        // the expected one, with no challenge additions.
        skippedLoad.CompleteBattle(true);
        while (skippedLoad.AwaitingUpgrade) skippedLoad.SkipUpgrade(skippedLoad.PendingUpgradeHeroIds[0]);
        if (skippedLoad.AwaitingReward) skippedLoad.ChooseReward(skippedLoad.CurrentRewards[0].Id);
        if (skippedLoad.AwaitingEvent) skippedLoad.SkipEvent();
        skippedLoad.FinishPreparation();
        var ordinaryEnemies = skippedLoad.CreateEncounter().Enemies
            .Select(enemy => enemy.DefinitionId).ToArray();
        await AdventureSmokeTap("adventure_equipment_continue");
        // The live encounter after Continue must list the same enemy ids in the same order.
        SmokeCheck(ordinaryEnemies.SequenceEqual(_enemies.Select(enemy => enemy.DefinitionId)),
            "Challenge additions do not leak into the following encounter.");
        await NativeSmokeSettle();
    }
}
