using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Random;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// Battle and run fixtures of the self-checks, and the smaller checks the routines share.
public partial class Main
{
    static readonly string[] SmokeHeroClasses = { "warrior", "rogue", "cleric", "mage", "ranger" };
    const int SmokeSeed = 20261008;
    static readonly string[] TableSmokeClasses = { "warrior", "knight", "cleric", "mage", "trickster" };
    // Seeds whose opening rolls give the faces the dice-table checks act with (the raid's first hero lives through two enemy turns).
    const int TableSmokeSeed = 20261930;
    const int RaidSmokeSeed = 20261017;

    /// <summary>
    /// A practice battle against the given enemies: hero i rolls heroFaces[i] (the others keep their
    /// class dice); heroHealth, when given, is each hero's starting health.
    /// </summary>
    void SmokeKeywordBattle(IEnumerable<Enemy> enemies, IEnumerable<Face[]> heroFaces, string[] classIds = null, int? heroHealth = null)
    {
        _catalog = ContentCatalog.LoadDefault();
        _heroes.Clear();
        var ids = classIds ?? SmokeHeroClasses;
        var faces = heroFaces.ToArray();
        for (int index = 0; index < ids.Length; index++)
        {
            var hero = _catalog.GetHero(ids[index]).CreateHero($"keyword_{index}");
            if (index < faces.Length)
                hero.Die.ReplaceDefinition(new DieDefinition($"keyword_die_{index}", faces[index]));
            if (heroHealth is int health && hero.Health > health) hero.TakeDamage(hero.Health - health);
            else if (heroHealth is int raised) { hero.MaxHealth = Math.Max(hero.MaxHealth, raised); hero.Health = raised; }
            _heroes.Add(hero);
        }
        _run = new RunState(762047, _heroes, _catalog, RunSetup.NodeCount, null, RunMode.Practice);
        _battle = new CombatEngine(_heroes, enemies.ToArray(), new SeededRandomSource(762047), 2);
        _enemies.Clear();
        _enemies.AddRange(_battle.Enemies);
        _mode = UiMode.Battle;
        _enemyPage = 0;
        ResetTacticalUi(false);
        _battle.StartRound();
        SmokeFinishRolling();
        RefreshForecast();
        RequestNativeRefresh();
    }

    /// <summary>A fresh first battle of an ordinary adventure with count heroes (the table party of five, or a ten-hero raid), entered the normal way.</summary>
    void SetupTableSmoke(int count)
    {
        _catalog = ContentCatalog.LoadDefault();
        var setup = RunSetup.Create(count > 5 ? RaidSmokeSeed : TableSmokeSeed, _catalog);
        setup.ChooseMode(count > 5 ? RunMode.Raid : RunMode.Classic);
        setup.ChooseDifficulty(RunDifficulty.Normal);
        setup.ChooseParty(0);
        // The table's checks act with an attacker, a shield die, a mana die and a pip (extra reroll) die.
        _run = count > 5 ? setup.CreateRun(_catalog)
            : new RunState(TableSmokeSeed, TableSmokeClasses.Select((id, slot) => _catalog.GetHero(id).CreateHero("hero_" + slot)).ToList(), _catalog, RunSetup.NodeCount);
        SmokeAttachRun(_run);
        SmokeCheck(_heroes.Count == count, $"The table fixture has {count} heroes.");
        ResetTacticalUi(false);
        if (_run.AwaitingPreparation) _run.FinishPreparation();
        StartEncounter();
    }

    /// <summary>A run whose current node offers an event of this kind, under the given modifiers.</summary>
    RunState SmokeEventFixture(RunEventKind kind, RunModifiers effects = null)
    {
        var catalog = ContentCatalog.LoadDefault();
        for (int seed = SmokeSeed; seed < SmokeSeed + 200; seed++)
        {
            var setup = RunSetup.Create(seed, catalog);
            setup.ChooseMode(RunMode.Classic);
            setup.ChooseDifficulty(effects?.Difficulty ?? RunDifficulty.Normal);
            setup.ChooseParty(0);
            foreach (var modifier in effects?.Entries ?? []) setup.ToggleModifier(modifier.Id);
            var run = setup.CreateRun(catalog);
            // Wins battles until the adventure offers the wanted event.
            for (int node = 0; node < 19 && !run.IsComplete; node++)
            {
                run.CompleteBattle(true);
                while (run.AwaitingUpgrade) run.SkipUpgrade(run.PendingUpgradeHeroIds[0]);
                if (run.AwaitingReward) run.ChooseReward(run.CurrentRewards[0].Id);
                if (run.AwaitingEvent && run.CurrentEvent.Kind == kind) return run;
                if (run.AwaitingEvent) run.SkipEvent();
                if (run.AwaitingPreparation) run.FinishPreparation();
            }
        }
        throw new SmokeCheckException("No seeded adventure offers a " + kind + " event.");
    }

