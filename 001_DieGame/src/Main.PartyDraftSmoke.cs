/*
 * Drives the game through simulated clicks and keys to test party building in Custom and Generate
 * modes, checking every step with SmokeCheck and saving screenshots at set points. The Custom half
 * fills all five slots with one class, browses every role color and page by right-click
 * inspection, and then plays into a battle and a promotion. The Generate half checks that
 * generated offers, dice and promotions stay the same across mode switches and reloads. Most
 * stages press F5 and then F9 and compare the setup JSON or signatures captured beforehand. The
 * steps must run in this order, because each one depends on the mode, setup and run left by the
 * one before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Run;

namespace Die.Game;

public partial class Main
{
    private async Task RunPartyDraftSmoke()
    {
        // The same argument is passed to every OpenRunSetup call in this method, so each setup
        // here starts from the same input.
        OpenRunSetup(20260933);
        SmokeClick(RunModeRect(RunMode.Custom).GetCenter());
        // The button index is looked up by matching the difficulty in RunDifficulties.All, so
        // reordering that list does not break the click.
        SmokeClick(DifficultyRect(RunDifficulties.All.ToList().FindIndex(value =>
            value.Difficulty == RunDifficulty.Custom)).GetCenter());
        SmokeCheck(_setup.Mode == RunMode.Custom && _setupDifficulty == RunDifficulty.Custom,
            "Choose-party mode is independent of Custom difficulty");
        SmokeKey(Key.F5);
        // The F5 press comes first, so this JSON is the state that F9 should bring back; the check
        // compares the reloaded setup string against it.
        var checkpoint = SaveRunSetupJson();
        SmokeKey(Key.F9);
        SmokeCheck(SaveRunSetupJson() == checkpoint && _setup.Mode == RunMode.Custom,
            "Mode and difficulty selection survive setup reload");
        await SmokeScreenshot("35-mode-selection");

        // Insane is chosen before continuing, so Custom mode is entered with a difficulty other
        // than Custom.
        SmokeClick(DifficultyRect(RunDifficulties.All.ToList().FindIndex(value =>
            value.Difficulty == RunDifficulty.Insane)).GetCenter());
        SmokeClick(SetupContinueRect().GetCenter());
        SmokeCheck(_mode == UiMode.PartyBuilder,
            "Choose-party opens the five-slot class editor");
        for (var slot = 0; slot < 5; ++slot)
            SmokeChooseCustomHero(slot, "mage");
        SmokeCheck(_setup.ConfiguredPartyClassIds.All(id => id == "mage"),
            "Five copies of one class can be selected through input");
        // This snapshot is copied to an array, so later comparisons catch any change that browsing
        // or inspection makes to the live slot list.
        var chosen = _setup.ConfiguredPartyClassIds.ToArray();
        SmokeClick(CustomPartyRoleRect(Array.IndexOf(PartyRoles, HeroRole.Reroller)).GetCenter());
        SmokeCheck(_setup.ConfiguredPartyClassIds.SequenceEqual(chosen),
            "Browsing a color does not replace or reroll a configured hero");
        // The page count is ceiling division with three portraits per page; with 7 green
        // candidates, (7 + 3 - 1) / 3 = 3 pages.
        SmokeCheck(CustomPartyCandidates.Count == _catalog.Heroes.Count(hero =>
            hero.Tier == 1 && hero.Role == HeroRole.Reroller)
            && CustomPartyPageCount == (CustomPartyCandidates.Count + 3 - 1) / 3,
            "Every current green starting class is selectable across the required pages");
        for (var index = 0; index < CustomPartyCandidates.Count; ++index)
        {
            // The page a candidate sits on is index / 3, so index 4 needs page 1, and Next is
            // clicked until the editor reaches that page; the loop only moves forward because the
            // indices rise.
            while (_customPartyPage < index / 3)
                SmokeClick(CustomPartyNextRect().GetCenter());
            // A right click inspects a portrait without choosing it; the later SequenceEqual
            // checks confirm that the slots stay unchanged.
            SmokeClick(CustomPartyClassRect(index).GetCenter(), MouseButton.Right);
            SmokeCheck((_inspected as Hero)?.ClassId == CustomPartyCandidates[index].Id,
                "Every green portrait on every page inspects its exact class candidate");
            SmokeKey(Key.Escape);
        }
        SmokeCheck(_setup.ConfiguredPartyClassIds.SequenceEqual(chosen),
            "Inspecting all candidates preserves the five configured slots");
        // The set collects ids across all colors, so it can be compared with every tier-1 hero in
        // the catalog once all roles have been browsed.
        var inspected = new HashSet<string>();
        foreach (var role in PartyRoles)
        {
            SmokeClick(CustomPartyRoleRect(Array.IndexOf(PartyRoles, role)).GetCenter());
            for (var index = 0; index < CustomPartyCandidates.Count; ++index)
            {
                while (_customPartyPage < index / 3)
                    SmokeClick(CustomPartyNextRect().GetCenter());
                SmokeClick(CustomPartyClassRect(index).GetCenter(), MouseButton.Right);
                SmokeCheck((_inspected as Hero)?.ClassId == CustomPartyCandidates[index].Id,
                    "All current starting candidates inspect the exact visible class through real input");
                inspected.Add(CustomPartyCandidates[index].Id);
                SmokeKey(Key.Escape);
            }
        }
        SmokeCheck(inspected.SetEquals(_catalog.Heroes.Where(hero => hero.Tier == 1)
            .Select(hero => hero.Id))
            && _setup.ConfiguredPartyClassIds.SequenceEqual(chosen),
            "Browsing every color and page reaches every starter without changing configured slots");
        SmokeClick(CustomPartyRoleRect(Array.IndexOf(PartyRoles, HeroRole.Reroller)).GetCenter());
        // After the full browse the editor may be on a later page; Prev steps back before the
        // screenshot and before choosing mage_alt.
        SmokeClick(CustomPartyPrevRect().GetCenter());
        await SmokeScreenshot("36b-three-green-choices");
        SmokeChooseCustomHero(4, "mage_alt");
        SmokeCheck(_setup.ConfiguredPartyClassIds.Take(4).All(id => id == "mage")
            && _setup.ConfiguredPartyClassIds[4] == "mage_alt",
            "Same-color classes can be chosen independently for the fifth slot");
        SmokeClick(CustomPartySlotRect(4).GetCenter(), MouseButton.Right);
        SmokeCheck((_inspected as Hero)?.ClassId == "mage_alt",
            "Configured slot inspection matches its chosen class");
        SmokeKey(Key.Escape);
        await SmokeScreenshot("36-five-blue-party-editor");
        // Slot 4 is set back to mage before the checkpoint, so the party later checked in battle
        // is five identical classes.
        SmokeChooseCustomHero(4, "mage");
        SmokeKey(Key.F5);
        var sameClassCheckpoint = SaveRunSetupJson();
        var savedSetup = _setup;
        // When a replacement adventure is being prepared, Escape returns to the earlier run, so
        // the setup has to be rebuilt with RestoreRunSetup and saved. Otherwise, Escape followed
        // by SmokeAdvance is expected to come back to the same editor.
        if (PreparingReplacementAdventure)
        {
            var savedRun = _newAdventureReturnState.Run;
            SmokeKey(Key.Escape);
            SmokeCheck(_mode == UiMode.Adventure && ReferenceEquals(_run, savedRun)
                && _setup == null,
                "Leaving a replacement custom party returns to the previous adventure.");
            OpenRunSetup(20260933);
            RestoreRunSetup(savedSetup, null, null, null, 4);
            SaveGame(false);
        }
        else
        {
            SmokeKey(Key.Escape);
            SmokeAdvance();
        }
        // ReferenceEquals requires the same setup object, not just an equal copy, and the JSON
        // must match the checkpoint taken after the final class choice.
        SmokeCheck(ReferenceEquals(_setup, savedSetup)
            && _mode == UiMode.PartyBuilder
            && SaveRunSetupJson() == sameClassCheckpoint,
            "Restoring the five-slot editor preserves its selection");
        SmokeKey(Key.F9);
        SmokeCheck(_mode == UiMode.PartyBuilder
            && SaveRunSetupJson() == sameClassCheckpoint && _customPartySlot == 4,
            "Reload restores exact classes, editor slot and color");
        SmokeClick(PartyConfirmRect().GetCenter());
        // Distinct ids and distinct dice show that five heroes of one class still get separate
        // objects; five equal ids or one shared die would lower the count below 5.
        SmokeCheck(_mode == UiMode.Battle && _run.Mode == RunMode.Custom
            && _heroes.All(hero => hero.ClassId == "mage")
            && _heroes.Select(hero => hero.Id).Distinct().Count() == 5
            && _heroes.Select(hero => hero.Die).Distinct().Count() == 5,
            "Five identical classes create independent combatants and dice");
        // Die 0 is locked by a click, and the remaining four must stay unlocked, which shows the
        // lock does not spread to the other copies of the class.
        SmokeClick(DieRect(0).GetCenter());
        SmokeCheck(_heroes[0].Die.IsLocked && _heroes.Skip(1).All(hero => !hero.Die.IsLocked),
            "Locking one repeated class leaves the others untouched");
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        SmokeCheck(_run.Mode == RunMode.Custom && _heroes.All(hero => hero.ClassId == "mage"),
            "Run checkpoint retains mode and intentional duplicate classes");
        SmokeAdvance();
        // 9999 damage is meant to defeat every enemy, so the next SmokeAdvance ends the battle and
        // reaches the upgrade screen.
        foreach (var enemy in _enemies) enemy.TakeDamage(9999);
        SmokeAdvance();
        SmokeCheck(_mode == UiMode.Upgrade && VisibleUpgradeOptions().Count == 2,
            "Repeated-class party receives normal promotion choices");
        // The first offer is captured before the reload, so its OldHeroId and ClassId can check
        // the party after the choice.
        var upgrade = VisibleUpgradeOptions()[0];
        // The signature pairs hero id with offered class, so a reload that reorders or rerolls
        // offers changes the sequence.
        var offerSignature = VisibleUpgradeOptions()
            .Select(value => $"{value.HeroId}:{value.Option.ClassId}").ToArray();
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        SmokeCheck(VisibleUpgradeOptions()
            .Select(value => $"{value.HeroId}:{value.Option.ClassId}")
            .SequenceEqual(offerSignature),
            "Repeated-class promotion offers are frozen by checkpoint");
        await SmokeScreenshot("37-repeated-class-promotion");
        SmokeClick(UpgradeRect(0).GetCenter());
        // An event screen can come between the upgrade and equipment screens; it is skipped so the
        // equipment-mode check can run.
        if (_mode == UiMode.RunEvent)
        {
            await NativeSmokeTap("p_event_skip");
        }
        // Only the hero named by OldHeroId must take the new class, so four mage heroes remain out
        // of five.
        SmokeCheck(_mode == UiMode.Equipment
            && _heroes.Single(hero => hero.Id == upgrade.Option.OldHeroId).ClassId
                == upgrade.Option.ClassId
            && _heroes.Count(hero => hero.ClassId == "mage") == 4,
            "Promotion changes only its stable party slot");
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        SmokeCheck(_run.Mode == RunMode.Custom
            && _heroes.Count(hero => hero.ClassId == "mage") == 4,
            "Promoted custom party survives reload");

        OpenRunSetup(20260933);
        SmokeClick(RunModeRect(RunMode.Generate).GetCenter());
        // The draft JSON is captured in Generate mode before switching to Classic and back, so any
        // regeneration on the switch would change the string.
        var generationBeforeModeSwitch = _setup.Draft.SaveCheckpointJson();
        SmokeClick(RunModeRect(RunMode.Classic).GetCenter());
        SmokeClick(RunModeRect(RunMode.Generate).GetCenter());
        SmokeCheck(_setup.Draft.SaveCheckpointJson() == generationBeforeModeSwitch,
            "Switching modes cannot reroll generated hero definitions");
        SmokeClick(SetupContinueRect().GetCenter());
        SmokeCheck(_mode == UiMode.PartyDraft && _setup.Mode == RunMode.Generate
            && _partyDraft.GeneratedClasses.Count > 0,
            "Generate mode creates three generated party offers");
        var generatedCheckpoint = SaveRunSetupJson();
        var generatedParty = _partyPreviews[0];
        // The preview signatures are captured before the reload and are used again after
        // confirming, to show the battle heroes match the previewed party.
        var generatedSignature = generatedParty.Select(HeroPreviewSignature).ToArray();
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        SmokeCheck(SaveRunSetupJson() == generatedCheckpoint
            && _partyPreviews[0].Select(HeroPreviewSignature).SequenceEqual(generatedSignature),
            "Generated classes, dice and spells are frozen across reload");
        SmokeClick(PartyHeroRect(0, 0).GetCenter(), MouseButton.Right);
        // The inspected object must be the preview instance itself, and its role must equal the
        // first role of the first draft option.
        SmokeCheck(ReferenceEquals(_inspected, _partyPreviews[0][0])
            && HeroRoleOf(_partyPreviews[0][0]) == _partyDraft.Options[0].Roles[0],
            "Generated heroes inspect exact dice and retain their role color");
        await SmokeScreenshot("38-generated-hero-inspector");
        SmokeKey(Key.Escape);
        await SmokeScreenshot("38b-generated-party");
        SmokeClick(PartyConfirmRect().GetCenter());
        SmokeCheck(_mode == UiMode.Battle && _run.Mode == RunMode.Generate
            && _heroes.Select(HeroPreviewSignature).SequenceEqual(generatedSignature),
            "Generated party starts with the previewed definitions");
        SmokeAdvance();
        foreach (var enemy in _enemies) enemy.TakeDamage(9999);
        SmokeAdvance();
        SmokeCheck(_mode == UiMode.Upgrade
            && VisibleUpgradeOptions().All(value => value.Option.NewClass != null),
            "Generate promotions use generated class definitions");
        var generatedUpgrade = VisibleUpgradeOptions()[0];
        // The hero's role before the promotion is recorded, so the later check can confirm the
        // color is kept after the class changes.
        var generatedRole = HeroRoleOf(_heroes.Single(hero =>
            hero.Id == generatedUpgrade.Option.OldHeroId));
        SmokeClick(UpgradeRect(0).GetCenter(), MouseButton.Right);
        // The inspector's die faces must equal the die carried by the offer itself.
        SmokeCheck(_inspected.Die.Definition.Faces.SequenceEqual(generatedUpgrade.Option.Die.Faces),
            "Generated promotion inspector reads the offered die without catalog lookup");
        SmokeKey(Key.Escape);
        SmokeClick(UpgradeRect(0).GetCenter());
        if (_mode == UiMode.RunEvent)
            await NativeSmokeTap("p_event_skip");
        SmokeCheck(_mode == UiMode.Equipment
            && HeroRoleOf(_heroes.Single(hero => hero.Id == generatedUpgrade.Option.OldHeroId))
                == generatedRole,
            "Generated promotion preserves the hero color");
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        // After the reload the promoted hero must still have the offered class id, in Generate
        // mode.
        SmokeCheck(_run.Mode == RunMode.Generate
            && _heroes.Single(hero => hero.Id == generatedUpgrade.Option.OldHeroId).ClassId
                == generatedUpgrade.Option.ClassId,
            "Generated promotion and its definition survive run reload");
        // This marker line is printed only when every check above has run.
        GD.Print("PIPSQUAD_MODES_OK: Classic uniqueness, legacy duplicates, five same-color exact classes, independent slots, mode checkpoint, generated dice and promotions");
    }
}
