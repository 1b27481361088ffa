/*
 * Builds the overlay pages (settings, help, compendium, unit inspector and text-mod editor) and
 * the helpers they share for drawing dice, wording monster rules, caching art and saving setup
 * state. Each Build method adds Godot controls under a NativePage, and the button callbacks only
 * change fields on Main; the Open and Close methods set their flag and call RebuildNativeUi so the
 * page is built again from those fields. The compendium keeps a back stack of category, selection
 * and search, and the inspector reads the unit and text that ShowNativeInspector stores before it
 * rebuilds. Setup checkpoints go through SaveRunSetupJson and LoadRunSetupJson, and text mods are
 * checked by ValidateMod before a run is started from the same JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Die.Core.Achievements;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// Panels: settings, help, compendium, inspector, text-mod editor; art lookups and small descriptions.
public partial class Main
{
	private const int W = 1280, H = 720;
	private const string EquipmentPassive = "Equipment passive";
	private const string FollowUpShortCost = "1/R";
	private const string ChooseFollowUpHero = "Follow-up: choose a hero with a usable attack face. Esc cancels.";
	/// <summary>
	/// The compendium tab in view, pushed to and popped from the back stack together with the
	/// selection and the search.
	/// </summary>
	private CompendiumCategory _compendiumCategory = CompendiumCategory.Heroes;
	/// <summary>
	/// Id of the expanded compendium entry, or null when no entry is open; a change of tab and
	/// CloseCompendium both reset it.
	/// </summary>
	private string _compendiumSelectedId;
	private bool _modEditorOpen;
	private string _modText = "", _modStatus = "";
	private bool _modStatusError;
	/// <summary>
	/// Monster rules of the inspected enemy as one block of "Label: text" lines; it is empty for
	/// heroes and for enemies that have no listed rules.
	/// </summary>
	private string _inspectRecovery;
	/// <summary>
	/// _archiveFlatDie picks the flat row or the net for every die board. _inspectAdditionalHidden
	/// is a single flag shared by every collapsible section in the inspector.
	/// </summary>
	private bool _archiveFlatDie, _inspectAdditionalHidden;
	private Theme ArchiveTheme => MenuTheme;
	private static readonly string[] HelpIconKeysAll = VisualIconKeys;

	/// <summary>
	/// Demo builds and demo runs both get the shorter demo icon list, so help never names icons
	/// that a demo game does not show.
	/// </summary>
	private IReadOnlyList<string> HelpIconKeys => DemoBuildEnabled || _run?.IsDemo == true ? DemoHelpIconKeys : VisualIconKeys;

	// ---- settings ----
	private void OpenSettings() { _settingsOpen = true; RebuildNativeUi(); }

	private void BuildSettings()
	{
		var page = NativePage("Settings", "settings_page");
		// Each slider writes its value back through set and saves at once, so nothing waits for
		// the Close button. For example, a slider dragged to 35 stores 0.35.
		HSlider Volume(string name, string label, float value, Action<float> set)
		{
			MenuLabel(page, label, 14, "ink");
			// The slider shows percent; the setting keeps 0–1.
			var slider = new HSlider { Name = name, MinValue = 0, MaxValue = 100, Step = 1, Value = value * 100, CustomMinimumSize = new Vector2(240, 32) };
			slider.ValueChanged += changed => { set((float)changed / 100f); SaveSettings(); };
			page.AddChild(slider);
			return slider;
		}
		Volume("menu_volume_master", "Master volume", _masterVolume, value => _masterVolume = value);
		Volume("menu_volume_music", "Music volume", _musicVolume, value => _musicVolume = value);
		Volume("menu_volume_sfx", "Effects volume", _sfxVolume, value => _sfxVolume = value);
		// The label gets a check mark only while the option is on, and it is read at build time,
		// so it changes when the page is rebuilt.
		NativeButton(page, "menu_reduced_motion", UiText("Reduced motion") + (_menuReducedMotion ? " ✓" : ""), () => { _menuReducedMotion = !_menuReducedMotion; SaveSettings(); });
		var sizes = MenuRow(page, 6);
		MenuLabel(sizes, "Card text size", 14, "ink");
		for (int index = 0; index < HeroCardTextLabels.Length; index++)
		{
			// Copies the loop index, because a lambda that captured index itself would see its
			// last value and every button would choose the same size.
			int size = index;
			NativeButton(sizes, "menu_card_text_" + index, HeroCardTextLabels[index], () => { _cardTextSize = size; SaveSettings(); });
		}
		// The button shows the native name of the first locale that differs from the current one,
		// which is the language a press switches to; "Language" is shown if no other locale
		// exists.
		NativeButton(page, "menu_language", Languages.Locales.FirstOrDefault(locale => locale.Code != _language)?.NativeName ?? "Language", ToggleLanguage);
		NativeButton(page, "p_overlay_close", "Close", () => _settingsOpen = false);
	}

	// ---- help ----
	private void BuildHelp()
	{
		var page = NativePage("Help", "help_page");
		// On handheld screens every paragraph is shown; elsewhere the first paragraph is left out.
		foreach (string paragraph in HandheldUi ? MobileBattleHelpParagraphs : MobileBattleHelpParagraphs.Skip(1)) MenuLabel(page, paragraph, 14, "ink");
		var icons = new GridContainer { Columns = 4 };
		page.AddChild(icons);
		foreach (string key in HelpIconKeys) MenuLabel(icons, VisualIconName(key), 12, "muted");
		NativeButton(page, "p_overlay_close", "Close", () => _help = false);
	}

	// ---- compendium ----
	private ContentCatalog CompendiumCatalog => _compendiumCatalog ?? _catalog;
	private IEnumerable<HeroDefinition> CompendiumHeroes => CompendiumCatalog.Heroes.Where(hero => Matches(hero.Name));
	/// <summary>
	/// Burst is put first and DistinctBy keeps the first item for each Id, so Burst is listed once
	/// even when a hero carries the same spell, and a spell shared by several heroes appears only
	/// once.
	/// </summary>
	private IEnumerable<SpellDefinition> CompendiumSpells => CompendiumCatalog.Heroes.Select(hero => hero.Spell).Where(spell => spell != null)
		.Prepend(CombatEngine.Burst).DistinctBy(spell => spell.Id).Where(spell => Matches(spell.Name));
	/// <summary>
	/// An empty search matches everything. Otherwise the search text is checked against both the
	/// translated and the raw name, ignoring case, so "gob" matches an entry named "Goblin" in
	/// either language.
	/// </summary>
	private bool Matches(string text) => _compendiumSearch.Length == 0 || UiText(text).Contains(_compendiumSearch, StringComparison.OrdinalIgnoreCase) || text.Contains(_compendiumSearch, StringComparison.OrdinalIgnoreCase);

	private void OpenCompendium()
	{
		_compendiumOpen = true;
		// The catalog is chosen only on the first opening and then reused; demo builds browse the
		// catalog that DemoRunRules derives from the full one.
		_compendiumCatalog ??= DemoBuildEnabled ? DemoRunRules.CreateCatalog(_catalog) : _catalog;
		// Each opening starts with an empty back stack, so Back cannot return to a page from an
		// earlier visit.
		_compendiumHistory.Clear();
		RebuildNativeUi();
	}

	private void CloseCompendium() { _compendiumOpen = false; _compendiumSelectedId = null; _compendiumSearch = ""; RebuildNativeUi(); }

	private void BuildCompendium()
	{
		var page = NativePage("Compendium", "compendium_page");
		var tabs = MenuRow(page, 6);
		foreach (var category in Enum.GetValues<CompendiumCategory>())
			NativeButton(tabs, "p_compendium_tab_" + category.ToString().ToLowerInvariant(), category.ToString(), () => { _compendiumHistory.Push(new(_compendiumCategory, _compendiumSelectedId, _compendiumSearch)); _compendiumCategory = category; _compendiumSelectedId = null; });
		var search = new LineEdit { Name = "p_compendium_search", Text = _compendiumSearch, PlaceholderText = UiText("Search") };
		search.TextChanged += text => { _compendiumSearch = text; RequestNativeRefresh(); };
		page.AddChild(search);
		// Back appears only while the stack holds something, and pressing it restores all three
		// saved values together.
		if (_compendiumHistory.Count > 0) NativeButton(page, "p_compendium_back", "Back", () => { var back = _compendiumHistory.Pop(); _compendiumCategory = back.Category; _compendiumSelectedId = back.SelectedId; _compendiumSearch = back.Search; });
		IEnumerable<(string Id, string Name, string Text)> entries = _compendiumCategory switch
		{
			CompendiumCategory.Heroes => CompendiumHeroes.Select(hero => (hero.Id, hero.Name, HeroSummary(hero))),
			CompendiumCategory.Monsters => CompendiumCatalog.Monsters.Where(monster => Matches(monster.Name)).Select(monster => (monster.Id, monster.Name, monster.Description)),
			CompendiumCategory.Spells => CompendiumSpells.Select(spell => (spell.Id, spell.Name, SpellDescription(spell))),
			CompendiumCategory.Items => CompendiumCatalog.Items.Where(item => Matches(item.Name)).Select(item => (item.Id, item.Name, item.Description)),
			_ => CompendiumCatalog.Keywords.Where(keyword => Matches(keyword.Name)).Select(keyword => (keyword.Id, keyword.Name, keyword.Description))
		};
		foreach (var (id, name, text) in entries)
		{
			var row = MenuRow(page, 8);
			// Opening an entry also pushes history and resets the chosen die side to -1, so the
			// new entry shows no side's rule until a side is picked.
			NativeButton(row, "p_compendium_open_" + id, name, () => { _compendiumHistory.Push(new(_compendiumCategory, _compendiumSelectedId, _compendiumSearch)); _compendiumSelectedId = id; _compendiumItemSide = -1; });
			// Only the selected entry gets a detail panel, which is added under its row button.
			if (id == _compendiumSelectedId)
			{
				var detail = AdventurePanel(page, "p_compendium_detail", true);
				MenuLabel(detail, name, 18, "ink");
				if (_compendiumCategory == CompendiumCategory.Items && CompendiumCatalog.Items.FirstOrDefault(item => item.Id == id) is { } item) BuildCompendiumItem(detail, item);
				else MenuLabel(detail, text, 14, "muted");
				// Only heroes and monsters have dice. The id comes from the list just built from
				// the same catalog, so First finds the entry.
				var faces = _compendiumCategory switch { CompendiumCategory.Heroes => CompendiumCatalog.Heroes.First(hero => hero.Id == id).Faces, CompendiumCategory.Monsters => CompendiumCatalog.Monsters.First(monster => monster.Id == id).Faces, _ => null };
				if (faces != null) ArchiveDie(detail, "p_compendium", side => faces[side], _compendiumItemSide, side => _compendiumItemSide = side);
				// The side's rule is described only once a side has been picked, because
				// _compendiumItemSide stays -1 until then.
				if (faces != null && _compendiumItemSide >= 0) MenuLiteralLabel(detail, FaceRuleDescription(faces[_compendiumItemSide], faces[_compendiumItemSide].Value), 12, "muted");
				NativeButton(detail, "p_compendium_copy", "Copy", () => DisplayServer.ClipboardSet(UiText(name) + "\n" + UiText(text)));
			}
		}
		NativeButton(page, "p_overlay_close", "Close", CloseCompendium);
	}

	/// <summary>
	/// Gives a header such as "Tier 2 · Tank · 8 HP", followed by one line for each face numbered
	/// from 1 in die order.
	/// </summary>
	private string HeroSummary(HeroDefinition hero) => UiFormat("Tier {0}", hero.Tier) + " · " + UiText(hero.Role.ToString()) + " · " + hero.MaxHealth + " HP\n"
		+ string.Join("\n", hero.Faces.Select((face, index) => SideText(index + 1, face)));

	private void BuildCompendiumItem(Node parent, ItemDefinition item)
	{
		MenuLabel(parent, item.Description, 14, "muted");
		// The heading lists the names of all equipment rules in one line, and the next line adds
		// the full description of each rule.
		if (item.BattleRules is { Length: > 0 } rules)
			MenuLiteralLabel(parent, UiFormat(EquipmentAbilitiesFormat, string.Join(", ", rules.Select(rule => UiText(CombatRuleName(rule))))), 12, "gold");
		if (item.BattleRules is { Length: > 0 }) foreach (var rule in item.BattleRules) MenuLiteralLabel(parent, CombatRuleDescription(rule), 12, "muted");
	}

	/// <summary>
	/// Uses the name of the item that granted the rule, or the rule's own name when no catalog item
	/// has that id.
	/// </summary>
	private string ItemName(ContentCatalog catalog, EquippedCombatRule rule) => UiText(catalog.Items.FirstOrDefault(item => item.Id == rule.ItemId)?.Name ?? CombatRuleName(rule.Rule));

	// ---- inspector ----
	private void ShowNativeInspector(Combatant unit)
	{
		_inspected = unit;
		// A new unit starts with no face selected, so the face description stays hidden until a
		// side is clicked.
		_inspectFace = -1;
		var lines = new List<(string Label, string Text)>();
		// Only enemies get rule explanations; for a hero the list stays empty and _inspectRecovery
		// ends up as an empty string.
		if (unit is Enemy enemy) AddEnemyExplanations(enemy, lines, enemy.Die.Definition.Faces);
		_inspectRecovery = string.Join("\n", lines.Select(line => UiText(line.Label) + ": " + UiText(line.Text)));
		// The rule text the inspector explains: the unit's statuses and its monster rules.
		string intent = unit is Enemy { IsAlive: true, Intent: { } face } foe && _battle != null ? UiText("Intent") + ": " + FullFace(face with { Value = _battle.GetIntentValue(foe.Id) }) : "";
		// The lines are statuses first, then the intent, then the monster rules; the Where removes
		// the empty intent of heroes or dead enemies and the empty rule text of heroes.
		_nativeDetailText = string.Join("\n", BattleStatusValues(unit).Select(status => status.Name + " " + status.Value + ": " + status.Description).Append(intent).Append(_inspectRecovery).Where(line => line.Length > 0));
		RebuildNativeUi();
	}

	private void BuildInspector()
	{
		var unit = _inspected;
		var page = NativePage(UiText(unit.Name), "p_inspect");
		var vitals = PresentedVitals(unit);
		MenuLiteralLabel(page, UiText("Health") + " " + vitals.Health + "/" + vitals.MaxHealth + " · " + UiText("Shield") + " " + vitals.Shield, 14, "ink");
		var inspect = new InspectScope { owner = this, subject = unit };
		// The same shared flag picks both the layout and which handler records the selected side,
		// so switching layouts changes the way a selection is stored.
		ArchiveDie(page, "p_inspect", inspect.FaceAt, _inspectFace, _archiveFlatDie ? inspect.SelectFlatFace : inspect.SelectNetFace);
		if (_inspectFace >= 0) MenuLiteralLabel(page, FaceStateDescription(unit, _inspectFace), 12, "muted");
		foreach (var status in BattleStatusValues(unit)) MenuLiteralLabel(page, status.Name + " " + status.Value + ": " + status.Description, 12, "muted");
		// The section's toggle shows and hides its content.
		VBoxContainer Additional(string title)
		{
			NativeButton(page, "p_inspect_additional_toggle", title, () => _inspectAdditionalHidden = !_inspectAdditionalHidden);
			var more = AdventurePanel(page, "p_inspect_additional_content");
			((Control)more.GetParent()).Visible = !_inspectAdditionalHidden;
			return more;
		}
		if (_inspectRecovery is { Length: > 0 } recovery)
		{
			var more = Additional("Monster rules");
			// The rule text is split into pages by InspectorTextPages, and every line of every
			// page is added to the same section.
			foreach (var lines in InspectorTextPages(new[] { ("Monster rules", recovery) })) foreach (string line in lines) MenuLiteralLabel(more, line, 12, "ink");
		}
		if (unit is Hero hero)
		{
			var more = Additional(EquipmentPassive);
			MenuLabel(more, "Next encounter", 12, "gold");
			MenuLabel(more, "Full health next encounter if this hero finishes without falling. Equipment and promotions change the final maximum.", 12, "ink");
			foreach (var rule in hero.CombatRules) { MenuLabel(more, CombatRuleName(rule.Rule), 12, "gold"); MenuLiteralLabel(more, CombatRuleDescription(rule.Rule), 12, "ink"); }
		}
		NativeButton(page, "p_overlay_close", "Close", CloseNativeOverlay);
	}

	/// <summary>A die on its dotted board, as a net or a flat row switched by the layout buttons; each side a button that selects it. The focus is linked once the page is built.</summary>
	private void ArchiveDie(Node parent, string prefix, Func<int, Face> faceAt, int selected, Action<int> select)
	{
		// The scope carries the select callback into the layout, painter and face-button objects,
		// which all act on this one die.
		var scope = new ArchiveDieScope { owner = this, select = select };
		var layouts = MenuRow(parent, 6);
		NativeButton(layouts, prefix + "_layout_net", "Net", scope.ShowNet);
		NativeButton(layouts, prefix + "_layout_flat", "Flat", scope.ShowFlat);
		var board = new PanelContainer { Name = prefix + "_die_board" };
		board.Draw += new DiceBoardPainter { panel = board, scope = scope }.Draw;
		parent.AddChild(board);
		FaceNet(board, prefix + "_die", _archiveFlatDie, (net, side) => NativeButton(net, prefix + "_face_" + side + "_activate", SideText(side + 1, faceAt(side)), new FaceButton { side = side, scope = scope }.Pressed));
		// Focus is applied with CallDeferred, which runs after the page's nodes have been added,
		// so the selected side's button can be found by name. With no selection the name is null.
		Callable.From(new ArchiveFocus { root = _nativeRoot, prefix = prefix, name = selected >= 0 ? prefix + "_face_" + selected + "_activate" : null }.Apply).CallDeferred();
	}

	/// <summary>A die's six sides in a grid: a net (EquipmentFaceNetSlots) or a flat row. side adds a side's control to the grid; its tooltip names the side's position.</summary>
	private void FaceNet(Node parent, string name, bool flat, Func<GridContainer, int, Control> side)
	{
		// The flat layout is six sides in one row. The net uses four columns laid out by
		// EquipmentFaceNetSlots.
		var net = new GridContainer { Name = name, Columns = flat ? 6 : 4 };
		parent.AddChild(net);
		foreach (int index in flat ? Enumerable.Range(0, 6) : EquipmentFaceNetSlots)
			if (index < 0) net.AddChild(new Control());
			else side(net, index).TooltipText = UiText(FacePositions[index]);
	}

	/// <summary>Monster rules in words (label, text): defenses, health cells, execution, auras and round-start shield.</summary>
	private void AddEnemyExplanations(Enemy enemy, List<(string Label, string Text)> lines, IReadOnlyList<Face> faces)
	{
		// Traits or Rules may be missing; in that case only the run-wide shield and the targeting
		// shapes are added.
		var rules = enemy.Traits?.Rules;
		if (rules != null)
		{
			if (rules.Armor > 0) lines.Add(("Armor", "Blocks " + rules.Armor + " of every hit."));
			if (rules.AllHealthTough) lines.Add(("Tough", "Each hit removes at most 1 health."));
			if (rules.ExecutionHitThreshold > 0) lines.Add(("Execution", "Five-hit execution: defeated after " + rules.ExecutionHitThreshold + " hits."));
			foreach (var cell in rules.HealthCells ?? Array.Empty<HealthCellRule>())
				lines.Add((cell.Kind switch { HealthCellKind.Invulnerable => "Invulnerable body", HealthCellKind.SpawnCells => "Spawn cells", _ => cell.Threshold > 0 ? "Delayed threshold" : "Health cell" }, HealthCellDescription(cell)));
			foreach (var aura in rules.Auras ?? Array.Empty<AuraRule>()) lines.Add(("Aura", AuraDescription(aura.Kind, aura.Value)));
		}
		// The shield bonus comes from the run's modifiers, not from the monster, so every enemy in
		// the run shows this line.
		if (_run?.Modifiers is { } modifiers && modifiers.MonsterRoundStartShield > 0) lines.Add(("Recovery", "Gains " + modifiers.MonsterRoundStartShield + " shield at each round start."));
		// Single-target faces need no explanation. Every other shape is described once: a die with
		// two All faces and one Adjacent face adds exactly two Shape lines.
		foreach (var shape in faces.Where(face => face.Targeting != TargetShape.Single).Select(face => face.Targeting).Distinct()) lines.Add(("Shape", ShapeDescription(shape)));
	}

	/// <summary>
	/// The default arm covers aura kinds without written text and shows the raw kind and amount.
	/// </summary>
	private static string AuraDescription(AuraKind kind, int amount) => kind switch
	{
		AuraKind.SourceDamage => "Aura: while this source lives, the damaging faces of affected heroes deal " + amount + " more damage.",
		AuraKind.Technique => "Aura: while this source lives, affected faces gain " + amount + ".",
		AuraKind.Specialization => "Aura: while this source lives, matching faces gain " + amount + ".",
		AuraKind.ReverseFaction => "Aura: while this source lives, affected heroes must act against their own side.",
		_ => "Aura " + kind + " " + amount + "."
	};

	private MonsterDefinition EnemyDefinition(Enemy enemy) => _catalog.Monsters.FirstOrDefault(monster => monster.Id == enemy.DefinitionId);

	/// <summary>
	/// Cells of an unlisted kind use the generic wording, and the delayed threshold is added only
	/// when it is above zero.
	/// </summary>
	private string HealthCellDescription(HealthCellRule cell) => cell.Kind switch
	{
		HealthCellKind.Invulnerable => "Invulnerable body: at " + cell.Health + " health it ignores damage.",
		HealthCellKind.Shatter => "Health cell: at " + cell.Health + " health the rest shatters.",
		HealthCellKind.SpawnCells => "Spawn cells: at " + cell.Health + " health Stun, then Summon 1 " + SummonRuleName(cell.SummonRule) + ".",
		_ => "Health cell: at " + cell.Health + " health it triggers" + (cell.Threshold > 0 ? " (Delayed threshold " + cell.Threshold + ")" : "") + "."
	};

	/// <summary>
	/// Falls back to the raw monster id when no monster has that id, and to an empty string when
	/// the id is null.
	/// </summary>
	private string SummonRuleName(string monsterId) => UiText(_catalog.Monsters.FirstOrDefault(monster => monster.Id == monsterId)?.Name ?? monsterId ?? "");
	private static string ShapeDescription(TargetShape shape) => shape switch
	{
		TargetShape.All => "Hits every target.",
		TargetShape.Adjacent => "Also hits the targets beside it.",
		_ => "Hits " + shape + "."
	};

	private Face InspectedFace(Combatant unit, int side) => unit.Die.Definition.Faces[side];

	/// <summary>
	/// The battle-only states (spent, petrified, active auras) are added only for a hero during a
	/// battle. The face's rule text is always the last line.
	/// </summary>
	private string FaceStateDescription(Combatant unit, int side)
	{
		var face = unit.Die.Definition.Faces[side];
		var parts = new List<string>();
		if (_battle != null && unit is Hero hero)
		{
			if (_battle.GetSpentFaceIndices(hero.Id).Contains(side)) parts.Add("Spent Single-use");
			if (_battle.IsFacePetrified(hero.Id, side)) parts.Add("Petrified");
			if (_battle.GetActiveAuras(hero.Id).Count > 0) parts.Add("Source: " + string.Join(", ", _battle.GetActiveAuras(hero.Id)));
		}
		parts.Add(FaceRuleDescription(face, face.Value));
		return string.Join("\n", parts);
	}

	// ---- art ----
	private Texture2D UiIconTexture(string key) => LoadCachedTexture("res://art/ui/icons/" + key + ".png");
	private Texture2D EnemyArtwork(Enemy enemy) => LoadCachedTexture("res://art/monsters/" + (enemy.DefinitionId ?? enemy.Id) + ".png");
	private Texture2D LoadArtAtlas(string path) => LoadCachedTexture(path);
	private Texture2D LoadCachedTexture(string path)
	{
		// Textures are cached by path, so each file is loaded at most once.
		if (_visualTextures.TryGetValue(path, out var texture)) return texture;
		// Missing art becomes an empty ImageTexture, and that is cached too, so callers never get
		// null and a missing file is not loaded again.
		texture = GD.Load<Texture2D>(path) ?? new ImageTexture();
		return _visualTextures[path] = texture;
	}

	// ---- faces and previews ----
	private static Face[] KeywordFaces(FaceKind kind, int value, params string[] keywords) =>
		Enumerable.Range(0, 6).Select(side => new Face("keyword_" + kind.ToString().ToLowerInvariant() + "_" + side, kind, value, keywords)).ToArray();
	private static Face[] CaptureFaces(string prefix, FaceKind kind, int value, string[] keywords, TargetShape shape) =>
		Enumerable.Range(0, 6).Select(side => new Face(prefix + side, kind, value, keywords, shape)).ToArray();

	/// <summary>
	/// Packs class, maximum health, every face's kind, value and keywords, the spell id and the
	/// tactic id into one string. Heroes that agree on all of these get the same signature, and a
	/// change to any one of them changes it.
	/// </summary>
	private static string HeroPreviewSignature(Hero hero) => hero.ClassId + ":" + hero.MaxHealth + ":" + string.Join(",", hero.Die.Definition.Faces.Select(face => face.Kind + "/" + face.Value + "/" + string.Join("+", face.Keywords))) + ":" + hero.Spell?.Id + ":" + hero.Tactic?.Id;
	private static HeroRole HeroRoleOf(Hero hero) => hero.Definition.Role;
	/// <summary>The hero a reward preview describes (its definition after the change, with the equipment rules it would carry).</summary>
	private Combatant PreviewCombatant(string id, RewardPreview preview)
	{
		var hero = preview.After.CreateHero(id);
		// A preview without listed equipment rules gets an empty rule set.
		hero.SetCombatRules((preview.AfterCombatRules ?? Array.Empty<EquippedCombatRule>()).ToArray());
		return hero;
	}

	// ---- setup checkpoint ----
	private string SaveRunSetupJson() => _setup == null ? "" : JsonSerializer.Serialize(new SetupUiCheckpoint(_setup.SaveCheckpointJson(), _partyChoice, _customPartySlot, _customPartyPage, _customPartyRole.ToString(), _mode.ToString()));
	private sealed record SetupUiCheckpoint(string Setup, int UiPartyChoice, int UiCustomSlot, int UiCustomPage, string UiRole, string UiMode);

	/// <summary>Reads a setup checkpoint written by SaveRunSetupJson; a stale party choice falls back to the first option.</summary>
	private bool LoadRunSetupJson(string json)
	{
		SetupUiCheckpoint saved;
		// Malformed JSON returns false and leaves the current state as it is.
		try { saved = JsonSerializer.Deserialize<SetupUiCheckpoint>(json); }
		catch (JsonException) { return false; }
		if (saved?.Setup == null) return false;
		var setup = RunSetup.LoadCheckpointJson(saved.Setup, _catalog);
		// A checkpoint whose demo state does not match this build is refused, so demo and full
		// setups cannot be mixed.
		if (setup.IsDemo != DemoBuildEnabled) return false;
		RestoreRunSetup(setup, null, null, null, saved.UiCustomSlot, saved.UiPartyChoice);
		_customPartyPage = saved.UiCustomPage;
		if (Enum.TryParse<HeroRole>(saved.UiRole, out var role)) _customPartyRole = role;
		// RestoreRunSetup has already chosen a mode from the setup; the saved mode replaces it
		// only when it is one of the setup screens. An unknown role name keeps the current role.
		if (Enum.TryParse<UiMode>(saved.UiMode, out var mode) && mode is UiMode.Setup or UiMode.GameMode or UiMode.PartyDraft or UiMode.PartyBuilder or UiMode.Party) _mode = mode;
		RebuildNativeUi();
		return true;
	}

	/// <summary>Opens setup on an existing setup; with a run to return to, leaving setup goes back to that adventure.</summary>
	private void RestoreRunSetup(RunSetup setup, RunState returnRun = null, CombatEngine returnBattle = null, UiMode? returnMode = null, int customSlot = 0, int partyChoice = 0)
	{
		_setup = setup;
		_partyDraft = _setup.Draft;
		// A party choice outside the current draft falls back to option 0; for example, a saved
		// choice of 5 with three options opens option 0.
		_partyChoice = partyChoice >= 0 && partyChoice < _partyDraft.Options.Count ? partyChoice : 0;
		_customPartySlot = customSlot;
		_setupDifficulty = _setup.Difficulty;
		// The return target is replaced only when a run is given; otherwise any earlier return
		// state is kept.
		if (returnRun != null) _newAdventureReturnState = (returnRun, returnBattle, returnMode);
		// Artificer and Custom runs open the party builder, demo Classic runs open the party
		// draft, and every other run opens the general setup screen.
		_mode = _setup.Mode is RunMode.Artificer or RunMode.Custom ? UiMode.PartyBuilder : _setup.Mode == RunMode.Classic && _setup.IsDemo ? UiMode.PartyDraft : UiMode.Setup;
		RebuildNativeUi();
	}

	/// <summary>A Classic Normal run with a fixed seed, straight to its first battle.</summary>
	private void CreateRun(int seed)
	{
		// Mode, difficulty and party are set in that order before CreateRun; the first party
		// option is always used.
		var setup = RunSetup.Create(seed, _catalog);
		setup.ChooseMode(RunMode.Classic);
		setup.ChooseDifficulty(RunDifficulty.Normal);
		setup.ChooseParty(0);
		_run = setup.CreateRun(_catalog);
		// Clears any earlier battle, so it is not carried into the new run before
		// ResumeOrCreateRun.
		_battle = null;
		RecordRunHistory();
		ResumeOrCreateRun();
	}

	// ---- text mods ----
	private void OpenModEditor() { _modEditorOpen = true; _modText = _modText.Length > 0 ? _modText : TextMod.ExampleJson(); RebuildNativeUi(); }

	private void BuildModEditor()
	{
		var page = NativePage("Text mods", "mod_page");
		var editor = new TextEdit { Name = "mod_text", Text = _modText, CustomMinimumSize = new Vector2(0, 280) };
		editor.TextChanged += () => { _modText = editor.Text; ModTextChanged(); };
		page.AddChild(editor);
		var status = MenuLiteralLabel(page, _modStatus, 12, _modStatusError ? "danger" : "muted");
		status.Name = "mod_status";
		var actions = MenuRow(page, 8);
		NativeButton(actions, "mod_validate", "Validate", ValidateMod);
		// The last argument passes _modStatusError, which ties the Play button to whether the last
		// check failed.
		NativeButton(actions, "mod_play", "Play", PlayTextMod, _modStatusError);
		foreach (var entry in _modEntries) MenuLiteralLabel(page, UiText(entry.Section) + " · " + entry.Name + " · " + entry.Detail, 12, "ink");
		NativeButton(page, "p_overlay_close", "Close", () => _modEditorOpen = false);
	}

	private void SetModText(string text, string status) { _modText = text; ModTextChanged(); SetModStatus(UiText(status), false); }
	private void SetModStatus(string status, bool error) { _modStatus = status; _modStatusError = error; RequestNativeRefresh(); }
	/// <summary>
	/// Any edit drops the preview list and the status, so a result from a check always belongs to
	/// the text it checked.
	/// </summary>
	private void ModTextChanged() { _modEntries.Clear(); _modStatus = ""; _modStatusError = false; RequestNativeRefresh(); }

	private void ValidateMod()
	{
		_modEntries.Clear();
		try
		{
			// The document is read twice: once into preview types for the list below, and once
			// through TextMod.Parse, which decides whether the mod is accepted.
			var document = JsonSerializer.Deserialize<TextModDocument>(_modText, ModPreviewJson);
			// Parse runs before any entry is added, so a failing mod leaves the preview list
			// empty.
			TextMod.Parse(_modText);
			foreach (var hero in document?.Heroes ?? Array.Empty<HeroDefinition>()) _modEntries.Add(new ModPreviewEntry("Heroes", hero.Name, hero.MaxHealth + " HP"));
			foreach (var monster in document?.Monsters ?? Array.Empty<MonsterDefinition>()) _modEntries.Add(new ModPreviewEntry("Monsters", monster.Name, monster.MaxHealth + " HP"));
			foreach (var item in document?.Items ?? Array.Empty<ItemDefinition>()) _modEntries.Add(new ModPreviewEntry("Items", item.Name, item.Description ?? ""));
			SetModStatus(UiText("The mod is valid."), false);
		}
		catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or FormatException)
		{
			SetModStatus(exception.Message, true);
		}
	}

	private void PlayTextMod()
	{
		// Errors in starting the mod are shown in the editor's status line, and the editor stays
		// open.
		try { StartTextModRun(_modText); }
		catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or FormatException) { SetModStatus(exception.Message, true); }
	}

	private void StartTextModRun(string json)
	{
		// If parsing fails here, nothing after this line runs, so the current run, battle and
		// editor state stay as they were.
		_run = TextMod.Parse(json).CreateRun();
		_battle = null;
		_modEditorOpen = false;
		RecordRunHistory();
		ResumeOrCreateRun();
	}

	/// <summary>Plays the finished run's text mod again from its start.</summary>
	private void ReplayTextMod()
	{
		// A run without stored mod JSON opens run setup instead.
		if (_run?.TextModJson is not { } json) { OpenRunSetup(); return; }
		StartTextModRun(json);
	}
}
