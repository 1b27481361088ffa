/*
 * UI tests that run the game's Main node under the test host and drive it as a player would: input
 * events are pushed into the viewport at the centres of named buttons or table rectangles, with
 * frames stepped between them. Main's private fields and methods are reached by reflection to read
 * the mode, run and combatants and to call layout and smoke routines. Each test gets its own user
 * folder through DIE_USER_DIR, and most end by asserting the host logged no errors.
 */
using System.Reflection;
using Die.Game;
using Godot;
using Godot.StandIn;
using Xunit;

namespace Die.Game.Tests;

// Main in the stand-in's tree, driven through its native buttons and canvas taps.
public class MainTests : IDisposable
{
	/// <summary>
	/// xUnit creates a new instance for each test, so every test gets its own folder; Dispose
	/// clears the variable rather than restoring it and ignores an IOException when deleting.
	/// </summary>
	readonly string _userDir = Path.Combine(Path.GetTempPath(), "die-main-tests-" + Guid.NewGuid().ToString("N"));
	Main _main;

	public MainTests() { Directory.CreateDirectory(_userDir); System.Environment.SetEnvironmentVariable("DIE_USER_DIR", _userDir); }
	public void Dispose() { System.Environment.SetEnvironmentVariable("DIE_USER_DIR", null); try { Directory.Delete(_userDir, true); } catch (IOException) { } }

	/// <summary>
	/// Five frames let the new Main build its first screen before any lookup.
	/// </summary>
	void Start(params string[] userArgs) { _main = new Main(); Host.Start(_main, null, userArgs); Frames(5); }
	static void Frames(int count) { for (int i = 0; i < count; i++) Host.Step(); }
	/// <summary>
	/// Reads a non-public field by name; a missing name ends in a NullReferenceException, and
	/// value-type fields are unboxed into T.
	/// </summary>
	T Field<T>(string name) => (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.GetValue(_main)!;
	/// <summary>
	/// Invokes a non-public instance method, or a property getter by its get_ name, passing args in
	/// order.
	/// </summary>
	T Call<T>(string name, params object[] args) => (T)typeof(Main).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_main, args)!;
	UiMode Mode => Field<UiMode>("_mode");
	/// <summary>
	/// Only buttons visible in the tree count, so a hidden button of that name gives null.
	/// </summary>
	Button Button(string name) => Descendants(_main).OfType<Button>().FirstOrDefault(button => button.Name == name && button.IsVisibleInTree());
	/// <summary>
	/// Pre-order walk: each child comes before its own descendants.
	/// </summary>
	static IEnumerable<Node> Descendants(Node node) => node.GetChildren().SelectMany(child => Descendants(child).Prepend(child));