    /// <summary>Makes a fixture's run the live one: its catalog and party, with no setup or paused screen left.</summary>
    void SmokeAttachRun(RunState run)
    {
        _run = run;
        _catalog = run.Catalog;
        _setup = null;
        _partyDraft = null;
        _resumeMode = null;
        _heroes.Clear();
        _heroes.AddRange(run.Heroes);
    }

    /// <summary>Makes a fixture run the live adventure, on the screen it is waiting on.</summary>
    void SmokeLoadEventFixture(RunState run)
    {
        SmokeAttachRun(run);
        ResetTacticalUi(false);
        OpenRunProgression();
        SmokeCheck(_mode == UiMode.RunEvent, "The event fixture opens on its offer.");
    }

    /// <summary>How good a forecast is for the party: living heroes' health and shield against the enemies' health.</summary>
    double SmokeForecastScore(CombatForecast forecast)
    {
        var heroes = _heroes.Select(hero => hero.Id).ToHashSet();
        double score = 0;
        foreach (var (id, unit) in forecast.AfterEnemyTurn)
        {
            if (heroes.Contains(id)) score += unit.IsAlive ? 20 + unit.Health + unit.Shield * .5 : 0;
            else score -= unit.IsAlive ? 30 + unit.Health : 0;
        }
        return score;
    }

