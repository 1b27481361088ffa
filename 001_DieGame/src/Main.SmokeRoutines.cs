/*
 * Self-check steps that drive the real game screens with the clicks, taps and keys a player uses,
 * then assert the result through SmokeCheck. The Housecat steps build a custom party of four
 * Housecats and walk one run through battle, optional event, checkpoint reload, reward and
 * preparation. The rule presentations each set up a fixture enemy beside a practice target. Each
 * then proves, by comparing live rule snapshots, that hovering only previews, that a click commits
 * and that undo restores. The archetype checks cover the prototype command-line flag, hero
 * artwork, item name translation and a first promotion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// Steps shared by the self-check routines: the Housecat run, the expanded rule presentations
// and the archetype entry checks.
public partial class Main
{
    // ---- Housecat ---------------------------------------------------------------------------

    /// <summary>Opens the Custom party builder with four Housecats in the first slots.</summary>
    void SmokeOpenHousecatBuilder(bool touch)
    {
        // English is forced before setup, so the later steps run in the same language whatever the
        // player last chose.
        SetLanguage("en", false);
        // The fixed SmokeSeed makes the run set up here the same on every pass.
        OpenRunSetup(SmokeSeed);
        // Press sends each point either as a table tap or as a mouse click, so the same builder
        // path is checked for touch and for desktop input.
        void Press(Vector2 point) { if (touch) SmokeTapTable(point); else SmokeClick(point); }
        Press(RunModeRect(RunMode.Custom).GetCenter());
        Press(SetupContinueRect().GetCenter());
        SmokeCheck(_mode == UiMode.PartyBuilder, "Custom setup opens the party builder.");
        // Each of the four slots is filled through SmokeChooseCustomHero, which checks its own
        // slot afterwards.
        for (int slot = 0; slot < 4; slot++) SmokeChooseCustomHero(slot, "housecat");
    }

    /// <summary>Puts a class into a builder slot through the builder's own slot, colour, page and card clicks.</summary>
    void SmokeChooseCustomHero(int slot, string classId)
    {
        var hero = _catalog.GetHero(classId);
        SmokeClick(CustomPartySlotRect(slot).GetCenter());
        // The role button is picked by the hero role's position in PartyRoles before the candidate
        // list is read.
        SmokeClick(CustomPartyRoleRect(Array.IndexOf(PartyRoles, hero.Role)).GetCenter());
        // Candidates sit three to a page, so the target page is index / 3; index 7, for example,
        // is on page 2, and the loops below click Prev or Next until _customPartyPage equals it.
        int index = CustomPartyCandidates.ToList().FindIndex(candidate => candidate.Id == classId);
        SmokeCheck(index >= 0, "The builder offers " + classId);
        while (_customPartyPage > index / 3) SmokeClick(CustomPartyPrevRect().GetCenter());
        while (_customPartyPage < index / 3) SmokeClick(CustomPartyNextRect().GetCenter());
        SmokeClick(CustomPartyClassRect(index).GetCenter());
        SmokeCheck(_setup.ConfiguredPartyClassIds[slot] == classId, $"Slot {slot} holds {classId}.");
    }

    /// <summary>
    /// Wins by dealing 9999 damage to each enemy directly and letting the dice settle. It then
    /// presses the real End turn button, which finishes an already decided battle instead of
    /// playing an enemy turn.
    /// </summary>
    async Task SmokeHousecatWinBattle()
    {
        foreach (var enemy in _enemies) enemy.TakeDamage(9999);
        SmokeFinishRolling();
        await NativeSmokeTap("p_battle_end");
        SmokeCheck(_mode != UiMode.Battle, "Winning the Housecat battle leaves the table.");
    }

    /// <summary>
    /// A string fingerprint of the visible upgrade offers (key, tier, definition id and name), so
    /// two offer sets can be compared as text; a null definition adds an empty id and name.
    /// </summary>
    string SmokeHousecatOfferSignature() => string.Join("|", VisibleUpgradeOptions()
        .Select(option => $"{option.Item1}:{option.Item2.Tier}:{option.Item2.Definition?.Id}:{option.Item2.Definition?.Name}"));

    async Task SmokeHousecatSkipEvent()
    {
        // The skip button is only pressed when an event is showing; the check afterwards holds
        // either way.
        if (_mode == UiMode.RunEvent) await NativeSmokeTap("p_event_skip");
        SmokeCheck(_mode != UiMode.RunEvent, "The optional event is declined.");
    }

    async Task SmokeHousecatCheckpoint()
    {
        // The run's checkpoint JSON and the UI mode are captured before F5 and F9 save and reload;
        // both must match once the reload has settled.
        string checkpoint = _run.SaveCheckpointJson();
        var mode = _mode;
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        await NativeSmokeSettle();
        SmokeCheck(_mode == mode && _run.SaveCheckpointJson() == checkpoint, "The Housecat run reloads unchanged.");
    }

    async Task SmokeHousecatTakeReward()
    {
        // The reward is selected, stashed and confirmed; RewardHistory must grow by exactly one,
        // so both a double take and a missed take fail.
        int rewards = _run.RewardHistory.Count;
        await AdventureSmokeTap("adventure_reward_select_0");
        await AdventureSmokeTap("adventure_reward_stash");
        await AdventureSmokeTap("adventure_reward_confirm");
        SmokeCheck(_run.RewardHistory.Count == rewards + 1, "The Housecat run takes its reward once.");
    }

    async Task SmokeHousecatContinue()
    {
        // Only the equipment screen needs its Continue pressed; otherwise the run must already be
        // in the next battle or complete.
        if (_mode == UiMode.Equipment) await AdventureSmokeTap("adventure_equipment_continue");
        SmokeCheck(_mode is UiMode.Battle or UiMode.Complete, "Preparation continues to the next battle.");
    }

    // ---- expanded rule presentations --------------------------------------------------------

    /// <summary>
    /// One rule fixture through the real table: hovering a target previews without changing combat,
    /// the click commits, undo restores, and the inspector explains the enemy.
    /// </summary>
    async Task SmokeRulePresentation(string name, Enemy enemy, Face[] faces)
    {
        // The fixture is the given enemy plus a 10-health practice target whose die only shows a
        // blank face, against one hero die made of the given faces.
        SmokeKeywordBattle([enemy, new Enemy(name + "_witness", "Practice target", 10, SmokeDie(name + "_witness", FaceKind.Blank, 0))], [faces]);
        SmokeAdvance();
        await NativeSmokeSettle();
        // The snapshot lists live statuses only, not forecast values, so any preview that changed
        // the rules state would alter it.
        string before = RulePresentationSnapshot();
        // The preview, commit and undo part runs only when the scripted chooser picks die 0; the
        // inspector part below runs either way.
        if (TrailerChooseAction(_battle) is { die: 0 } action)
        {
            SmokeClick(DieRect(0).GetCenter());
            SmokeMove(SmokeTargetRect(action.target).GetCenter());
            SmokeCheck(RulePresentationSnapshot() == before, name + ": hovering a target only previews.");
            SmokeClick(SmokeTargetRect(action.target).GetCenter());
            // The first hero's die being marked used shows that the click committed the previewed
            // action.
            SmokeCheck(_battle.IsDieUsed(_heroes[0].Id), name + ": the click commits the previewed action.");
            SmokeUndoLastAction();
            SmokeCheck(RulePresentationSnapshot() == before, name + ": undo restores the fixture.");
        }
        // The inspector is opened directly on the fixture enemy, and its detail text must not be
        // blank.
        ShowNativeInspector(enemy);
        await NativeSmokeSettle();
        SmokeCheck(!string.IsNullOrWhiteSpace(_nativeDetailText), name + ": the inspector explains the enemy's rules.");
        await SmokeScreenshot("rules-" + name);
        CloseNativeOverlay();
    }

    /// <summary>
    /// Every rule enemy has 20 health, a die of attack faces worth 2 and the given rules as its
    /// only traits.
    /// </summary>
    Enemy SmokeRuleEnemy(string name, EnemyRules rules) =>
        new(name, "Rule " + name, 20, SmokeDie(name, FaceKind.Attack, 2), new EnemyTraits(rules: rules));

    Task SmokeSourceRulesPresentation() => SmokeRulePresentation("source-rules",
        SmokeRuleEnemy("source_rules", new EnemyRules { Auras = [new AuraRule(AuraKind.SourceDamage, AuraFaction.All, 1)] }),
        KeywordFaces(FaceKind.Attack, 2));

    Task SmokeSourceFacePresentation() => SmokeRulePresentation("source-face",
        SmokeRuleEnemy("source_face", new EnemyRules { Auras = [new AuraRule(AuraKind.Technique, AuraFaction.All, 1)] }),
        KeywordFaces(FaceKind.Attack, 2));

    Task SmokeReflectionOpportunityPresentation() => SmokeRulePresentation("reflection-opportunity",
        SmokeRuleEnemy("reflection", new EnemyRules { Armor = 1, HealthCells = [new HealthCellRule(8, HealthCellKind.Shatter, 1)] }),
        KeywordFaces(FaceKind.Attack, 3));

    async Task SmokeMandatoryRuleDriver()
    {
        // After the presentation only the first hero must be listed as mandatory; one tactical
        // turn must then empty the list.
        await SmokeRulePresentation("mandatory", SmokeRuleEnemy("mandatory", new EnemyRules()), KeywordFaces(FaceKind.Attack, 2, "mandatory"));
        SmokeCheck(_battle.GetMandatoryHeroIds().SequenceEqual(new[] { _heroes[0].Id }), "A mandatory face requires its hero's action.");
        SmokeTacticalTurn();
        SmokeCheck(_battle.GetMandatoryHeroIds().Count == 0, "Desktop input resolves the mandatory action.");
    }

    Task SmokePossessedResourceInput() => SmokeRulePresentation("possessed",
        SmokeRuleEnemy("possessed", new EnemyRules()), KeywordFaces(FaceKind.Mana, 2, "possessed"));

    /// <summary>
    /// Six faces each deal 2 damage and apply weaken 2, so every possible roll carries the weaken
    /// effect.
    /// </summary>
    Task SmokeWeakenDurationPresentation() => SmokeRulePresentation("weaken",
        SmokeRuleEnemy("weaken", new EnemyRules()),
        Enumerable.Range(0, 6).Select(side => new Face("weaken_" + side, FaceKind.Attack, 2, ["weaken"], TargetShape.Single,
            [new ActionEffect(EffectKind.Damage, 2), new ActionEffect(EffectKind.Weaken, 2)])).ToArray());

    Task SmokeForecastIntentReassignment() => SmokeRulePresentation("intent-reassignment",
        SmokeRuleEnemy("intent", new EnemyRules { ExecutionHitThreshold = 5 }), KeywordFaces(FaceKind.Shield, 3));

    Task SmokeSummonFrontierDriver() => SmokeRulePresentation("summon-frontier",
        SmokeRuleEnemy("summoner", new EnemyRules { HealthCells = [new HealthCellRule(8, kind: HealthCellKind.SpawnCells, summonRule: "monster_04")] }),
        KeywordFaces(FaceKind.Attack, 3));

    // ---- archetype entry checks -------------------------------------------------------------

    /// <summary>The --archetype-prototype entry: no flag leaves the editor closed; a flag always opens it; a bad path is reported there.</summary>
    async Task SmokeArchetypePrototypeEntry()
    {
        // With no arguments no editor opens; both flag forms are tried below, the value as the
        // next argument and the "=value" form.
        SmokeCheck(!OpenArchetypePrototypeFromArguments(Array.Empty<string>()), "Without the flag no prototype opens.");
        string draft = ProjectSettings.GlobalizePath("user://smoke-prototype.json");
        // A real draft is written from the example JSON, so the first flagged call has a readable
        // file to open.
        File.WriteAllText(draft, TextMod.ExampleJson());
        SmokeCheck(OpenArchetypePrototypeFromArguments(new[] { ArchetypePrototypeArgument, draft }), "A prototype file opens in the editor.");
        await NativeSmokeSettle();
        // The ".missing" suffix names a file that does not exist; the call must still report the
        // editor open and show the translated read-failure label.
        SmokeCheck(OpenArchetypePrototypeFromArguments(new[] { ArchetypePrototypeArgument + "=" + draft + ".missing" }), "A wrong path is still handled by the editor.");
        await NativeSmokeSettle();
        SmokeCheck(NativeSmokeDescendants(this).OfType<Label>().Any(label => label.IsVisibleInTree() && label.Text.Contains(UiText("Could not read the draft file."))),
            "The editor reports a prototype path it cannot read.");
        // The draft is removed and the menu restored, so later checks find neither the file nor
        // the editor.
        File.Delete(draft);
        ReturnToMenu();
    }

    async Task SmokeArchetypeArtwork()
    {
        SmokeArchetypeBattle();
        await NativeSmokeSettle();
        foreach (var hero in _heroes)
            SmokeCheck(GD.Load<Texture2D>($"res://art/heroes/{hero.ClassId}.png") is { } art && art.GetWidth() > 0, "Archetype hero artwork loads: " + hero.ClassId);
    }

    async Task SmokeArchetypeItemLocales()
    {
        // A freshly loaded default catalog is used, and only items with a description are checked.
        var catalog = ContentCatalog.LoadDefault();
        foreach (string code in new[] { "zh-CN", "en" })
        {
            // Chinese is tried first and English last, so the game is left in English.
            SetLanguage(code, false);
            await NativeSmokeSettle();
            // In Chinese, a name that still matches SmokeEnglishWord counts as untranslated; in
            // English every name passes.
            foreach (var item in catalog.Items.Where(item => item.Description != null))
                SmokeCheck(code == "en" || !SmokeEnglishWord.IsMatch(UiText(item.Name)), $"Item name is translated ({code}): {item.Id}");
        }
    }

    async Task SmokeArchetypeNativePromotion()
    {
        // The table is set up, every enemy takes 9999 damage and the real End turn button finishes
        // the won battle.
        SetupTableSmoke(5);
        foreach (var enemy in _enemies) enemy.TakeDamage(9999);
        SmokeFinishRolling();
        await NativeSmokeTap("p_battle_end");
        SmokeCheck(_mode == UiMode.Upgrade && VisibleUpgradeOptions().Count > 0, "A won first battle offers native promotion cards.");
        // Confirm is pressed only if selecting left the upgrade screen open; in both cases
        // UpgradeHistory must grow by exactly one.
        int promoted = _run.UpgradeHistory.Count;
        await AdventureSmokeTap("adventure_upgrade_select_0");
        if (_mode == UiMode.Upgrade) await AdventureSmokeTap("adventure_upgrade_confirm");
        SmokeCheck(_run.UpgradeHistory.Count == promoted + 1, "The native promotion applies once.");
        ReturnToMenu();
    }
}