	/// <summary>
	/// Press and release arrive on separate frames, then three more frames let the click's effects
	/// settle.
	/// </summary>
	void TapAt(Vector2 point)
	{
		_main.GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = point });
		Frames(1);
		_main.GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = point });
		Frames(3);
	}
	/// <summary>
	/// Tapping the button's centre sends the click through hit testing as a player's would; the two
	/// frames first let a freshly shown page lay out.
	/// </summary>
	void Tap(string name)
	{
		Frames(2);
		var button = Button(name);
		Assert.NotNull(button);
		TapAt(button.GetGlobalRect().GetCenter());
	}
	void StartAdventure()
	{
		Tap("menu_primary");
		Tap("adventure_mode_" + (int)Die.Core.Run.RunMode.Classic);
		Tap("adventure_setup_continue");
		Tap("adventure_party_confirm");
		// Up to 600 frames are allowed for the switch to battle mode.
		for (int frame = 0; frame < 600 && Mode != UiMode.Battle; frame++) Frames(1);
	}

	/// <summary>Wins each battle at once, skips promotions and events, gives each reward's first item to the stash (or a hero's button) until done.</summary>
	void PlayUntil(Func<bool> done, string rewardTo = "adventure_reward_stash")
	{
		// At most 200 steps; a battle is won by dealing 9999 damage to every enemy before ending
		// the turn, and 30 frames follow each step.
		for (int step = 0; step < 200 && !done(); step++)
		{
			if (Mode == UiMode.Battle)
			{
				foreach (var enemy in Field<List<Die.Core.Combat.Enemy>>("_enemies")) enemy.TakeDamage(9999);
				Tap("p_battle_end");
			}
			else if (Mode == UiMode.Upgrade) Tap("adventure_upgrade_skip");
			else if (Mode == UiMode.Reward) { Tap("adventure_reward_select_0"); Tap(rewardTo); Tap("adventure_reward_confirm"); }
			else if (Mode == UiMode.RunEvent) Tap("p_event_skip");
			else if (Mode == UiMode.Equipment) Tap("adventure_equipment_continue");
			Frames(30);
		}
	}

	[Fact]
	public void TheStartShowsTheMenu()
	{
		Start();
		Assert.Equal(UiMode.Menu, Mode);
		Assert.Equal("Start run", Button("menu_primary")?.Text);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void ANewAdventureReachesItsFirstBattle()
	{
		Start();
		StartAdventure();
		Assert.Equal(UiMode.Battle, Mode);
		Assert.NotNull(Button("p_battle_end"));
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void ABattleIsPlayedToVictoryThroughTheUi()
	{
		Start();
		StartAdventure();
		var run = Field<Die.Core.Run.RunState>("_run");
		int node = run.CurrentNodeIndex;
		// Up to 40 turns: each hero's die is tapped, then the first living enemy, then the hero's
		// own target area, so both kinds of target are tried.
		for (int turn = 0; turn < 40 && Mode == UiMode.Battle; turn++)
		{
			var heroes = Field<List<Die.Core.Combat.Hero>>("_heroes");
			var enemies = Field<List<Die.Core.Combat.Enemy>>("_enemies");
			for (int hero = 0; hero < heroes.Count && Mode == UiMode.Battle; hero++)
			{
				int enemy = enemies.FindIndex(unit => unit.IsAlive);
				if (enemy < 0) break;
				TapAt(Call<Rect2>("DieRect", hero).GetCenter());
				TapAt(Call<Rect2>("EnemyRect", enemy).GetCenter());
				TapAt(Call<Rect2>("HeroTargetRect", hero).GetCenter());
				// A tap that selects nothing inspects the unit instead.
				if (Button("p_overlay_close") != null) Tap("p_overlay_close");
			}
			if (Mode == UiMode.Battle && Button("p_battle_end") is { Disabled: false }) Tap("p_battle_end");
			// After ending the turn, the test waits up to 300 frames for the enemy turn's
			// presentation to finish.
			for (int frame = 0; frame < 300 && Field<bool>("_enemyTurnPresentationPending"); frame++) Frames(1);
			Frames(5);
		}
		Assert.NotEqual(UiMode.Defeat, Mode);
		// A win either advances the node or stops on a camp page.
		Assert.True(run.CurrentNodeIndex > node || Mode is UiMode.Upgrade or UiMode.Reward or UiMode.RunEvent or UiMode.Equipment);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void AModifierChosenInTheSetupIsCarriedByTheRun()
	{
		Start();
		Tap("menu_primary");
		// Toggling the fangs modifier in setup must leave it as the run's only modifier.
		Tap("adventure_modifier_toggle_fangs");
		Tap("adventure_setup_continue");
		Tap("adventure_party_confirm");
		Assert.Equal(["fangs"], Field<Die.Core.Run.RunState>("_run").Modifiers.Entries.Select(entry => entry.Id));
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void ARewardForAHeroWithFullSlotsIsRefusedAndCanGoToTheStash()
	{
		Start();
		StartAdventure();
		var run = Field<Die.Core.Run.RunState>("_run");
		// Rewards go to hero 0 until its slots are full; the next reward for it must then be
		// refused with a status message and accepted into the stash.
		PlayUntil(() => Mode == UiMode.Reward && run.GetHeroItems(run.Heroes[0].Id).Count == run.EquipmentSlotLimit, "adventure_reward_hero_0");
		Tap("adventure_reward_select_0");
		Tap("adventure_reward_hero_0");
		Tap("adventure_reward_confirm");
		Assert.Equal(UiMode.Reward, Mode);
		Assert.Contains(Descendants(_main).OfType<Label>(), label => label.Name == "adventure_status" && label.Text == "The hero's equipment slots are full.");
		Tap("adventure_reward_stash");
		Tap("adventure_reward_confirm");
		Assert.NotEqual(UiMode.Reward, Mode);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void TheRewardPageComparesTheChosenHeroAndConfirmGivesTheItem()
	{
		Start();
		StartAdventure();
		var run = Field<Die.Core.Run.RunState>("_run");
		PlayUntil(() => Mode == UiMode.Reward);
		int mage = run.Heroes.ToList().FindIndex(hero => hero.ClassId == "mage");
		// Picks iron_ring from the offered rewards and the first mage; the preview must show max
		// health going from 4 to 6.
		Tap("adventure_reward_select_" + run.CurrentRewards.ToList().FindIndex(item => item.Id == "iron_ring"));
		Tap("adventure_reward_hero_" + mage);
		Frames(2);
		Assert.Contains(Descendants(_main).OfType<Label>(), label => label.Name == "adventure_reward_preview" && label.Text.Contains("MAX HP 4>6"));
		Tap("adventure_reward_confirm");
		Assert.Equal(["iron_ring"], run.GetHeroItems(run.Heroes[mage].Id).Select(item => item.Id));
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void AReplacedAdventureIsEndedAndALostOneIsADefeat()
	{
		Start();
		StartAdventure();
		string replaced = Field<Die.Core.Run.RunState>("_run").HistoryRunId;
		// Starting a new adventure from the header menu replaces the current run, whose history
		// entry must become Ended; losing the new one makes its entry Defeat.
		Tap("p_header_menu");
		Tap("menu_new");
		Tap("adventure_setup_continue");
		Tap("adventure_party_confirm");
		for (int frame = 0; frame < 600 && Mode != UiMode.Battle; frame++) Frames(1);
		foreach (var hero in Field<List<Die.Core.Combat.Hero>>("_heroes")) hero.TakeDamage(9999);
		Tap("p_battle_end");
		Frames(30);
		Assert.Equal(UiMode.Defeat, Mode);
		var history = Field<Die.Core.Run.RunHistory>("_runHistory").Entries;
		Assert.Equal(Die.Core.Run.RunHistoryOutcome.Ended, history.Single(entry => entry.Id == replaced).Outcome);
		Assert.Equal(Die.Core.Run.RunHistoryOutcome.Defeat, history.Single(entry => entry.Id == Field<Die.Core.Run.RunState>("_run").HistoryRunId).Outcome);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void TheVictoryPageSaysTheTeamIsPublished()
	{
		using var server = new Die.TeamServer.TeamServer(PublishingTests.FreePort());
		var config = new ConfigFile();
		config.SetValue("team", "url", server.Url);
		config.Save("user://team_server.cfg");
		Start();
		StartAdventure();
		PlayUntil(() => Mode == UiMode.Complete);
		// The upload status is polled for up to 600 frames with a 10 ms sleep each, giving the
		// upload wall-clock time.
		for (int frame = 0; frame < 600 && _main.TeamUploadStatus == null; frame++) { Thread.Sleep(10); Frames(1); }
		Frames(2);
		Assert.Contains(Descendants(_main).OfType<Label>(), label => label.Name == "adventure_status" && label.Text == "Victory complete. The team is published.");
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void ADieIsUsedOnAnEnemyWithTheArrowKeysAndEnter()
	{
		Start();
		StartAdventure();
		// Each press sends a key down and a key up, then steps two frames.
		void Press(Key key) { _main.GetViewport().PushInput(new InputEventKey { Keycode = key, Pressed = true }); _main.GetViewport().PushInput(new InputEventKey { Keycode = key }); Frames(2); }
		var heroes = Field<List<Die.Core.Combat.Hero>>("_heroes");
		// Rerolls with R up to three times, 120 frames apart, until some hero shows an attack
		// face.
		for (int roll = 0; roll < 3 && !heroes.Any(hero => hero.Die.CurrentFace.Kind == Die.Core.Dice.FaceKind.Attack); roll++) { Press(Key.R); Frames(120); }
		int attacker = heroes.FindIndex(hero => hero.Die.CurrentFace.Kind == Die.Core.Dice.FaceKind.Attack);
		// attacker + 1 presses of Right put focus on that hero's die, so the first press reaches
		// die 0; Enter picks it and Up moves focus to an enemy target.
		for (int press = 0; press <= attacker; press++) Press(Key.Right);
		Press(Key.Enter);
		Press(Key.Up);
		var focus = Field<BattleFocusEntry?>("_battleFocus")!.Value;
		Assert.Equal(BattleFocusKind.EnemyTarget, focus.Kind);
		var enemy = Field<List<Die.Core.Combat.Enemy>>("_enemies")[focus.Index];
		int health = enemy.Health;
		Press(Key.Enter);
		Assert.Equal(health - heroes[attacker].Die.CurrentFace.Value, enemy.Health);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void ContinueRestoresTheSavedRun()
	{
		Start();
		StartAdventure();
		string identity = Field<Die.Core.Run.RunState>("_run").HistoryRunId;
		// Quitting the tree and starting a new Main imitates a restart against the same user
		// folder.
		Host.Tree.Quit();
		Start();
		Assert.Equal("Continue", Button("menu_primary")?.Text);
		Tap("menu_primary");
		Assert.Equal(UiMode.Battle, Mode);
		Assert.Equal(identity, Field<Die.Core.Run.RunState>("_run").HistoryRunId);
		Assert.Equal(1, Field<Die.Core.Combat.CombatEngine>("_battle").State.RoundNumber);
	}

	[Fact]
	public void TheDemoStartsItsTenBattleRunWithTheFixedParty()
	{
		// --demo goes in as a user argument, and the classic mode button must then be absent.
		Start("--demo");
		Tap("menu_primary");
		Assert.Null(Button("adventure_mode_" + (int)Die.Core.Run.RunMode.Classic));
		Tap("adventure_setup_continue");
		Tap("adventure_party_confirm");
		for (int frame = 0; frame < 600 && Mode != UiMode.Battle; frame++) Frames(1);
		Assert.Equal(UiMode.Battle, Mode);
		var run = Field<Die.Core.Run.RunState>("_run");
		Assert.True(run.IsDemo);
		Assert.Equal(10, run.Nodes.Count);
		Assert.Equal(Die.Core.Run.DemoRunRules.StartingClassIds, run.Heroes.Select(hero => hero.ClassId));
		Assert.Empty(Host.Errors);
		// The demo's self-check writes its own checkpoints and puts the player's saved run back.
		Call<object>("ReturnToMenu");
		Frames(5);
		string checkpoint = Path.Combine(_userDir, "checkpoint.json");
		// The checkpoint bytes are kept so the smoke run can be shown to leave them unchanged.
		byte[] saved = File.ReadAllBytes(checkpoint);
		Task check = null;
		// The smoke task is started through a deferred call so it begins inside the host's frame
		// loop, and up to 20000 frames are stepped until it completes.
		Callable.From(() => check = _main.DemoSmokeAsync()).CallDeferred();
		for (int frame = 0; frame < 20000 && check?.IsCompleted != true; frame++) Frames(1);
		Assert.True(check.IsCompletedSuccessfully, check.Exception?.ToString());
		Assert.Equal(saved, File.ReadAllBytes(checkpoint));
	}

	[Fact]
	public void TheLanguageSwitches()
	{
		Start();
		Tap("menu_language");
		Assert.Equal("开始冒险", Button("menu_primary")?.Text);
		Tap("menu_language");
		Assert.Equal("Start run", Button("menu_primary")?.Text);
	}

	[Fact]
	public void APartyCodeInTheBuilderSetsThePartyAndABadOneIsReported()
	{
		Start();
		Tap("menu_primary");
		Tap("adventure_mode_" + (int)Die.Core.Run.RunMode.Custom);
		Tap("adventure_setup_continue");
		// A second setup with Insane difficulty and five mages supplies a valid code to paste.
		var shared = Die.Core.Run.RunSetup.Create(1, Die.Core.Data.ContentCatalog.LoadDefault());
		shared.ChooseDifficulty(Die.Core.Run.RunDifficulty.Insane);
		for (int slot = 0; slot < 5; slot++) shared.SetPartyHero(slot, "mage");
		LineEdit Code() => Descendants(_main).OfType<LineEdit>().Single(edit => edit.Name == "adventure_party_code");
		// The field is cleared and text inserted at the caret, as typing would do.
		Code().Text = "";
		Code().InsertTextAtCaret("PS1-not a code");
		Tap("adventure_party_code_use");
		Assert.Contains(Descendants(_main).OfType<Label>(), label => label.Text == "The party code is not readable.");
		Code().Text = "";
		Code().InsertTextAtCaret(shared.ExportPartyCode());
		Tap("adventure_party_code_use");
		var setup = Field<Die.Core.Run.RunSetup>("_setup");
		Assert.Equal(Die.Core.Run.RunDifficulty.Insane, setup.Difficulty);
		Assert.All(setup.ConfiguredPartyClassIds, id => Assert.Equal("mage", id));
		Assert.Equal(shared.ExportPartyCode(), Code().Text);
		Tap("adventure_party_confirm");
		for (int frame = 0; frame < 600 && Mode != UiMode.Battle; frame++) Frames(1);
		Assert.All(Field<List<Die.Core.Combat.Hero>>("_heroes"), hero => Assert.Equal("mage", hero.ClassId));
	}

	[Fact]
	public void ARelicDraggedFromTheStashToASlotIsEquipped()
	{
		Start();
		StartAdventure();
		var run = Field<Die.Core.Run.RunState>("_run");
		// The first battle offers a promotion; the second one a relic, which goes to the stash.
		PlayUntil(() => Mode == UiMode.Equipment && run.EquipmentInventory.Count > 0);
		// The first stash entry with no hero is the relic to drag.
		int item = Enumerable.Range(0, run.EquipmentInventory.Count).First(index => run.EquipmentInventory[index].HeroId == null);
		var from = Button("adventure_equipment_stash_item_" + item).GetGlobalRect().GetCenter();
		var to = Button("adventure_equipment_slot_0_0").GetGlobalRect().GetCenter();
		// Press, motion and release are pushed with no frame between them, making a drag from the
		// stash item to hero 0's first slot.
		_main.GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from });
		_main.GetViewport().PushInput(new InputEventMouseMotion { Position = to });
		_main.GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = to });
		Frames(3);
		Assert.Equal(run.Heroes[0].Id, run.EquipmentInventory[item].HeroId);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void TheInspectorShowsAHerosDieFlatAndItsSectionToggles()
	{
		Start();
		StartAdventure();
		var hero = Field<List<Die.Core.Combat.Hero>>("_heroes")[0];
		// Only a right-button release is pushed on hero 0's target area, and it must open the
		// inspector used below.
		_main.GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = false, Position = Call<Rect2>("HeroTargetRect", 0).GetCenter() });
		Tap("p_inspect_layout_flat");
		Tap("p_inspect_face_2_activate");
		// Choosing the flat layout sets the flat-die flag, and activating face 2 shows its state
		// description.
		Assert.True(Field<bool>("_archiveFlatDie"));
		Assert.Contains(Descendants(_main).OfType<Label>(), label => label.IsVisibleInTree() && label.Text == Call<string>("FaceStateDescription", hero, 2));
		// The additional section toggles to hidden and back to visible.
		Control Content() => Descendants(_main).OfType<Control>().Single(control => control.Name == "p_inspect_additional_content");
		Tap("p_inspect_additional_toggle");
		Assert.False(Content().Visible);
		Tap("p_inspect_additional_toggle");
		Assert.True(Content().Visible);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void TheBattleTableDrawsTheHeroesEnemiesAndMana()
	{
		Start();
		StartAdventure();
		// Waits up to 300 frames for the dice tray animation so the drawn faces are final.
		for (int frame = 0; frame < 300 && Field<DiceTray3D>("_diceTray").IsAnimating; frame++) Frames(1);
		var battle = Field<Die.Core.Combat.CombatEngine>("_battle");
		var heroes = Field<List<Die.Core.Combat.Hero>>("_heroes");
		var enemies = Field<List<Die.Core.Combat.Enemy>>("_enemies");
		// Drew looks for a text item in Main's last drawn list whose position lies inside the
		// given rectangle.
		bool Drew(string text, Rect2 within) => _main.LastDrawn.Any(item => item.Text == text && within.HasPoint(item.Position));
		for (int hero = 0; hero < heroes.Count; hero++)
		{
			Assert.True(Drew(heroes[hero].Name, Call<Rect2>("HeroTargetRect", hero)), heroes[hero].Name);
			Assert.True(Drew(battle.GetFaceValue(heroes[hero].Id).ToString(), Call<Rect2>("HeroTargetRect", hero)), heroes[hero].Name);
		}
		// Only enemies reported visible are checked for name and intent value.
		for (int enemy = 0; enemy < enemies.Count; enemy++)
			if (Call<bool>("IsEnemyVisible", enemy))
			{
				Assert.True(Drew(enemies[enemy].Name, Call<Rect2>("EnemyRect", enemy)), enemies[enemy].Name);
				Assert.True(Drew(battle.GetIntentValue(enemies[enemy].Id).ToString(), Call<Rect2>("EnemyRect", enemy)), enemies[enemy].Name);
			}
		Assert.True(Drew("Mana " + battle.TotalMana, Call<Rect2>("TableManaRect")));
		// Card text setting 2 must draw hero names larger than the size read before; the overlay
		// is closed and the primary menu button pressed before drawing is read again.
		int NameSize() => _main.LastDrawn.First(item => item.Text == heroes[0].Name).FontSize;
		int medium = NameSize();
		Tap("p_header_menu");
		Tap("menu_settings");
		Tap("menu_card_text_2");
		Tap("p_overlay_close");
		Tap("menu_primary");
		Frames(2);
		Assert.True(NameSize() > medium);
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void AFollowUpTargetHintsItsLineAndABossCastShakesOnlyItsHerosArt()
	{
		Start();
		// The smoke routines set up a fixed battle and end its rolling phase.
		Call<object>("SmokeArchetypeBattle");
		Call<object>("SmokeFinishRolling");
		var heroes = Field<List<Die.Core.Combat.Hero>>("_heroes");
		var enemy = Call<Rect2>("EnemyRect", 0).GetCenter();
		// Die 0 is used on hero 0 and die 1 on the first enemy; then the last battle ability is
		// aimed at hero 1.
		foreach (var (die, target) in new[] { (0, Call<Rect2>("HeroTargetRect", 0).GetCenter()), (1, enemy) }) { TapAt(Call<Rect2>("DieRect", die).GetCenter()); TapAt(target); }
		Call<object>("SelectAbility", Call<System.Collections.IList>("get_BattleAbilities").Count - 1);
		TapAt(Call<Rect2>("HeroTargetRect", 1).GetCenter());
		// Hovering the first enemy must draw that enemy's follow-up effect text.
		_main.GetViewport().PushInput(new InputEventMouseMotion { Position = enemy });
		Frames(2);
		Assert.Contains(_main.LastDrawn, item => item.Text == Call<string>("FollowUpEffectText", Field<List<Die.Core.Combat.Enemy>>("_enemies")[0].Id));
		// A release cast aimed at hero 2, aged just past its impact time.
		var fx = new BossFx { IsRelease = true, Beat = BossFxBeat.Cast, Targets = [heroes[2].Id] };
		fx.Age = fx.ImpactTime + .05f;
		Field<List<BossFx>>("_bossFx").Add(fx);
		Frames(1);
		// A hero's art counts as still when a texture is drawn exactly at its rest rectangle; only
		// hero 2 moves under the shake, and with reduced motion none does.
		bool Still(int hero) => _main.LastDrawn.Any(item => item.Texture != null && item.Rect == Call<Rect2>("TableHeroArtworkRect", hero));
		Assert.Equal(Enumerable.Range(0, heroes.Count).Select(hero => hero != 2), Enumerable.Range(0, heroes.Count).Select(Still));
		typeof(Main).GetField("_menuReducedMotion", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_main, true);
		Frames(1);
		Assert.All(Enumerable.Range(0, heroes.Count), hero => Assert.True(Still(hero)));
		Assert.Empty(Host.Errors);
	}

	[Fact]
	public void TheBossStudyExportRecordsTheSilkSignOutline()
	{
		Start();
		Task export = null;
		// The export task is started deferred and given up to 2000 frames; its JSON lists frames
		// per boss with their drawn primitives.
		Callable.From(() => export = Call<Task>("SmokeBossHtmlParity")).CallDeferred();
		for (int frame = 0; frame < 2000 && export?.IsCompleted != true; frame++) Frames(1);
		Assert.True(export.IsCompletedSuccessfully, export.Exception?.ToString());
		var frames = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(_userDir, "boss-html-parity", "html-parity.json"))).RootElement;
		// The matriarch's sign is an outlined diamond, recorded as a closed five-point line.
		Assert.Contains(frames.EnumerateArray().Where(frame => frame.GetProperty("boss").GetString() == "boss_silk_matriarch").SelectMany(frame => frame.GetProperty("primitives").EnumerateArray()),
			primitive => primitive.GetProperty("Color").GetString() == "#9685b7" && primitive.GetProperty("Points").GetArrayLength() == 5);
	}

	[Fact]
	public void TheAndroidSuiteReportsItsStages()
	{
		Start();
		// The android feature is added for this test only and removed in finally, even if the
		// suite throws.
		Host.Features.Add("android");
		try
		{
			typeof(Main).GetField("_smokeTesting", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_main, true);
			Task suite = null;
			Callable.From(() => suite = Call<Task>("SmokeAndroid")).CallDeferred();
			for (int frame = 0; frame < 20000 && suite?.IsCompleted != true; frame++) Frames(1);
		}
		finally { Host.Features.Remove("android"); }
		var stages = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(_userDir, "android-validation", "report.json"))).RootElement.GetProperty("stages");
		// The runner records a failed stage too: here the runtime stage fails, since the desktop start has loaded Steamworks.NET.
		Assert.Equal("runtime-and-bundled-assets", stages[0].GetProperty("Name").GetString());
	}
}
