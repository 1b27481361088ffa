/*
 * Runs the battle table. It derives every layout rectangle from the viewport size, keeps the hero
 * and enemy lists in step with the CombatEngine, and turns taps, drags, clicks and keys into
 * engine commands. Each command ends in AfterBattleCommand, which gathers events, syncs enemies
 * and the dice tray, refreshes the forecast and records a decided result. TickBattleTable runs
 * every frame: it turns a long press into inspection, re-enables buttons once the dice land, waits
 * out the enemy-turn presentation and calls FinishBattle when a result is set and nothing
 * animates. The selection (_selectedHero, _spell, _tactic, the follow-up) is shared by input,
 * preview and drawing, and most commands clear it through CancelTableSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Random;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// The battle table: layout rects, the dice tray, keeping and using dice by tap or drag,
// abilities, enemy pages, the forecast and the enemy turn's presentation.
public partial class Main
{
	/// <summary>
	/// Enemies per page, laid out by EnemyRect as two rows of five.
	/// </summary>
	private const int EnemyPageSize = 10;
	private const float EnemyTurnPresentationSeconds = .9f;
	/// <summary>
	/// A touch held this long on a die without dragging opens the hero's inspector instead of
	/// keeping the die.
	/// </summary>
	private const float LongPressSeconds = .55f;
	private float _tableHoldSeconds;
	private const float TableEnemyTop = -18f;
	private const float TableRowHeight = 150f;
	private int _enemyPage, _spellPage;
	private SpellDefinition _spell;
	/// <summary>
	/// _tablePressed marks a press the table saw begin, and _tableDragging is set once a press on a
	/// die moves 12 pixels. _previewingAction means _hoverTargetId drives the forecast, and
	/// _battleGuiPressed remembers a press that began on a battle button.
	/// </summary>
	private bool _tablePressed, _tableDragging, _previewingAction, _battleGuiPressed, _trayWasAnimating;
	private bool _enemyTurnPresentationPending, _presentationPlaying;
	private float _enemyTurnPresentationRemaining;
	/// <summary>
	/// Null while the battle is undecided, true once won, false once lost; FinishBattle reads it
	/// and sets it back to null.
	/// </summary>
	private bool? _battleResult;
	/// <summary>
	/// The finger that owns the current table press, or null for the mouse or no press; touches
	/// from other fingers are ignored.
	/// </summary>
	private int? _touchIndex;
	/// <summary>
	/// The hover point starts off the table at (-1, -1), so no hover hint matches before the mouse
	/// first moves.
	/// </summary>
	private Vector2 _tablePressPoint, _tableHoverPoint = new(-1, -1);
	private BattleFocusEntry? _battleFocus;
	/// <summary>
	/// Queued actions all run at once when SeekPresentation is called.
	/// </summary>
	private readonly Queue<Action> PresentationQueue = new();

	private sealed record BattleAbility(string Name, string Cost, string Description, SpellDefinition Spell, TacticDefinition Tactic, bool EquipmentFollowUp, Hero Owner);
	private sealed record PresentationHost(Main Owner, string Language);
	private int _rollIndicatorToken, _rollIndicatorStatusToken;
	/// <summary>Nothing on the table animates apart from the dice tray and the effects, which have their own flags.</summary>
	private bool ArchitectureAnimating => false;
	/// <summary>
	/// Rerolls left during the play phase, otherwise zero.
	/// </summary>
	private float RollBudget => CurrentRunPhase == RunPhase.Play ? _battle.State.RerollsRemaining : 0;

	// ---- layout (canvas coordinates) ----
	private Vector2 TableSize => GetViewportRect().Size;
	private int HeroColumns => Math.Max(5, (_heroes.Count + 1) / 2 > 5 ? 5 : 5);
	private Rect2 HeroTargetRect(int index)
	{
		// Hero cards fill the band from 58% to 90% of the table height, split into two rows above
		// five heroes. On a 1000x600 table with one row, index 2 gets a 180-wide column and a
		// 192-high band, so the card is at (413, 350), sized 174 by 188.
		var size = TableSize;
		int rows = _heroes.Count > 5 ? 2 : 1, row = index / HeroColumns, column = index % HeroColumns;
		float top = size.Y * .58f, height = size.Y * .32f / rows, width = size.X * .9f / HeroColumns;
		return new Rect2(size.X * .05f + column * width + 3, top + row * height + 2, width - 6, height - 4);
	}
	/// <summary>A hero's die rests in the tray above its owner's column (a raid's second row in the tray's lower half).</summary>
	private Rect2 DieRect(int index)
	{
		var tray = DiceTrayRect();
		int rows = _heroes.Count > 5 ? 2 : 1, row = index / HeroColumns;
		// On the same 1000x600 table the tray is 96 high at y 240. The side is min(86, 180 * .45 =
		// 81) = 81, so the die is 81 square, centred over its hero card and placed at y 247.5.
		float rowHeight = tray.Size.Y / rows, side = Math.Min(rowHeight - 10, tray.Size.X / HeroColumns * .45f);
		return new Rect2(HeroTargetRect(index).GetCenter().X - side / 2, tray.Position.Y + row * rowHeight + (rowHeight - side) / 2, side, side);
	}
	/// <summary>
	/// The touch target grows by 4 pixels, or by 8% of the die's side when that is smaller.
	/// </summary>
	private Rect2 TableDieTouchRect(int index) => DieRect(index).Grow(Math.Min(4f, DieRect(index).Size.X * .08f));
	private Rect2 TableRestingDieRect(int index) => DieRect(index);
	private Rect2 TableHeroArtworkRect(int index) { var card = HeroTargetRect(index); return new Rect2(card.Position + new Vector2(4, 4), new Vector2(card.Size.X * .45f, card.Size.Y * .6f)); }
	private Rect2 TableHeroHealthBarRect(int index) { var card = HeroTargetRect(index); return new Rect2(card.Position.X + 4, card.End.Y - 14, card.Size.X - 8, 10); }
	private Rect2 EnemyRect(int index)
	{
		var size = TableSize;
		// The slot is the formation index modulo 10; formation index 13, for example, is slot 3,
		// so it sits in row 0, column 3 of page 1, within the top 34% of the table.
		int slot = EnemyFormationIndex(index) % EnemyPageSize, row = slot / 5, column = slot % 5;
		float width = size.X * .9f / 5, height = size.Y * .34f / 2;
		return new Rect2(size.X * .05f + column * width + 4, size.Y * .04f + row * height + 2, width - 8, height - 4);
	}
	private Rect2 TableEnemyArtRect(Rect2 enemy) => new(enemy.Position + new Vector2(enemy.Size.X * .2f, 2), new Vector2(enemy.Size.X * .6f, enemy.Size.Y * .7f));
	private Rect2 DiceTrayRect() { var size = TableSize; return new Rect2(size.X * .05f, size.Y * .40f, size.X * .9f, size.Y * .16f); }
	private Rect2 TableManaRect() { var size = TableSize; return new Rect2(size.X * .02f, size.Y * .91f, size.X * .16f, size.Y * .08f); }
	private Rect2 TableAbilitiesRect() { var size = TableSize; return new Rect2(size.X * .20f, size.Y * .91f, size.X * .38f, size.Y * .08f); }
	private Rect2 SpellRect(int index) { var bar = TableAbilitiesRect(); float width = (bar.Size.X - 30) / 5; return new Rect2(bar.Position.X + (index % 5) * width, bar.Position.Y, width - 2, bar.Size.Y); }
	private Rect2 SpellNextRect() { var bar = TableAbilitiesRect(); return new Rect2(bar.End.X - 28, bar.Position.Y, 28, bar.Size.Y); }
	private Rect2 TableRerollRect() { var size = TableSize; return new Rect2(size.X * .60f, size.Y * .91f, size.X * .17f, size.Y * .08f); }
	private Rect2 TableEndRect() { var size = TableSize; return new Rect2(size.X * .79f, size.Y * .91f, size.X * .19f, size.Y * .08f); }

	/// <summary>
	/// Counts only the earlier enemies that are alive or still presented on the battlefield, so
	/// enemies already gone no longer push later ones along; an index out of range gives -1.
	/// </summary>
	private int EnemyFormationIndex(int enemyIndex) => enemyIndex < 0 || enemyIndex >= _enemies.Count ? -1
		: _enemies.Take(enemyIndex).Count(enemy => enemy.IsAlive || _battlefieldEnemies.Contains(enemy));
	private bool IsEnemyVisible(int enemyIndex) => enemyIndex >= 0 && enemyIndex < _enemies.Count
		&& (_enemies[enemyIndex].IsAlive || _battlefieldEnemies.Contains(_enemies[enemyIndex]))
		&& EnemyFormationIndex(enemyIndex) / EnemyPageSize == _enemyPage;
	/// <summary>
	/// At least one page; 11 standing enemies give (11 + 9) / 10 = 2 pages.
	/// </summary>
	private int EnemyPageCount => Math.Max(1, (_enemies.Count(enemy => enemy.IsAlive || _battlefieldEnemies.Contains(enemy)) + EnemyPageSize - 1) / EnemyPageSize);
	/// <summary>
	/// The page is clamped, so the arrows can never leave the existing pages.
	/// </summary>
	private void ChangeEnemyPage(int delta) { _enemyPage = Math.Clamp(_enemyPage + delta, 0, EnemyPageCount - 1); RequestNativeRefresh(); }
	private Vector2 CombatantCenter(string id)
	{
		int hero = _heroes.FindIndex(member => member.Id == id);
		if (hero >= 0) return HeroTargetRect(hero).GetCenter();
		int enemy = _enemies.FindIndex(member => member.Id == id);
		// An id that names neither a hero nor an enemy falls back to the table centre.
		return enemy >= 0 ? EnemyRect(enemy).GetCenter() : TableSize / 2;
	}
	/// <summary>
	/// Dice input is live only on the battle screen, while the platform is not suspended and
	/// neither a detail overlay nor an inspection is open.
	/// </summary>
	private bool DiceCanvasActive => _mode == UiMode.Battle && !_platformSuspended && _nativeDetailTitle == null && _inspected == null;
	/// <summary>
	/// Gives -1 when no living hero's die touch rect holds the point.
	/// </summary>
	private int TableDieAt(Vector2 point) => Enumerable.Range(0, _heroes.Count).FirstOrDefault(index => _heroes[index].IsAlive && TableDieTouchRect(index).HasPoint(point), -1);
	/// <summary>
	/// Button rects are moved into canvas coordinates before the hit test, matching table points
	/// that were converted through ToCanvas.
	/// </summary>
	private Button BattleButtonAt(Vector2 canvasPoint) => _battleButtons.Values.FirstOrDefault(button => IsInstanceValid(button) && button.IsVisibleInTree()
		&& new Rect2(ToCanvas(button.GetGlobalRect().Position), button.GetGlobalRect().Size).HasPoint(canvasPoint));

	// ---- encounter ----
	private void StartEncounter()
	{
		// Each encounter gets a new engine, and the hero list is refilled from it below, so the
		// table shows the engine's own Hero objects.
		_battle = CreateEncounterEngine();
		_battleResult = null;
		// A new battle has no enemy turn of the previous one left to present.
		_enemyTurnPresentationPending = false;
		_gameOver = false;
		_enemyPage = _spellPage = 0;
		_battleFocus = null;
		_heroes.Clear();
		_heroes.AddRange(_battle.Heroes);
		_battlefieldEnemies.Clear();
		// Syncing without animation also empties the fallen enemies kept from the previous battle.
		SyncEnemies(false);
		CancelTableSelection();
		_mode = UiMode.Battle;
		_resumeMode = null;
		_battlePaused = false;
		// The round starts before AfterBattleCommand(true), so die-roll events from the new round
		// reach the tray animation.
		_battle.StartRound();
		AfterBattleCommand(true);
		SaveGame(false);
	}

	/// <summary>The current node's battle: the run's heroes at their starting health against its monsters (modifiers applied), seeded by run and node.</summary>
	private CombatEngine CreateEncounterEngine()
	{
		var monsters = _run.GetEncounterMonsters();
		var enemies = monsters.Select((monster, index) => CreateEnemy(monster, "enemy_" + index)).ToList();
		// The battle seed mixes run seed and node index: seed 7 at node 3 gives 7 * 31 + 3 = 220;
		// unchecked lets the product wrap on overflow instead of throwing.
		return new CombatEngine(_run.PrepareBattleHeroes(), enemies, new SeededRandomSource(unchecked(_run.Seed * 31 + _run.CurrentNodeIndex)), 2, _run.Catalog);
	}

	/// <summary>
	/// Enemy ids follow encounter order as enemy_0, enemy_1 and so on; the monster id is passed as
	/// the last argument.
	/// </summary>
	private static Enemy CreateEnemy(MonsterDefinition monster, string id) =>
		new(id, monster.Name, monster.MaxHealth, new Die.Core.Dice.Die(new DieDefinition(monster.Id, monster.Faces)), new EnemyTraits(rules: monster.Rules), monster.Id);

	/// <summary>The enemy list follows the engine's (summons included); fallen enemies stay on the battlefield while they are presented.</summary>
	private void SyncEnemies(bool animate = true)
	{
		if (_battle == null) return;
		// When animating, enemies that fell since the last sync are kept in _battlefieldEnemies,
		// so they stay drawn and keep their formation slot; without animation that set is emptied.
		foreach (var enemy in _enemies.Where(enemy => !enemy.IsAlive && animate && !_battlefieldEnemies.Contains(enemy)).ToList()) _battlefieldEnemies.Add(enemy);
		if (!animate) _battlefieldEnemies.Clear();
		_enemies.Clear();
		_enemies.AddRange(_battle.Enemies);
		// The page is clamped because a shrinking formation can remove the page that was shown.
		_enemyPage = Math.Clamp(_enemyPage, 0, EnemyPageCount - 1);
	}

	/// <summary>
	/// One tray entry per hero, in hero order, carrying every face's icon, value and iconized
	/// keywords; a die with no current face shows face 0.
	/// </summary>
	private IReadOnlyList<TrayDie> TrayDice() => _heroes.Select((hero, index) => new TrayDie(hero.Id, HeroColor(hero),
		hero.Die.Definition.Faces.Select(face => new TrayFace(UiIconTexture(VisualIconForFace(face)), face.Value.ToString(), face.Keywords.Where(KeywordIconKeys.Contains).Select(UiIconTexture).ToArray())).ToArray(),
		hero.Die.CurrentFaceIndex ?? 0, hero.IsAlive, hero.Die.IsLocked, _battle != null && _battle.IsDieUsed(hero.Id), _battle != null && _battle.GetFaceUnavailableReason(hero.Id) != null)).ToArray();

	/// <summary>
	/// The role name picks the colour, and each role shares a colour with a colour name; any other
	/// role is green.
	/// </summary>
	private static Color HeroColor(Hero hero) => hero.Definition.Role.ToString() switch
	{
		"Tank" or "Grey" => new Color("8a93a6"), "Warrior" or "Yellow" => new Color("e0c04a"), "Wizard" or "Blue" => new Color("4a8fe0"),
		"Healer" or "Red" => new Color("e05a4a"), "Assassin" or "Orange" => new Color("e0954a"), _ => new Color("5ac46a")
	};

	private static string VisualIconForFace(Face face) => face.Kind switch
	{
		FaceKind.Attack or FaceKind.Damage or FaceKind.Hit or FaceKind.Single => "damage",
		FaceKind.Block or FaceKind.Shield or FaceKind.ShieldAndDamage => "shield",
		FaceKind.Heal => "heal", FaceKind.Mana => "mana", FaceKind.Run => "reroll",
		FaceKind.Summon => "summon", FaceKind.Blank => "blank", _ => "target"
	};

	/// <summary>After a command or a roll: presentation events, the tray, the forecast and the end of the battle.</summary>
	private void AfterBattleCommand(bool rolled = false)
	{
		CaptureCombatEvents();
		SyncEnemies();
		_diceTray.SetActive(true);
		ResizeDiceTray();
		_diceTray.Synchronize(TrayDice());
		// Only dice whose rolls appear in the engine's last events are thrown; with reduced motion
		// the tray just synchronizes.
		var rolledIds = _battle.LastEvents.OfType<DieRolledEvent>().Select(roll => roll.OwnerId).ToArray();
		if (rolledIds.Length > 0 && !_menuReducedMotion) _diceTray.Roll(rolledIds);
		RefreshForecast();
		// CheckBattleEnd only records the result; TickBattleTable finishes the battle once the
		// tray has stopped.
		CheckBattleEnd();
		RequestNativeRefresh();
	}

	/// <summary>The tray's viewport covers the tray rect; each die docks at its DieRect (a no-op while nothing changed).</summary>
	private void ResizeDiceTray()
	{
		var tray = DiceTrayRect();
		// Anchors are die centres relative to the tray, from 0 to 1 on each axis; the last
		// argument is the die height as a share of the tray, or .5 with no heroes.
		var anchors = Enumerable.Range(0, _heroes.Count).Select(index => (DieRect(index).GetCenter() - tray.Position) / tray.Size).ToArray();
		_diceTray.Resize(new Vector2I((int)tray.Size.X, (int)tray.Size.Y), anchors, _heroes.Count > 0 ? DieRect(0).Size.Y / tray.Size.Y : .5f);
	}

	private void CheckBattleEnd()
	{
		// A result once set is not rechecked until FinishBattle clears it; a win is tested before
		// a loss, so a turn that kills both sides counts as won.
		if (_battle == null || _battleResult != null) return;
		if (_battle.AliveEnemies == 0) _battleResult = true;
		else if (_heroes.All(hero => !hero.IsAlive)) _battleResult = false;
	}

	/// <summary>Once the presentation is over: a won battle advances the run, a lost one ends it.</summary>
	private void FinishBattle()
	{
		bool won = _battleResult == true;
		_battleResult = null;
		// The tray snaps to its results and stops before the run moves on.
		_diceTray.SnapToResults();
		_diceTray.SetActive(false);
		// The run records the result first; OnRunFinished is called on any loss and on a win that
		// completes the run.
		_run.CompleteBattle(won);
		if (!won || _run.IsComplete) OnRunFinished(_run, won);
		_battle = null;
		CancelTableSelection();
		// A loss records the history, drops the menu checkpoint and deletes the saved checkpoint
		// before switching to the defeat screen.
		if (!won) { _gameOver = true; _mode = UiMode.Defeat; _message = "The party has fallen."; RecordRunHistory(); InvalidateMenuCheckpoint(); DeleteCheckpoint(); RebuildNativeUi(); return; }
		RecordRunHistory();
		AfterRunStep();
	}

	private void TickBattleTable(float delta)
	{
		if (_mode != UiMode.Battle || _battle == null) return;
		ResizeDiceTray();
		// A finger held still on a die inspects its hero instead of keeping the die; the release then does nothing.
		if (!_tablePressed || _touchIndex == null || _tableDragging || _tablePressedDie < 0) _tableHoldSeconds = 0;
		else if ((_tableHoldSeconds += delta) >= LongPressSeconds)
		{
			// The press state is cleared before the inspector opens, so the later release finds
			// _tablePressed false and TablePointer returns early.
			var held = _heroes[_tablePressedDie];
			_tablePressed = false; _touchIndex = null; _tablePressedDie = -1; _tableHoldSeconds = 0;
			ShowNativeInspector(held);
		}
		// The commands that wait for the dice are enabled once they land.
		// The Reroll button is enabled in place, so a touch aimed at it keeps the same button.
		if (_trayWasAnimating && !_diceTray.IsAnimating)
		{
			if (_battleButtons.TryGetValue("Reroll:0", out var reroll) && IsInstanceValid(reroll) && reroll.IsInsideTree()) reroll.Disabled = !CanTableReroll;
			else RequestNativeRefresh();
		}
		// Kept each frame, so the landing is seen on exactly one frame, the first one where the
		// tray has stopped.
		_trayWasAnimating = _diceTray.IsAnimating;
		if (_enemyTurnPresentationPending)
		{
			_enemyTurnPresentationRemaining -= delta;
			// The presentation waits for both its timer and the tray. Then, if the battle is still
			// open, the new round's dice are thrown through AfterBattleCommand(true) and the game
			// is saved.
			if (_enemyTurnPresentationRemaining > 0 || _diceTray.IsAnimating) return;
			_enemyTurnPresentationPending = false;
			_message = "";
			if (_battleResult == null) { AfterBattleCommand(true); SaveGame(false); }
		}
		// A set result finishes only once the enemy presentation is over and the dice have landed,
		// so the last throw is seen first.
		if (_battleResult != null && !_enemyTurnPresentationPending && !_diceTray.IsAnimating) FinishBattle();
	}

	// ---- commands ----
	private bool CanTableReroll => _battle != null && !_enemyTurnPresentationPending && _battleResult == null
		&& _battle.State.RerollsRemaining > 0 && !_diceTray.IsAnimating
		&& _battle.State.Phase is CombatPhase.Rolling or CombatPhase.Actions
		&& _heroes.Any(hero => hero.IsAlive && !hero.Die.IsLocked && !_battle.IsDieUsed(hero.Id) && !_battle.IsExerted(hero.Id));

	private void TableReroll()
	{
		// Needs a reroll left, no pending enemy presentation or result, landed dice, the rolling
		// or action phase, and a living hero whose die is not kept, used or exerted.
		if (!CanTableReroll) return;
		// The selection is cleared first, so no target choice outlives the faces it was made for.
		CancelTableSelection();
		_battle.Reroll();
		AfterBattleCommand(true);
	}

	private void EndTurn()
	{
		if (_battle == null || _enemyTurnPresentationPending) return;
		// A battle already decided (its last enemy fallen) ends at once instead of playing an enemy turn.
		CheckBattleEnd();
		if (_battleResult != null) { FinishBattle(); return; }
		// When the engine can neither end the turn nor resolve a pending cantrip, the press does
		// nothing.
		if (!_battle.CanEndTurn && !_battle.HasPendingCantrips) return;
		// While cantrips are pending the button reads Continue: a press resolves the next one.
		bool cantrip = _battle.HasPendingCantrips;
		CancelTableSelection();
		_battle.EndPlayerTurn();
		AfterBattleCommand();
		// After a cantrip the turn goes on; a won battle has no enemy turn to present: the next frame finishes it.
		if (cantrip || _battleResult == true) return;
		// The next round begins at once; its dice are thrown when the enemy turn's presentation ends.
		if (_battleResult == null) _battle.StartRound();
		// The pending flag blocks table input and End turn until TickBattleTable runs the timer
		// down; with reduced motion or a won battle the timer starts at zero.
		_enemyTurnPresentationPending = true;
		// A battle already won has no enemy turn to show.
		_enemyTurnPresentationRemaining = _menuReducedMotion || _battleResult == true ? 0 : EnemyTurnPresentationSeconds;
		_message = "Enemy attacks resolving…";
	}

	private void UndoAction()
	{
		if (_battle == null || !_battle.CanUndo) return;
		CancelTableSelection();
		_battle.Undo();
		// Effects still playing from the undone action are reset before the table resyncs with the
		// engine.
		ResetCombatFxPlayback(true);
		AfterBattleCommand();
	}

	private void UseSelectedOn(string targetId)
	{
		// Checked in order: a follow-up with its hero chosen, a spell, a tactic, then the selected
		// die; with nothing selected the call does nothing.
		if (_followUp && _followUpHeroId != null) { _battle.UseFollowUp(_followUpHeroId, targetId); ClearFollowUpSelection(); }
		else if (_spell != null) _battle.CastSpell(_spell.Id, targetId);
		else if (_tactic != null) _battle.UseTactic(_tactic, targetId);
		else if (_selectedHero >= 0) _battle.UseFace(_heroes[_selectedHero].Id, targetId);
		else return;
		// A used ability returns the ability bar to its first page.
		if (HasSelectedAbility) _spellPage = 0;
		// Clearing the selection before AfterBattleCommand makes the new forecast the plain turn
		// preview.
		CancelTableSelection();
		AfterBattleCommand();
	}

	/// <summary>A boss part keeps its place in the formation while it lives or while its destruction is still presented.</summary>
	private bool HasBossAnchor(Enemy enemy) => _enemies.Contains(enemy) && (enemy.IsAlive || _battlefieldEnemies.Contains(enemy) || _bossFx.Any(fx => fx.Age < fx.Duration && fx.Targets.Contains(enemy.Id)));

	/// <summary>
	/// True while a spell, tactic or follow-up is armed; a selected die alone does not count.
	/// </summary>
	private bool HasSelectedAbility => _spell != null || _tactic != null || _followUp;

	private void CancelTableSelection()
	{
		_selectedHero = -1;
		_spell = null;
		_tactic = null;
		ClearFollowUpSelection();
		_tablePressed = _tableDragging = _previewingAction = false;
		_tablePressedDie = -1;
		_touchIndex = null;
		_affectedTargetIds.Clear();
		// With nothing previewed, the forecast falls back to the whole turn.
		if (_battle != null) RefreshForecast();
	}

	private void ResetTacticalUi(bool redraw = true)
	{
		CancelTableSelection();
		_enemyPage = _spellPage = 0;
		_battleFocus = null;
		_hoverHint = "";
		// A page built for another screen would still cover the table and take its clicks.
		if (_mode == UiMode.Battle && _nativeRoot?.MouseFilter == Control.MouseFilterEnum.Stop) RebuildNativeUi();
		if (redraw) RequestNativeRefresh();
	}

	private IReadOnlyList<BattleAbility> BattleAbilities
	{
		get
		{
			var abilities = new List<BattleAbility>();
			if (_battle == null) return abilities;
			// Each living hero adds its spell and then its tactic, in hero order. The shared Burst
			// spell follows, and the follow-up comes last only while its provider hero lives.
			// Ability indices therefore shift when a hero falls.
			foreach (var hero in _heroes.Where(hero => hero.IsAlive))
			{
				if (hero.Spell != null) abilities.Add(new BattleAbility(hero.Spell.Name, hero.Spell.Cost + " MANA", SpellDescription(hero.Spell), hero.Spell, null, false, hero));
				if (hero.Tactic != null) abilities.Add(new BattleAbility(hero.Tactic.Name, hero.Tactic.Cost + " " + hero.Tactic.CostKind, TacticDescription(hero.Tactic), null, hero.Tactic, false, hero));
			}
			abilities.Add(new BattleAbility(CombatEngine.Burst.Name, CombatEngine.Burst.Cost + " MANA", SpellDescription(CombatEngine.Burst), CombatEngine.Burst, null, false, null));
			if (_battle.Relay.ProviderId is { } provider && _heroes.Any(hero => hero.Id == provider && hero.IsAlive))
				abilities.Add(new BattleAbility(FollowUpName, FollowUpCost, FollowUpDescription, null, null, true, null));
			return abilities;
		}
	}

	/// <summary>
	/// Follow-ups report their own reason, spells are refused only for lack of total mana, and
	/// tactics always pass here.
	/// </summary>
	private string AbilityUnavailableReason(BattleAbility ability) => ability.EquipmentFollowUp ? FollowUpUnavailableReason()
		: ability.Spell != null && _battle.TotalMana < ability.Spell.Cost ? "Not enough mana." : null;

	private void SelectAbility(int index)
	{
		var ability = BattleAbilities[index];
		// An unavailable ability keeps the current selection and only shows the reason.
		if (AbilityUnavailableReason(ability) is { } reason) { _message = reason; RequestNativeRefresh(); return; }
		CancelTableSelection();
		if (ability.EquipmentFollowUp) _followUp = true;
		else if (ability.Spell != null) _spell = ability.Spell;
		else _tactic = ability.Tactic.Id;
		RequestNativeRefresh();
	}

	private void ShowAbilityRules(BattleAbility ability) => ShowNativeDetails(UiText(ability.Name), UiText(ability.Cost) + "\n" + UiText(ability.Description));
	private static string SpellDescription(SpellDefinition spell) => spell.Description;
	private static string TacticDescription(TacticDefinition tactic) => tactic.Description;

	// ---- forecast ----
	private void RefreshForecast()
	{
		if (_battle == null) { _forecast = null; return; }
		// A follow-up armed while its equipment provider falls is withdrawn with the ability.
		if (_followUp && !BattleAbilities.Any(ability => ability.EquipmentFollowUp)) ClearFollowUpSelection();
		// An action preview needs a hovered target while previewing; otherwise the forecast covers
		// the whole turn.
		_forecast = _previewingAction && _hoverTargetId != null ? PreviewSelected(_hoverTargetId) : _battle.PreviewTurn();
		_affectedTargetIds.Clear();
		// For a plain die the highlighted targets come from the engine. For an ability or
		// follow-up they are every unit whose health, shield or maximum health differs in the
		// forecast before the enemy turn.
		if (_previewingAction && _selectedHero >= 0 && !HasSelectedAbility && _hoverTargetId != null)
			_affectedTargetIds.UnionWith(_battle.GetActionTargetIds(_heroes[_selectedHero].Id, _hoverTargetId));
		else if (_previewingAction && _forecast != null)
			foreach (var entry in _forecast.BeforeEnemyTurn)
			{
				var unit = _heroes.Cast<Combatant>().Concat(_enemies).FirstOrDefault(member => member.Id == entry.Key);
				if (unit != null && (unit.Health != entry.Value.Health || unit.Shield != entry.Value.Shield || unit.MaxHealth != entry.Value.MaxHealth)) _affectedTargetIds.Add(entry.Key);
			}
	}
	private string _hoverTargetId;

	private CombatForecast PreviewSelected(string targetId)
	{
		// Follows the same order as UseSelectedOn, so the preview shows what a release on the
		// target would commit.
		if (_followUp && _followUpHeroId != null) return _battle.PreviewFollowUp(_followUpHeroId, targetId);
		if (_spell != null) return _battle.PreviewSpell(_spell.Id, targetId);
		if (_tactic != null) return _battle.PreviewTactic(_tactic, targetId);
		return _selectedHero >= 0 ? _battle.PreviewFace(_heroes[_selectedHero].Id, targetId) : _battle.PreviewTurn();
	}

	private void SetBattleFocus(BattleFocusEntry focus)
	{
		_battleFocus = focus;
		// Only hero and enemy entries name a target; a die entry gives null.
		string target = focus.Kind switch
		{
			BattleFocusKind.HeroTarget when focus.Index < _heroes.Count => _heroes[focus.Index].Id,
			BattleFocusKind.EnemyTarget when focus.Index < _enemies.Count => _enemies[focus.Index].Id,
			_ => null
		};
		// While a follow-up hero is being chosen the focus never previews; otherwise a target
		// previews only when a die or ability is selected.
		if (IsChoosingFollowUpHero) { _previewingAction = false; _hoverTargetId = null; }
		else if (target != null && (_selectedHero >= 0 || HasSelectedAbility)) { _hoverTargetId = target; _previewingAction = true; RefreshForecast(); }
	}

	private void ActivateBattleFocus()
	{
		if (_battleFocus is not { } focus) return;
		// A focused die is selected as a tap selects it (not while the table ignores taps).
		if (focus.Kind == BattleFocusKind.Die) { if (!_enemyTurnPresentationPending && _battleResult == null) TapDie(focus.Index); return; }
		if (IsChoosingFollowUpHero && focus.Kind == BattleFocusKind.HeroTarget) { SelectFollowUpHero(_heroes[focus.Index].Id); return; }
		// Activating a previewed target commits the selection on it.
		if (_hoverTargetId != null) UseSelectedOn(_hoverTargetId);
	}

	/// <summary>The arrow keys move the focus along a row (left, right) and between the rows (up, down): the enemies on the page, the dice, the heroes.</summary>
	private void MoveBattleFocus(Key key)
	{
		// Off-page and fallen enemies are not focusable, nor are fallen heroes' dice; hero cards
		// stay focusable even when their heroes have fallen.
		var entries = Enumerable.Range(0, _enemies.Count).Where(index => IsEnemyVisible(index) && _enemies[index].IsAlive).Select(index => new BattleFocusEntry(BattleFocusKind.EnemyTarget, index, EnemyRect(index)))
			.Concat(Enumerable.Range(0, _heroes.Count).Where(index => _heroes[index].IsAlive).Select(index => new BattleFocusEntry(BattleFocusKind.Die, index, DieRect(index))))
			.Concat(Enumerable.Range(0, _heroes.Count).Select(index => new BattleFocusEntry(BattleFocusKind.HeroTarget, index, HeroTargetRect(index)))).ToList();
		// Entries are grouped by their top edge and sorted top to bottom, then left to right.
		// Enemies, dice and hero cards therefore form separate rows, with enemies on two rows once
		// a page holds more than five.
		var rows = entries.GroupBy(entry => entry.Rect.Position.Y).OrderBy(row => row.Key).Select(row => row.OrderBy(entry => entry.Rect.Position.X).ToList()).ToList();
		int line = rows.FindIndex(row => row.Any(entry => entry.Kind == _battleFocus?.Kind && entry.Index == _battleFocus?.Index));
		// Nothing focused yet: the first press focuses the first die.
		if (line < 0) { if (entries.FindIndex(entry => entry.Kind == BattleFocusKind.Die) is var die and >= 0) SetBattleFocus(entries[die]); return; }
		int column = rows[line].FindIndex(entry => entry.Kind == _battleFocus.Value.Kind && entry.Index == _battleFocus.Value.Index);
		float x = rows[line][column].Rect.GetCenter().X;
		// Left and Right stop at the row's ends (Left on the first die stays there); Up and Down
		// pick, in the neighbouring row, the entry whose centre x is nearest.
		if (key is Key.Left or Key.Right) SetBattleFocus(rows[line][Math.Clamp(column + (key == Key.Left ? -1 : 1), 0, rows[line].Count - 1)]);
		else SetBattleFocus(rows[Math.Clamp(line + (key == Key.Up ? -1 : 1), 0, rows.Count - 1)].MinBy(entry => Math.Abs(entry.Rect.GetCenter().X - x)));
	}

	// ---- touch and mouse on the table ----
	private string TargetAt(Vector2 point)
	{
		// Visible enemies are tested first. A hero card gives its hero only when the point is not
		// on that hero's own die, and the mana rect gives the target "mana".
		for (int index = 0; index < _enemies.Count; index++)
			if (IsEnemyVisible(index) && EnemyRect(index).HasPoint(point)) return _enemies[index].Id;
		for (int index = 0; index < _heroes.Count; index++)
			if (HeroTargetRect(index).HasPoint(point) && TableDieAt(point) != index) return _heroes[index].Id;
		return TableManaRect().HasPoint(point) ? "mana" : null;
	}

	private void HandleTableInput(InputEvent @event)
	{
		// The hover point is tracked before the early return, so hints follow the mouse even
		// during the enemy presentation.
		if (@event is InputEventMouseMotion pointer) _tableHoverPoint = ToCanvas(pointer.Position);
		// While the enemy turn is presented or a result waits, the table takes no other input.
		if (_enemyTurnPresentationPending || _battleResult != null) return;
		switch (@event)
		{
			case InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: false } right: InspectAt(ToCanvas(right.Position)); break;
			case InputEventMouseButton { ButtonIndex: MouseButton.Left } button: TablePointer(ToCanvas(button.Position), button.Pressed, null); break;
			// A canceled finger (the system took the gesture) ends the press without acting.
			case InputEventScreenTouch { Canceled: true } canceled when _touchIndex == canceled.Index:
				_tablePressed = _tableDragging = _previewingAction = false; _touchIndex = null; _tablePressedDie = -1; _hoverTargetId = null; RefreshForecast(); break;
			// Only the finger that began the press, or any finger when none is pressed, is
			// followed.
			case InputEventScreenTouch touch when _touchIndex == null || _touchIndex == touch.Index: TablePointer(ToCanvas(touch.Position), touch.Pressed && !touch.Canceled, touch.Index); break;
			case InputEventMouseMotion motion when _tablePressed: TableDrag(ToCanvas(motion.Position)); break;
			// Mouse motion without a press previews only while a die or an ability is selected.
			case InputEventMouseMotion motion when _selectedHero >= 0 || HasSelectedAbility: TableHover(ToCanvas(motion.Position)); break;
			case InputEventScreenDrag drag when _tablePressed && drag.Index == _touchIndex: TableDrag(ToCanvas(drag.Position)); break;
		}
	}

	private void TablePointer(Vector2 point, bool down, int? finger)
	{
		if (down)
		{
			_tablePressed = true;
			_tableHoldSeconds = 0;
			_touchIndex = finger;
			_tablePressPoint = point;
			// A press on a target with something selected previews at once; a press on a die waits
			// for its release or a drag.
			_tablePressedDie = TableDieAt(point);
			if (_tablePressedDie < 0 && !IsChoosingFollowUpHero && TargetAt(point) is { } target && (_selectedHero >= 0 || HasSelectedAbility))
			{
				_hoverTargetId = target; _previewingAction = true; RefreshForecast();
			}
			return;
		}
		// A release ends only a gesture the table saw begin (Escape or a cancel has already ended it).
		if (!_tablePressed) return;
		// The gesture is copied out because the press state is reset before any action runs.
		bool dragged = _tableDragging;
		int die = _tablePressedDie;
		_tablePressed = _tableDragging = false;
		_touchIndex = null;
		_tablePressedDie = -1;
		string releaseTarget = TargetAt(point);
		if (dragged || _previewingAction)
		{
			_previewingAction = false;
			_hoverTargetId = null;
			// A drag commits only if it began on a die and ends on a target, selecting that die
			// first; a press preview commits on any target. Releasing elsewhere cancels, and a
			// drag also drops its die selection.
			if (releaseTarget != null && (dragged ? die >= 0 : true)) { if (dragged) _selectedHero = die; UseSelectedOn(releaseTarget); }
			else { if (dragged) _selectedHero = -1; RefreshForecast(); }
			return;
		}
		// A plain tap tries, in order, a die, a hero while a follow-up hero is chosen, a target
		// for the selection, a battle button, a status chip, then an enemy's details.
		if (die >= 0) { TapDie(die); return; }
		if (IsChoosingFollowUpHero && _heroes.FindIndex(hero => HeroTargetRect(_heroes.IndexOf(hero)).HasPoint(point)) is var heroIndex and >= 0) { SelectFollowUpHero(_heroes[heroIndex].Id); return; }
		if (releaseTarget != null && (_selectedHero >= 0 || HasSelectedAbility)) { UseSelectedOn(releaseTarget); return; }
		if (BattleButtonAt(point) is { } button && _nativeActions.TryGetValue(button, out var press)) { press(); return; }
		foreach (var hit in _battleStatusHits)
			if (hit.Rect.HasPoint(point)) { ShowNativeDetails(hit.Status.Name, hit.Status.Name + " " + hit.Status.Value + "\n" + hit.Status.Description, StatusIconTexture(hit.Status)); return; }
		int enemy = _enemies.FindIndex(member => IsEnemyVisible(_enemies.IndexOf(member)) && EnemyRect(_enemies.IndexOf(member)).HasPoint(point));
		// Boss enemies open the boss details, others the ordinary inspector.
		if (enemy >= 0) { if (_enemies[enemy].Traits?.Rules?.Boss != null) ShowBossDetails(_enemies[enemy]); else ShowNativeInspector(_enemies[enemy]); }
	}

	private void TableDrag(Vector2 point)
	{
		if (_tablePressedDie < 0) return;
		// A drag starts only once the pointer is 12 pixels from the press point; a move of (5, 5),
		// about 7.1 pixels, is still a tap.
		if (!_tableDragging && (point - _tablePressPoint).Length() < 12) return;
		if (!_tableDragging)
		{
			var hero = _heroes[_tablePressedDie];
			// A used die, or one whose face is unavailable, cannot be dragged, so the press stays
			// a tap.
			if (_battle.IsDieUsed(hero.Id) || _battle.GetFaceUnavailableReason(hero.Id) != null) return;
			_tableDragging = true;
			_selectedHero = _tablePressedDie;
		}
		_hoverTargetId = TargetAt(point);
		// The preview turns on only over a target that the selected hero's face can legally reach.
		_previewingAction = _hoverTargetId != null && _battle.GetValidTargetIds(_heroes[_selectedHero].Id).Contains(_hoverTargetId);
		RefreshForecast();
	}

	/// <summary>With a die or an ability selected, pointing at a legal target previews the action on it.</summary>
	private void TableHover(Vector2 point)
	{
		_hoverTargetId = TargetAt(point);
		// With an ability selected any target previews; with a die selected only its valid targets
		// do.
		_previewingAction = _hoverTargetId != null && (_selectedHero < 0 || _battle.GetValidTargetIds(_heroes[_selectedHero].Id).Contains(_hoverTargetId));
		RefreshForecast();
	}

	/// <summary>A tap keeps the die and selects it for a target; a second tap on the selected die releases both.</summary>
	private void TapDie(int index)
	{
		var hero = _heroes[index];
		if (!hero.IsAlive || _battle.IsDieUsed(hero.Id)) return;
		// Tapping the selected die again unkeeps and deselects it. Tapping another die keeps it
		// and drops any armed ability, but selects it only when its face is available, so an
		// unavailable face is kept without a target choice.
		if (_selectedHero == index) { hero.Die.IsLocked = false; _selectedHero = -1; }
		else
		{
			hero.Die.IsLocked = true;
			_spell = null; _tactic = null; ClearFollowUpSelection();
			_selectedHero = _battle.GetFaceUnavailableReason(hero.Id) == null ? index : -1;
		}
		_diceTray.Synchronize(TrayDice());
		RefreshForecast();
		RequestNativeRefresh();
	}

	private void InspectAt(Vector2 point)
	{
		// Hero cards are tested before enemies, and enemies off the current page are skipped.
		int hero = Enumerable.Range(0, _heroes.Count).FirstOrDefault(index => HeroTargetRect(index).HasPoint(point), -1);
		if (hero >= 0) { ShowNativeInspector(_heroes[hero]); return; }
		int enemy = Enumerable.Range(0, _enemies.Count).FirstOrDefault(index => IsEnemyVisible(index) && EnemyRect(index).HasPoint(point), -1);
		if (enemy >= 0) ShowNativeInspector(_enemies[enemy]);
	}

	/// <summary>Waits until the tray and the enemy presentation have settled.</summary>
	private async System.Threading.Tasks.Task SettleTable()
	{
		// Gives up after 600 frames even if something still animates, so the wait is bounded.
		for (int frame = 0; frame < 600 && (_diceTray.IsAnimating || _enemyTurnPresentationPending || _nativeRefreshQueued); frame++)
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	// ---- native battle controls ----
	private void BuildBattleControls()
	{
		// Both maps are rebuilt on every call; with no battle they are left empty.
		_battleButtons.Clear();
		_battleCommandLabels.Clear();
		if (_battle == null) return;
		var layer = new Control { Name = "p_battle", MouseFilter = Control.MouseFilterEnum.Ignore };
		layer.Size = TableSize;
		_battleRoot.AddChild(layer);
		// Place creates a button at the rect and registers its press in _nativeActions and under
		// its key in _battleButtons, where TablePointer and TickBattleTable find it.
		Button Place(string key, string name, string text, Rect2 rect, Action action, bool disabled = false)
		{
			var button = new Button { Name = name, Text = UiText(text), Disabled = disabled, Position = rect.Position, CustomMinimumSize = rect.Size };
			Action press = () => { _battleGuiPressed = false; action(); RequestNativeRefresh(); };
			// A press held on the button is remembered; a platform suspension forgets it, so its
			// late release commits nothing.
			button.GuiInput += @event => { if (@event is InputEventScreenTouch { Pressed: true } or InputEventMouseButton { Pressed: true } or InputEventKey { Pressed: true }) _battleGuiPressed = true; };
			button.Pressed += () => { if (_battleGuiPressed) press(); };
			_nativeActions[button] = press;
			layer.AddChild(button);
			_battleButtons[key] = button;
			return button;
		}
		var state = _battle.State;
		Place("Reroll:0", "p_battle_reroll", UiFormat("{0} ({1})", "Reroll", state.RerollsRemaining), TableRerollRect(), TableReroll, !CanTableReroll);
		// End turn is disabled during the enemy presentation, once a result is set, or when the
		// engine can neither end the turn nor continue a cantrip.
		Place("EndTurn:0", "p_battle_end", _battle.HasPendingCantrips ? "Continue" : "End turn", TableEndRect(), EndTurn, _enemyTurnPresentationPending || _battleResult != null || !_battle.CanEndTurn && !_battle.HasPendingCantrips);
		// Undo sits directly above End turn, with a 4-pixel gap.
		var undo = TableEndRect(); undo.Position -= new Vector2(0, undo.Size.Y + 4);
		Place("Undo:0", "p_battle_undo", "Undo", undo, UndoAction, !_battle.CanUndo);
		// The cantrip that Continue resolves next, named above Undo.
		if (_heroes.FirstOrDefault(hero => hero.Id == _battle.PendingCantripHeroId) is { } caster)
			layer.AddChild(new Label { Name = "p_battle_cantrip", Text = UiFormat("{0} ({1})", "Cantrip", caster.Name), Position = undo.Position - new Vector2(0, undo.Size.Y) });
		// Undo stays an ordinary button: it has no enlarged table touch target.
		_battleButtons.Remove("Undo:0");
		var abilities = BattleAbilities;
		// Five abilities per page: page 1 holds indices 5 to 9.
		for (int index = _spellPage * 5; index < Math.Min(abilities.Count, _spellPage * 5 + 5); index++)
		{
			// A slot selects the ability on the page shown when it is pressed (a page turn rebuilds the bar only on the next frame).
			int slot = index % 5;
			// A follow-up slot stays enabled even when unavailable, so pressing it shows the
			// reason through SelectAbility.
			Place("Spell:" + index, "p_battle_spell_" + index, abilities[index].Name, SpellRect(index), () => { if (_spellPage * 5 + slot < BattleAbilities.Count) SelectAbility(_spellPage * 5 + slot); }, AbilityUnavailableReason(abilities[index]) != null && !abilities[index].EquipmentFollowUp);
		}
		// Next wraps around: 7 abilities make (7 + 4) / 5 = 2 pages, so from page 1 it returns to
		// 0.
		if (abilities.Count > 5) Place("SpellNext:0", "p_battle_spell_next", "›", SpellNextRect(), () => _spellPage = (_spellPage + 1) % ((abilities.Count + 4) / 5));
		if (EnemyPageCount > 1)
		{
			var size = TableSize;
			// The enemy page arrows appear only with more than one page and are disabled at either
			// end.
			Place("EnemyPrevious:0", "p_battle_enemy_previous", "‹", new Rect2(0, size.Y * .18f, size.X * .04f, 40), () => ChangeEnemyPage(-1), _enemyPage == 0);
			Place("EnemyNext:0", "p_battle_enemy_next", "›", new Rect2(size.X * .96f, size.Y * .18f, size.X * .04f, 40), () => ChangeEnemyPage(1), _enemyPage >= EnemyPageCount - 1);
		}
		Place("Menu:0", "p_header_menu", "Pause", new Rect2(TableSize.X - 90, 4, 86, 30), ReturnToMenu);
		Place("RunEffects:0", "p_header_run_effects", "Run effects", new Rect2(TableSize.X - 200, 4, 106, 30), ShowRunEffects);
		var status = new Label { Name = "adventure_status", Text = UiText(_message), Position = new Vector2(TableSize.X * .05f, TableSize.Y * .36f) };
		layer.AddChild(status);
		// The round label also shows the current node's number over the node count, or 1/1 without
		// a run.
		var round = new Label { Name = "p_battle_round", Text = UiText("ROUND " + state.RoundNumber + "  ·  " + (_run?.CurrentNode?.Number ?? 1) + "/" + (_run?.Nodes.Count ?? 1)), Position = new Vector2(8, 4) };
		layer.AddChild(round);
	}

	// ---- drawing ----
	public override void _Draw()
	{
		if (_mode != UiMode.Battle || _battle == null) return;
		// The hit and hint lists are refilled on every draw, so taps and hints match what was last
		// drawn.
		_battleStatusHits.Clear();
		_visualHints.Clear();
		for (int index = 0; index < _heroes.Count; index++) DrawCombatant(_heroes[index], HeroTargetRect(index));
		for (int index = 0; index < _enemies.Count; index++) if (IsEnemyVisible(index)) DrawCombatant(_enemies[index], EnemyRect(index));
		DrawBattleTable();
		DrawArchetypeFeedback(this);
		// The keyboard focus: an outline around the focused die, hero or enemy.
		if (_battleFocus is { } focus) DrawRect(focus.Rect.Grow(3), new Color("ffd17b"), false, 2);
		// The last matching hint wins, so a health bar hint, added after its card's follow-up
		// hint, shows over it.
		_hoverHint = _visualHints.LastOrDefault(hint => hint.Rect.HasPoint(_tableHoverPoint)).Text ?? "";
		DrawHoverHint();
	}

	/// <summary>Health now and in the forecast; a changed capacity shows both bands: right after the action and after the enemy turn.</summary>
	private string HealthBarHint(Combatant unit, int health, int maxHealth)
	{
		// With 12/20 now and 7 forecast before the enemy turn, a line "HP 12 → 7" is added;
		// capacity changes add their own lines.
		string text = "HP " + health + "/" + maxHealth;
		if (_forecast?.BeforeEnemyTurn.GetValueOrDefault(unit.Id) is { } before && before.Health != health) text += "\nHP " + health + " → " + before.Health;
		if (_forecast?.BeforeEnemyTurn.GetValueOrDefault(unit.Id) is { } action && action.MaxHealth != maxHealth) text += "\nMaximum HP " + maxHealth + " → " + action.MaxHealth;
		if (_forecast?.AfterEnemyTurn.GetValueOrDefault(unit.Id) is { } after && after.MaxHealth != maxHealth) text += "\nMaximum HP " + maxHealth + " → " + after.MaxHealth + " after the enemy turn";
		return text;
	}

	private void DrawCombatant(Combatant unit, Rect2 rect)
	{
		var vitals = PresentedVitals(unit);
		DrawRect(rect, vitals.IsAlive ? new Color(.12f, .13f, .18f) : new Color(.3f, .1f, .1f));
		// A maximum of zero or below draws an empty bar instead of dividing by zero.
		float share = vitals.MaxHealth <= 0 ? 0 : vitals.Health / (float)vitals.MaxHealth;
		DrawRect(new Rect2(rect.Position.X + 4, rect.End.Y - 14, (rect.Size.X - 8) * share, 10), new Color("58c46a"));
		// A thin yellow band above the bar shows the forecast health before the enemy turn,
		// clamped to the bar's width.
		if (_forecast?.BeforeEnemyTurn.GetValueOrDefault(unit.Id) is { } forecast && forecast.Health != vitals.Health)
			DrawRect(new Rect2(rect.Position.X + 4, rect.End.Y - 18, (rect.Size.X - 8) * Math.Clamp(forecast.Health / (float)Math.Max(1, forecast.MaxHealth), 0, 1), 3), new Color("e0c04a"));
		if (_followUp && _followUpHeroId != null && _battle.GetActionTargetIds(_followUpHeroId, unit.Id).Count > 0) _visualHints.Add((rect, FollowUpEffectText(unit.Id)));
		_visualHints.Add((new Rect2(rect.Position.X + 4, rect.End.Y - 14, rect.Size.X - 8, 10), HealthBarHint(unit, vitals.Health, vitals.MaxHealth)));
		var statuses = BattleStatusValues(unit);
		for (int index = 0; index < statuses.Count; index++)
		{
			// Chips are 24 pixels wide on a 26-pixel step, in a row just above the health bar.
			var chip = new Rect2(rect.Position.X + 4 + index * 26, rect.End.Y - 42, 24, 24);
			DrawRect(chip, new Color(.2f, .2f, .28f));
			var icon = StatusIconTexture(statuses[index]);
			DrawTexture(icon, chip.Grow(-3));
			// Each chip's rect is recorded, so a later tap can open that status's details.
			_battleStatusHits.Add(new BattleStatusHit(chip, unit, statuses[index]));
		}
	}

	/// <summary>The status chips of one unit: forecast value first, live value second, with the full rule text.</summary>
	private List<BattleStatusValue> BattleStatusValues(Combatant unit)
	{
		var result = new List<BattleStatusValue>();
		var forecast = _forecast?.BeforeEnemyTurn.GetValueOrDefault(unit.Id)?.Statuses;
		// Keys come from both the live statuses and the forecast, so a status the preview would
		// add also gets a chip.
		var keys = unit.Statuses.Keys.Concat(forecast?.Keys ?? Enumerable.Empty<string>()).Distinct().ToList();
		foreach (string key in keys)
		{
			int live = unit.Statuses.TryGetValue(key, out var value) ? value : 0;
			int shown = forecast != null ? forecast.GetValueOrDefault(key) : live;
			// With a forecast a chip shows only if the forecast value is positive; without one,
			// only if the live value is.
			if (shown <= 0 && (forecast != null || live <= 0)) continue;
			string description = key switch
			{
				"poison" => UiText("Poison persists for this battle; at round end it deals damage after regeneration is offset."),
				"regeneration" => UiText("At round end, regeneration heals after poison is offset, then decreases by 1."),
				_ => UiText(VisualIconName(key)) + ": " + UiText(_catalog.Keywords.FirstOrDefault(keyword => keyword.Id == key)?.Description ?? "")
			};
			result.Add(new BattleStatusValue(key, key, UiText(VisualIconName(key)), shown, live, description, UiText("This round")));
		}
		// Shield shows what the table presents, so a boss impact still being played keeps its pre-impact shield.
		if (PresentedVitals(unit).Shield is > 0 and var shield)
			result.Add(new BattleStatusValue("shield", "shield", UiText("Shield"), shield, unit.Shield, UiText("Shield absorbs damage until the round ends."), UiText("This round")));
		// With a forecast, a status missing from it is passed as 0; without a forecast the live
		// value is passed.
		AddArchetypeStatuses(unit, unit.Statuses.ToDictionary(entry => entry.Key, entry => forecast?.GetValueOrDefault(entry.Key) ?? entry.Value), result);
		return result;
	}

	/// <summary>The counter and relay statuses have their own archetype icons; the others use their status icon.</summary>
	private Texture2D StatusIconTexture(BattleStatusValue status) => UiIconTexture(status.Key is "counterattack" or "relay" ? "archetype_" + status.Key : status.Icon);

	/// <summary>
	/// Splits on underscores and capitalizes only the first part: "health_cell" becomes "Health
	/// cell".
	/// </summary>
	private static string VisualIconName(string key) => string.Join(" ", key.Split('_').Select((part, index) => index == 0 && part.Length > 0 ? char.ToUpperInvariant(part[0]) + part[1..] : part));

	/// <summary>What the table shows, from the model only (used to prove that previews and idle frames change nothing).</summary>
	private string VisualBattleSnapshot() => _battle == null ? _mode.ToString() : string.Join("|", new[]
	{
		_mode.ToString(), _battle.State.RoundNumber + ":" + _battle.State.Phase + ":" + _battle.State.RerollsRemaining + ":" + _battle.TotalMana,
		string.Join(",", _heroes.Select(hero => hero.Id + "=" + hero.Health + "/" + hero.MaxHealth + "+" + hero.Shield + "@" + hero.Die.CurrentFaceIndex + (hero.Die.IsLocked ? "L" : "") + (_battle.IsDieUsed(hero.Id) ? "U" : ""))),
		string.Join(",", _enemies.Select(enemy => enemy.Id + "=" + enemy.Health + "/" + enemy.MaxHealth + "+" + enemy.Shield + (enemy.IsAlive ? "" : "X")))
	});

	/// <summary>The live rule state (statuses as they stand, not as forecast), to prove that previews change nothing.</summary>
	private string RulePresentationSnapshot() => string.Join("\n", _heroes.Cast<Combatant>().Concat(_enemies)
		.SelectMany(unit => BattleStatusValues(unit).Where(status => status.LiveValue > 0).Select(status => unit.Id + ":" + status.Key + ":" + status.LiveValue + ":" + status.Description)));

	/// <summary>Advances every presentation clock by <paramref name="seconds"/>; true once nothing is left to present.</summary>
	private bool SeekPresentation(PresentationHost host, float seconds)
	{
		// Effects advance first, then every queued action runs, including any queued while the
		// queue drains.
		TickCombatFx(seconds);
		while (PresentationQueue.Count > 0) PresentationQueue.Dequeue()();
		// Finished only when no combat or boss effect is left.
		return _combatFx.Count == 0 && _bossFx.Count == 0;
	}

	/// <summary>
	/// Slot numbers count from 1 in hero order.
	/// </summary>
	private string HeroSlotName(Hero hero) => UiText(hero.Name) + " #" + (_heroes.IndexOf(hero) + 1);
	private string HeroFaceHint(Hero hero) => FullFace(hero.Die.CurrentFace);
	private string EnemyHoverLabel(Enemy enemy) => UiText(enemy.Name) + " " + enemy.Health + "/" + enemy.MaxHealth;
	private string FullFace(Face face)
	{
		// Kinds not listed here read as "Effect".
		string name = face.Kind switch
		{
			FaceKind.Attack or FaceKind.Damage or FaceKind.Hit or FaceKind.Single => "Damage",
			FaceKind.Block or FaceKind.Shield => "Block", FaceKind.Heal => "Heal", FaceKind.Mana => "Mana",
			FaceKind.Blank => "Blank", FaceKind.Summon => "Summon", _ => "Effect"
		};
		// Keywords use their catalog name when known, else the formatted id; a null keyword list
		// counts as empty.
		var keywords = (face.Keywords ?? Array.Empty<string>()).Select(id => UiText(_catalog.Keywords.FirstOrDefault(keyword => keyword.Id == id)?.Name ?? VisualIconName(id))).ToArray();
		return UiText(name) + " " + face.Value + (keywords.Length > 0 ? " [" + string.Join(", ", keywords) + "]" : "");
	}
	/// <summary>A side as the inspector and the compendium write it: only an attack side reads "ATK".</summary>
	private string SideText(int side, Face face) => VisualIconForFace(face) == "damage"
		? UiFormat("Side {0}: ATK {1}", side, face.Value) + " " + FullFace(face) : UiFormat("Side {0}: {1}", side, FullFace(face));
	/// <summary>
	/// The value is replaced only in a with-copy for this text; each keyword adds a line with its
	/// catalog name and description, or just its id.
	/// </summary>
	private string FaceRuleDescription(Face face, int value) => FullFace(face with { Value = value }) + string.Concat((face.Keywords ?? Array.Empty<string>())
		.Select(id => "\n" + (_catalog.Keywords.FirstOrDefault(keyword => keyword.Id == id) is { } keyword ? keyword.Name + ": " + keyword.Description : id)));
}