    /// <summary>A preview's gain: every numeric After… value less its Before… value (lists count their entries).</summary>
    static double SmokeBuildGain(object preview)
    {
        if (preview == null) return 0;
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(preview, preview.GetType()));
        if (document.RootElement.ValueKind != JsonValueKind.Object) return 0;
        double Value(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.Array => element.GetArrayLength(),
            JsonValueKind.True => 1,
            _ => 0
        };
        var properties = document.RootElement.EnumerateObject().ToDictionary(property => property.Name, property => property.Value);
        return properties.Where(pair => pair.Key.StartsWith("After", StringComparison.Ordinal)
                && properties.ContainsKey("Before" + pair.Key[5..]))
            .Sum(pair => Value(pair.Value) - Value(properties["Before" + pair.Key[5..]]));
    }

    /// <summary>The best die action for the party by forecast, or null when no die has a legal target.</summary>
    (int die, string spell, string tactic, string target)? TrailerChooseAction(CombatEngine battle)
    {
        double baseline = SmokeForecastScore(battle.PreviewTurn());
        (int die, string spell, string tactic, string target)? best = null, bestAttack = null;
        double bestGain = double.MinValue, bestAttackGain = double.MinValue;
        var mandatory = battle.GetMandatoryHeroIds();
        for (int index = 0; index < _heroes.Count; index++)
        {
            var hero = _heroes[index];
            if (!hero.IsAlive || battle.IsDieUsed(hero.Id) || battle.GetFaceUnavailableReason(hero.Id) != null) continue;
            if (mandatory.Count > 0 && !mandatory.Contains(hero.Id)) continue;
            foreach (var target in battle.GetValidTargetIds(hero.Id))
            {
                double gain = SmokeForecastScore(battle.PreviewTurnAfterFace(hero.Id, target)) - baseline;
                if (gain > bestGain) { bestGain = gain; best = (index, null, null, target); }
                if (gain > bestAttackGain && hero.Die.CurrentFace.Kind == FaceKind.Attack && battle.Enemies.Any(enemy => enemy.Id == target))
                { bestAttackGain = gain; bestAttack = (index, null, null, target); }
            }
        }
        // An attack that only looks worse for a turn (it splits a monster) still wears the
        // enemy down, so it is taken before a turn is passed with it unused.
        return mandatory.Count > 0 || bestGain > 0 ? best : bestAttack;
    }

    Rect2 SmokeTargetRect(string targetId)
    {
        int hero = _heroes.FindIndex(unit => unit.Id == targetId);
        return hero >= 0 ? HeroTargetRect(hero) : EnemyRect(_enemies.FindIndex(enemy => enemy.Id == targetId));
    }

    /// <summary>Desktop input for the required actions of a turn (or its single best action): click the die, then its target.</summary>
    void SmokeTacticalTurn()
    {
        for (int step = 0; step < 10; step++)
        {
            bool required = _battle.GetMandatoryHeroIds().Count > 0;
            if (step > 0 && !required) return;
            if (TrailerChooseAction(_battle) is not { } action) return;
            SmokeClick(DieRect(action.die).GetCenter());
            SmokeClick(SmokeTargetRect(action.target).GetCenter());
            if (!required) return;
        }
    }

    /// <summary>The same turn through finger taps on the native table.</summary>
    async Task NativeSmokeTacticalTurn()
    {
        for (int step = 0; step < 10; step++)
        {
            bool required = _battle.GetMandatoryHeroIds().Count > 0;
            if (step > 0 && !required) return;
            if (TrailerChooseAction(_battle) is not { } action) return;
            foreach (var point in new[] { DieRect(action.die).GetCenter(), SmokeTargetRect(action.target).GetCenter() })
            {
                NativeSmokeTouch(CanvasToViewport(point), true, 0);
                NativeSmokeTouch(CanvasToViewport(point), false, 0);
                await NativeSmokeSettle();
            }
            if (!required) return;
        }
    }

    /// <summary>The tactics and dice the archetype snapshots compare.</summary>
    string SmokeTacticSnapshot() => JsonSerializer.Serialize(_heroes.Select(hero => new
    {
        hero.Id,
        tactic = hero.Tactic?.Id,
        face = hero.Die.CurrentFaceIndex,
        locked = hero.Die.IsLocked,
        used = _battle?.IsDieUsed(hero.Id)
    }));

    // ---- table checks -----------------------------------------------------------------------

    void SmokeDiceBattleEntry()
    {
        ReturnToMenu();
        SmokeCheck(_mode != UiMode.Battle && !_diceTray.IsAnimating, "No dice are thrown outside a battle.");
    }

    void SmokeDiceOwnership()
    {
        SmokeCheck(_diceTray.BodyCount == _heroes.Count, "The tray holds one die per hero.");
        for (int index = 0; index < _heroes.Count; index++)
            SmokeCheck(_diceTray.GetDieState(index).Id == _heroes[index].Id, "Each tray die belongs to the hero in its column: " + _heroes[index].Id);
    }

    async Task SmokeDiceLanding()
    {
        await SettleTable();
        for (int index = 0; index < _heroes.Count; index++)
            SmokeCheck(_diceTray.UpFace(index) == _heroes[index].Die.CurrentFaceIndex, "A landed die shows its rolled face: " + _heroes[index].Id);
    }

    async Task SmokeEnemyIntentLinks()
    {
        await NativeSmokeSettle();
        var heroes = _heroes.Select(hero => hero.Id).ToHashSet();
        foreach (var enemy in _enemies.Where(enemy => enemy.IsAlive))
            SmokeCheck(_battle.GetIntentTargetIds(enemy.Id).All(heroes.Contains), "An enemy's intent links only to heroes: " + enemy.Id);
    }

    void SmokeBattleAbilityGeometry()
    {
        var viewport = GetViewport().GetVisibleRect();
        SmokeCheck(viewport.Encloses(TableAbilitiesRect()) && !TableAbilitiesRect().Intersects(DiceTrayRect(), false),
            "The abilities panel lies on screen and clear of the dice tray.");
    }

    // ---- localization and checkpoints -------------------------------------------------------

    static readonly Regex SmokeEnglishWord = new("[A-Za-z]{3,}", RegexOptions.Compiled);

    /// <summary>Visible texts below a node that still hold English words (Chinese pages only).</summary>
    IEnumerable<string> SmokeUntranslated(Node root) => NativeSmokeDescendants(root)
        .Where(node => node is Control control && control.IsVisibleInTree())
        .Select(node => node switch { Label label => label.Text, Button button => button.Text, _ => "" })
        .Where(text => _language != "en" && SmokeEnglishWord.IsMatch(text ?? ""));

    async Task SmokeDemoLocalizedPage(string name, HashSet<string> missing)
    {
        await NativeSmokeSettle();
        foreach (string text in SmokeUntranslated(this)) missing.Add(name + ": " + text);
        await SmokeScreenshot("demo-" + name);
    }

    async Task SmokeDemoFixedPartyPage()
    {
        await NativeSmokeSettle();
        var buttons = NativeSmokeDescendants(_adventureRoot).OfType<Button>().Where(button => button.IsVisibleInTree()).ToList();
        SmokeCheck(Enumerable.Range(0, 5).All(slot => buttons.Any(button => button.Name == "adventure_party_hero_0_" + slot))
                && !buttons.Any(button => button.Name == "adventure_party_select_1"),
            "The demo party page shows its one fixed squad of five.");
    }

    static void SmokeLocalizationRegistry()
    {
        var codes = Languages.Locales.Select(locale => locale.Code).ToList();
        SmokeCheck(codes.Contains("en") && codes.Contains("zh-CN") && codes.Distinct().Count() == codes.Count
                && codes.Contains(Languages.DefaultLocale),
            "The locale registry lists English and Simplified Chinese once each, with its default among them.");
    }

    void SmokeTranslatedRules(Combatant unit)
    {
        ShowNativeInspector(unit);
        SmokeCheck(_nativeDetailText != null && !SmokeEnglishWord.IsMatch(_nativeDetailText), "Rule text is translated: " + unit.Id);
        CloseNativeOverlay();
    }

    async Task SmokeChinesePartyImport(ContentCatalog catalog)
    {
        OpenRunSetup(SmokeSeed);
        await NativeSmokeSettle();
        var untranslated = SmokeUntranslated(_adventureRoot).ToArray();
        SmokeCheck(untranslated.Length == 0 && catalog.Heroes.Count > 0, "The Chinese setup and party pages are translated: " + string.Join(" | ", untranslated));
        ReturnToMenu();
    }

    async Task SmokeChineseProgression()
    {
        SetupTableSmoke(5);
        foreach (var enemy in _enemies) enemy.TakeDamage(9999);
        SmokeFinishRolling();
        await NativeSmokeTap("p_battle_end");
        SmokeCheck(_mode is UiMode.Upgrade or UiMode.Reward, "A Chinese victory opens its growth choice.");
        var untranslated = SmokeUntranslated(_adventureRoot).ToArray();
        SmokeCheck(untranslated.Length == 0, "Chinese growth pages are translated: " + string.Join(" | ", untranslated));
        ReturnToMenu();
    }

    void SmokeCheckpointStorage()
    {
        string path = ProjectSettings.GlobalizePath("user://smoke-checkpoint.json");
        string json = _run.SaveCheckpointJson();
        var catalog = ContentCatalog.LoadDefault();
        CheckpointStorage.Write(path, json, value => ValidateCheckpointJson(value, catalog));
        CheckpointStorage.Write(path, json, value => ValidateCheckpointJson(value, catalog));
        SmokeCheck(File.Exists(path) && File.Exists(path + ".bak")
                && RunState.LoadCheckpointJson(File.ReadAllText(path), catalog).Seed == _run.Seed,
            "Checkpoint storage writes a loadable save and keeps a backup.");
        File.Delete(path);
        File.Delete(path + ".bak");
    }

    void SmokeEndAdventureAttach(RunState run, CombatEngine preview)
    {
        SmokeAttachRun(run);
        _battle = preview;
        _enemies.Clear();
        _enemies.AddRange(preview.Enemies);
        _mode = UiMode.Battle;
        _enemyPage = 0;
        ResetTacticalUi(false);
        // The table opens as a battle command does: sized tray, the opening roll, the forecast.
        AfterBattleCommand(true);
        SaveGame(false);
        SmokeCheck(ReferenceEquals(_battle, preview) && _heroes.Count == run.Heroes.Count, "The layout fixture is attached as the live battle.");
    }

    void SmokeRequireArchetypeAudioCleared<T>(T before, string source)
    {
        SmokeCheck(before != null && _archetypeFeedback.Count == 0
                && _archetypeVoices.All(voice => !_sfxPlayers[voice.Item1].Playing),
            source + " clears pending archetype feedback and its voices.");
    }

    sealed partial class SmokeCanvas : Node2D
    {
        public Action<CanvasItem> Paint;
        public override void _Draw() => Paint?.Invoke(this);
    }

    /// <summary>Runs a drawing call on a scratch canvas and returns the materials it drew (the drawing code adds them to _bossStudyDrawnAssets).</summary>
    async Task<HashSet<string>> SmokeBossVisualDraw(Action<CanvasItem> draw)
    {
        _bossStudyDrawnAssets.Clear();
        var canvas = new SmokeCanvas { Name = "smoke_draw", Paint = draw };
        AddChild(canvas);
        canvas.QueueRedraw();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        RenderingServer.ForceDraw(false);
        canvas.QueueFree();
        return new HashSet<string>(_bossStudyDrawnAssets);
    }
}
