/*
 * Builds the Godot controls for the menu, run setup and between-battle pages, and the battle's
 * command controls under a separate root, rebuilding them whole from the game state each time.
 * RebuildNativeUi clears both roots and picks what to show: open overlays first, in a fixed order,
 * then the page for the current mode. Each NativeButton wraps its action so that a press also
 * queues a refresh, and it records that wrapper in _nativeActions, so canvas taps and equipment
 * drops press the same button. NativeRect finds named controls, rebuilding first when a refresh is
 * pending. The run pages issue run commands, then AfterRunStep saves and moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Die.Core.Achievements;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// The native UI: one root panel rebuilt per screen, with the menu, setup, party and adventure pages.
public partial class Main
{
	/// <summary>
	/// Holds every page and overlay; it is cleared and refilled on each rebuild and hidden in
	/// battle mode.
	/// </summary>
	private PanelContainer _nativeRoot;
	/// <summary>
	/// Receives the battle's command controls; it is emptied on every rebuild together with
	/// _nativeRoot.
	/// </summary>
	private Control _battleRoot;
	private Control _menuRoot, _adventureRoot;
	private ScrollContainer _nativeScroll, _menuScroll;
	/// <summary>
	/// Set by every native button press and by InvalidateMenuCheckpoint. RebuildNativeUi clears it,
	/// and NativeRect rebuilds first while it is set.
	/// </summary>
	private bool _nativeRefreshQueued;
	/// <summary>
	/// Details overlay state: while _nativeDetailTitle is non-null, RebuildNativeUi shows these
	/// instead of the page, and CloseNativeOverlay clears all three.
	/// </summary>
	private string _nativeDetailText;
	private Texture2D _nativeDetailArtwork;
	private BossDetailsSnapshot _nativeBossDetails;
	/// <summary>What each native button does, so a canvas tap on its rect can press it.</summary>
	private readonly Dictionary<BaseButton, Action> _nativeActions = new();
	private string _menuPageReturnFocus;
	private static readonly Theme MenuTheme = new();
	/// <summary>
	/// At scale 1 the root covers the viewport exactly, because its size is divided by this same
	/// factor.
	/// </summary>
	private const float ArchiveScale = 1f;
	private const int EffectLinesPerPage = 13;

	private Rect2 CanvasBackgroundRect => new(Vector2.Zero, GetViewportRect().Size);

	private void BuildNativeUi()
	{
		// The battle's commands sit on the board itself, below the native pages and overlays.
		_battleRoot = new Control { Name = "battle_root", MouseFilter = Control.MouseFilterEnum.Ignore };
		AddChild(_battleRoot);
		// Added after _battleRoot, so it draws over the battle controls. It ignores the mouse
		// until RebuildNativeUi sets its filter for the current mode.
		_nativeRoot = new PanelContainer { Name = "native_root", MouseFilter = Control.MouseFilterEnum.Ignore };
		AddChild(_nativeRoot);
	}

	private void RequestNativeRefresh() => _nativeRefreshQueued = true;

	/// <summary>Rebuilds the current screen (or the open overlay) from the model; nothing here changes the run.</summary>
	private void RebuildNativeUi()
	{
		if (_nativeRoot == null) return;
		// The flag is cleared first, so a rebuild triggered while building is not repeated
		// needlessly.
		_nativeRefreshQueued = false;
		// Removing a child before freeing it keeps the old controls out of name lookups and layout
		// during the frame before they are actually freed.
		foreach (var child in _nativeRoot.GetChildren()) { _nativeRoot.RemoveChild(child); child.QueueFree(); }
		foreach (var child in _battleRoot.GetChildren()) { _battleRoot.RemoveChild(child); child.QueueFree(); }
		// The old buttons are gone, so their recorded actions must not be pressed by a later
		// canvas tap.
		_nativeActions.Clear();
		_nativeScroll = null;
		_menuRoot = _adventureRoot = null;
		_nativeRoot.Theme = MenuTheme;
		_nativeRoot.Scale = Vector2.One * ArchiveScale;
		_nativeRoot.Position = CanvasBackgroundRect.Position;
		_nativeRoot.Size = CanvasBackgroundRect.Size / ArchiveScale;
		// In battle the root lets clicks through to the board; on other screens it stops clicks
		// from reaching the canvas beneath.
		_nativeRoot.MouseFilter = _mode == UiMode.Battle ? Control.MouseFilterEnum.Ignore : Control.MouseFilterEnum.Stop;
		_nativeRoot.Visible = true;
		// Overlays take precedence in this order and return early; only when none is open is the
		// mode's page built.
		if (_nativeBossDetails != null) { BuildBossDetails(0, ""); return; }
		if (_nativeDetailTitle != null) { BuildNativeDetails(); return; }
		if (_inspected != null) { BuildInspector(); return; }
		if (_help) { BuildHelp(); return; }
		if (_settingsOpen) { BuildSettings(); return; }
		if (_compendiumOpen) { BuildCompendium(); return; }
		if (_modEditorOpen) { BuildModEditor(); return; }
		switch (_mode)
		{
			case UiMode.Menu: case UiMode.Pause: BuildMenu(); break;
			// Battle mode hides the native root and builds its commands under _battleRoot.
			case UiMode.Battle: _nativeRoot.Visible = false; BuildBattleControls(); break;
			case UiMode.History: BuildHistory(); break;
			default: BuildAdventurePage(); break;
		}
	}

	// ---- building blocks ----
	private VBoxContainer MenuColumn(Node parent, int separation)
	{
		// Containers ignore the mouse, so clicks between buttons are not swallowed by the layout.
		var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		column.AddThemeConstantOverride("separation", separation);
		parent.AddChild(column);
		return column;
	}

	private HBoxContainer MenuRow(Node parent, int separation)
	{
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", separation);
		parent.AddChild(row);
		return row;
	}

	/// <summary>
	/// Shows the text as given. MenuLabel is the variant that translates first, so
	/// already-translated or formatted text should come here to avoid a second lookup.
	/// </summary>
	private Label MenuLiteralLabel(Node parent, string text, int size, string tone)
	{
		var label = new Label { Text = text ?? "", AutowrapMode = TextServer.AutowrapMode.WordSmart, ThemeTypeVariation = "Menu_" + tone };
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeFontOverride("font", _font);
		parent.AddChild(label);
		return label;
	}

	private Label MenuLabel(Node parent, string text, int size, string tone) => MenuLiteralLabel(parent, UiText(text), size, tone);

	private void MenuRule(Node parent) => parent.AddChild(new HSeparator());

	private TextureRect NativeArtwork(Node parent, Texture2D texture, int size)
	{
		var art = new TextureRect { Texture = texture, CustomMinimumSize = new Vector2(size, size), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
		parent.AddChild(art);
		return art;
	}

	private VBoxContainer AdventurePanel(Node parent, string name, bool highlighted = false)
	{
		var panel = new PanelContainer { Name = name, ThemeTypeVariation = highlighted ? "AdventurePanelHighlight" : "AdventurePanel" };
		parent.AddChild(panel);
		return MenuColumn(panel, 8);
	}

	private Button NativeButton(Node parent, string name, string text, Action action, bool disabled = false)
	{
		// The label is translated when the button is built. Handheld layouts get a taller minimum
		// height (48 rather than 36).
		var button = new Button { Name = name, Text = UiText(text), Disabled = disabled, CustomMinimumSize = new Vector2(0, HandheldUi ? 48 : 36) };
		button.AddThemeFontOverride("font", _font);
		// The wrapper runs the action and then queues a refresh; the same wrapper is stored so
		// that HandleCanvasClick and an equipment drop can press the button exactly as a click
		// would.
		Action press = () => { action(); RequestNativeRefresh(); };
		button.Pressed += press;
		_nativeActions[button] = press;
		parent.AddChild(button);
		return button;
	}

	/// <summary>A right click on this button opens the inspector on the unit it shows.</summary>
	private void NativeInspectable(BaseButton button, Func<Combatant> unit) => button.GuiInput += @event =>
	{
		// Acts on the right button's release only. AcceptEvent stops the event there, and the unit
		// is fetched at that moment, so it reflects the current model.
		if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: false }) return;
		button.AcceptEvent();
		ShowNativeInspector(unit());
	};

	private Button BattleStatusCloseButton(Node parent, string name, bool compact = false) =>
		NativeButton(parent, name, compact ? "×" : "Close", CloseNativeOverlay);

	/// <summary>A full-screen scrolling page with a title; returns the content column.</summary>
	private VBoxContainer NativePage(string title, string name)
	{
		// Horizontal scrolling is off, so wide content wraps. The scroll is remembered for
		// NativeFooter and the menu.
		var scroll = new ScrollContainer { Name = name + "_scroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
		_nativeRoot.AddChild(scroll);
		_nativeScroll = scroll;
		var column = MenuColumn(scroll, 12);
		column.Name = name;
		column.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		MenuLabel(column, title, 26, "ink").ThemeTypeVariation = "MenuTitle";
		return column;
	}

	/// <summary>
	/// Yields a pre-order, depth-first walk, so parents come before their children and later
	/// siblings come after earlier ones; HandleCanvasClick relies on that order.
	/// </summary>
	private static IEnumerable<Node> MenuDescendants(Node root)
	{
		if (root == null) yield break;
		foreach (var child in root.GetChildren())
		{
			yield return child;
			foreach (var nested in MenuDescendants(child)) yield return nested;
		}
	}

	private void RevealNativeControl(Control control)
	{
		foreach (var scroll in EnclosingScrollContainers(control))
		{
			// The rect is taken again for each enclosing scroll, because scrolling an outer
			// container moves the control.
			var rect = control.GetGlobalRect();
			var visible = scroll.GetGlobalRect();
			scroll.ScrollVertical += (int)ScrollDeltaToReveal(rect, rect.GetCenter(), visible);
		}
	}

	// ---- overlays ----
	private void ShowNativeDetails(string title, string text, Texture2D artwork = null)
	{
		// A non-null title is what makes RebuildNativeUi show the details overlay.
		_nativeDetailTitle = title;
		_nativeDetailText = text;
		_nativeDetailArtwork = artwork;
		RebuildNativeUi();
	}

	private void BuildNativeDetails()
	{
		var page = NativePage(_nativeDetailTitle, "p_details");
		if (_nativeDetailArtwork != null) NativeArtwork(page, _nativeDetailArtwork, 64);
		MenuLiteralLabel(page, _nativeDetailText, 16, "ink");
		// The achievement catalog lists one row per achievement, with the local profile's unlocks.
		if (_nativeDetailTitle == UiText("Achievements"))
			foreach (var entry in AchievementCatalog.All)
			{
				var row = new HBoxContainer { Name = "achievement_" + entry.Id };
				page.AddChild(row);
				MenuLiteralLabel(row, UiText(entry.Name) + (_achievementProfile.IsUnlocked(entry.Id) ? " ✓" : "") + "  " + UiText(entry.Description), 14, "ink");
			}
		BattleStatusCloseButton(page, "p_overlay_close");
	}

	/// <summary>
	/// The settings, compendium and mod editor flags are left as they are, so closing an overlay
	/// opened over one of them returns to it.
	/// </summary>
	private void CloseNativeOverlay()
	{
		_nativeDetailTitle = null;
		_nativeDetailText = null;
		_nativeDetailArtwork = null;
		_nativeBossDetails = null;
		_inspected = null;
		_inspectRecovery = null;
		_inspectFace = -1;
		_help = false;
		RebuildNativeUi();
	}

	// ---- the menu ----
	private bool MenuCanContinue => _run != null || CheckpointExists();

	/// <summary>The saved adventure the menu card describes: the live run, else the checkpoint on disk.</summary>
	private MenuJourney CurrentMenuJourney => (_run ?? MenuCheckpointRun()) is not { } run ? null
		: new MenuJourney(run, run.Heroes, _resumeMode == null, _resumeMode is UiMode.Battle || _resumeMode == null && run.CurrentNode != null && !run.IsComplete);

	private sealed record MenuJourney(RunState Run, IReadOnlyList<Hero> Party, bool Checkpoint, bool RestartsBattle);

	/// <summary>
	/// The checkpoint is read from disk at most once until InvalidateMenuCheckpoint resets this to
	/// default, whose Read flag is false.
	/// </summary>
	private (RunState Run, bool Read) _menuCheckpoint;
	private RunState MenuCheckpointRun()
	{
		if (!_menuCheckpoint.Read) _menuCheckpoint = (ReadCheckpoint(), true);
		return _menuCheckpoint.Run;
	}

	private void InvalidateMenuCheckpoint() { _checkpointKnown = null; _menuCheckpoint = default; RequestNativeRefresh(); }

	private void BuildMenu()
	{
		var page = NativePage(_resumeMode != null ? "Paused" : "Die", "menu_page");
		_menuRoot = page;
		_menuScroll = _nativeScroll;
		// The primary button resumes a paused adventure, else continues a saved one, else starts a
		// new run.
		if (_resumeMode != null) NativeButton(page, "menu_primary", "Resume", ResumeFromMenu);
		else if (MenuCanContinue) NativeButton(page, "menu_primary", "Continue", ContinueFromMenu);
		else NativeButton(page, "menu_primary", "Start run", () => OpenRunSetup());
		if (MenuCanContinue || _resumeMode != null) NativeButton(page, "menu_new", "New adventure", () => OpenRunSetup());
		if (_otherKindCheckpoint != null) MenuLabel(page, _otherKindCheckpoint, 12, "muted");
		if (CurrentMenuJourney is { } journey)
		{
			var card = AdventurePanel(page, "menu_journey");
			MenuLabel(card, "Adventure", 12, "gold");
			if (journey.Run.CurrentNode != null) MenuLiteralLabel(card, UiFormat("Battle {0}/{1}", journey.Run.CurrentNode.Number, journey.Run.Nodes.Count), 14, "ink");
			// Five heroes per row.
			var party = new GridContainer { Name = "menu_party", Columns = 5 };
			card.AddChild(party);
			foreach (var hero in journey.Party) MenuLiteralLabel(party, UiText(hero.Name) + " " + hero.Health + "/" + hero.MaxHealth, 12, "ink");
		}
		NativeButton(page, "menu_compendium", "Compendium", OpenCompendium);
		NativeButton(page, "menu_history", "History", OpenHistory);
		NativeButton(page, "menu_achievements", "Achievements", () => ShowNativeDetails(UiText("Achievements"), ""));
		NativeButton(page, "menu_mods", "Text mods", OpenModEditor);
		NativeButton(page, "menu_settings", "Settings", OpenSettings);
		NativeButton(page, "menu_help", "Help", () => { _help = true; });
		// The label names the first locale other than the current one, while ToggleLanguage moves
		// to the next locale in the list; with exactly two locales these are the same.
		NativeButton(page, "menu_language", Languages.Locales.FirstOrDefault(locale => locale.Code != _language)?.NativeName ?? "Language", ToggleLanguage);
	}

	private void ResumeFromMenu()
	{
		if (_resumeMode is not { } mode) return;
		_resumeMode = null;
		_mode = mode;
		_battlePaused = false;
		RequestNativeRefresh();
	}

	private void ContinueFromMenu()
	{
		// A live run is resumed directly; otherwise the save is loaded, and if that leaves no run,
		// nothing happens.
		if (_run == null) LoadGame();
		if (_run != null) ResumeOrCreateRun();
	}

	/// <summary>Leaves whatever is open for the main menu; a live adventure can be resumed (F5 saves it).</summary>
	private void ReturnToMenu()
	{
		_settingsOpen = _help = _compendiumOpen = _modEditorOpen = false;
		_nativeDetailTitle = null; _nativeBossDetails = null; _inspected = null;
		_historyRetryConfirmOpen = false;
		var menuMode = UiMode.Menu;
		// Only modes that are live play are kept for resuming; menus, setup, party pages, history
		// and finished runs are not.
		if (_run != null && _mode is not (UiMode.Menu or UiMode.Pause or UiMode.Complete or UiMode.Defeat or UiMode.History or UiMode.Setup or UiMode.GameMode or UiMode.PartyDraft or UiMode.PartyBuilder or UiMode.Party))
		{
			// For example, leaving a Reward page sets _resumeMode to Reward and shows Pause, while
			// leaving a battle pauses it and shows the plain Menu.
			_resumeMode = _mode;
			_battlePaused = _mode == UiMode.Battle;
			if (_mode != UiMode.Battle) menuMode = UiMode.Pause;
		}
		else if (_mode is UiMode.Complete or UiMode.Defeat) { _run = null; _battle = null; _resumeMode = null; }
		CancelTableSelection();
		// When the game is already paused with something to resume, it stays on Pause.
		_mode = _mode == UiMode.Pause && _resumeMode != null ? UiMode.Pause : menuMode;
		// Dice in flight land on their results: nothing is thrown outside a battle.
		_diceTray?.SnapToResults();
		_diceTray?.SetActive(false);
		RebuildNativeUi();
	}

	// ---- setup ----
	private RunSetup _setup;
	private RunDifficulty _setupDifficulty = RunDifficulty.Normal;
	private PartyDraft _partyDraft;
	private int _partyChoice, _customPartyPage, _customPartySlot;
	private (RunState Run, CombatEngine Battle, UiMode? Mode) _newAdventureReturnState;
	private bool PreparingReplacementAdventure => _newAdventureReturnState.Run != null;
	private bool PartyDraftHasChoice => _partyDraft != null && _partyDraft.Options.Count > 1;

	private void OpenRunSetup(int? seed = null)
	{
		// The demo build always uses the same fixed seed.
		if (DemoBuildEnabled) seed = 20261008;
		// The current adventure is kept so that ReturnToPreviousAdventure can restore it if setup
		// is abandoned.
		if (_run != null) _newAdventureReturnState = (_run, _battle, _resumeMode ?? _mode);
		// System.Random.Shared.Next excludes its upper bound, so seeds run from 1 to int.MaxValue
		// - 1.
		_setup = RunSetup.Create(seed ?? System.Random.Shared.Next(1, int.MaxValue), _catalog, DemoBuildEnabled);
		_setupDifficulty = _setup.Difficulty;
		_partyDraft = _setup.Draft;
		_partyChoice = 0;
		_mode = UiMode.Setup;
		_resumeMode = null;
		RebuildNativeUi();
	}

	/// <summary>
	/// These English descriptions are translated where they are shown, through MenuLabel or UiText.
	/// </summary>
	private string RunModeDescription(RunMode mode) => mode switch
	{
		RunMode.Classic => "Twenty battles with a party of five. Bosses guard the way.",
		RunMode.Roguelite => "Each battle reshapes the road ahead.",
		RunMode.Raid => "A party of ten against larger enemy formations.",
		RunMode.Custom => "Choose every rule and the party yourself.",
		RunMode.Generate => "Generated classes with their own dice and spells.",
		RunMode.RandomGeneration => "A random generated party of ten.",
		RunMode.Artificer => "Build a party from any classes, repeats allowed.",
		RunMode.Apprentice => "A gentle adventure for learning the dice.",
		RunMode.Battleship => "Long battles against fleets of enemies.",
		RunMode.Practice => "Practice battles without a run.",
		RunMode.Scenario => "Play a text-mod scenario.",
		_ => "Trailer scenes."
	};

	private void BuildAdventurePage()
	{
		var page = NativePage(AdventurePageTitle(_mode), "adventure_page");
		_adventureRoot = page;
		var header = MenuRow(page, 8);
		NativeButton(header, "p_header_menu", "Main menu", ReturnToMenu);
		NativeButton(header, "adventure_help", "Help", () => { _help = true; });
		if (_run != null && _setup == null) NativeButton(header, "adventure_run_effects", "Run effects", ShowRunEffects);
		// The victory page says what became of the team once its upload ends.
		var status = MenuLiteralLabel(page, _mode == UiMode.Complete && _teamUploadStatus != null ? _teamUploadStatus : UiText(_message), 14, "gold");
		status.Name = "adventure_status";
		switch (_mode)
		{
			case UiMode.Setup: BuildSetupPage(page); break;
			case UiMode.GameMode: case UiMode.PartyDraft: case UiMode.Party: BuildPartyDraftPage(page); break;
			case UiMode.PartyBuilder: BuildPartyBuilderPage(page); break;
			case UiMode.Adventure: NativeButton(page, "adventure_continue", "Continue", ResumeOrCreateRun); break;
			case UiMode.Reward: BuildRewardPage(page); break;
			case UiMode.Upgrade: BuildUpgradePage(page); break;
			case UiMode.Equipment: BuildEquipmentPage(page); break;
			case UiMode.RunEvent: BuildEventPage(page); break;
			case UiMode.Complete: case UiMode.Defeat: BuildEndPage(page); break;
		}
	}

	private static string AdventurePageTitle(UiMode mode) => mode switch
	{
		UiMode.Setup => "New adventure",
		UiMode.GameMode => "Game mode",
		UiMode.PartyDraft or UiMode.Party => "Choose party",
		UiMode.PartyBuilder => "Custom party",
		UiMode.Reward => "Reward",
		UiMode.Upgrade => "Upgrade",
		UiMode.Equipment => "Equipment",
		UiMode.RunEvent => "Event",
		UiMode.Complete => "Victory",
		UiMode.Defeat => "Defeat",
		_ => "Adventure"
	};

	/// <summary>The mode's name as shown: RandomGeneration reads "Random generation".</summary>
	private static string RunModeName(RunMode mode) => System.Text.RegularExpressions.Regex.Replace(mode.ToString(), "(?<=[a-z])[A-Z]", letter => " " + letter.Value.ToLowerInvariant());

	private void BuildSetupPage(VBoxContainer page)
	{
		if (!_setup.AllowTweaks) { BuildDemoSetupPage(page); return; }
		MenuLabel(page, "Mode", 14, "gold");
		var modes = MenuRow(page, 6);
		// Trailer and Practice are not offered. Button names use the enum's numeric value, which
		// RunModeRect relies on.
		foreach (RunMode mode in Enum.GetValues<RunMode>().Where(mode => mode is not (RunMode.Trailer or RunMode.Practice)))
			NativeButton(modes, "adventure_mode_" + (int)mode, RunModeName(mode), () => { _setup.ChooseMode(mode); _partyDraft = _setup.Draft; }).TooltipText = UiText(RunModeDescription(mode));
		MenuLabel(page, RunModeDescription(_setup.Mode), 12, "muted");
		MenuLabel(page, "Difficulty", 14, "gold");
		var difficulties = MenuRow(page, 6);
		var all = RunDifficulties.All.ToList();
		for (int index = 0; index < all.Count; index++)
		{
			var entry = all[index];
			// Both the page's copy and the setup change, so the two stay in step.
			NativeButton(difficulties, "adventure_difficulty_" + index, entry.Name, () => { _setupDifficulty = entry.Difficulty; _setup.ChooseDifficulty(entry.Difficulty); });
		}
		MenuLabel(page, RunDifficulties.Get(_setup.Difficulty).Description, 12, "muted");
		if (_setup.ComplexModifiers)
		{
			MenuLabel(page, "Run modifiers", 14, "gold");
			foreach (var modifier in _catalog.Modifiers)
			{
				// The card of a modifier that is already chosen is drawn highlighted.
				var card = AdventurePanel(page, "adventure_modifier_" + modifier.Id, _setup.ModifierIds.Contains(modifier.Id));
				NativeButton(card, "adventure_modifier_toggle_" + modifier.Id, modifier.Name, () => _setup.ToggleModifier(modifier.Id));
				MenuLabel(card, modifier.Description, 12, "muted");
			}
		}
		NativeButton(page, "adventure_setup_continue", "Continue", ContinueSetup);
	}

	/// <summary>The demo's fixed setup: its difficulty and party are shown, not chosen.</summary>
	private void BuildDemoSetupPage(VBoxContainer page)
	{
		MenuLabel(page, "Difficulty", 14, "gold");
		MenuLiteralLabel(page, UiText(RunDifficulties.Get(_setup.Difficulty).Name).ToUpperInvariant(), 14, "ink");
		MenuLabel(page, "Party", 14, "gold");
		var party = MenuRow(page, 6);
		// The demo offers a single option, so its first option's classes are the party.
		foreach (string id in _setup.Draft.Options[0].HeroClassIds) MenuLabel(party, _catalog.GetHero(id).Name, 12, "ink");
		NativeButton(page, "adventure_setup_continue", "Continue", ContinueSetup);
	}

	/// <summary>Leaves the setup of a replacement adventure: the previous adventure comes back as it was.</summary>
	private void ReturnToPreviousAdventure()
	{
		(_run, _battle, _) = _newAdventureReturnState;
		_newAdventureReturnState = default;
		_setup = null;
		_partyDraft = null;
		_mode = UiMode.Adventure;
		RebuildNativeUi();
	}

	private void ContinueSetup()
	{
		_partyDraft = _setup.Draft;
		// Scenario goes from Setup to GameMode, and from any other page to PartyDraft.
		_mode = _setup.Mode switch
		{
			RunMode.Artificer or RunMode.Custom => UiMode.PartyBuilder,
			RunMode.Scenario => _mode == UiMode.Setup ? UiMode.GameMode : UiMode.PartyDraft,
			RunMode.Classic or RunMode.Generate => UiMode.PartyDraft,
			// The other modes field the party their rules give, shown on the party page.
			_ => UiMode.Party
		};
		_customPartySlot = 0;
		// The next page's party previews are there at once.
		RebuildNativeUi();
	}

	private void BuildPartyDraftPage(VBoxContainer page)
	{
		MenuLabel(page, "Choose party", 14, "gold");
		// The previews are rebuilt on every draw. Button callbacks index into this list, so they
		// always see the heroes currently shown.
		_partyPreviews.Clear();
		for (int option = 0; option < _partyDraft.Options.Count; option++)
		{
			// Copies of the loop counters: the callbacks run later, after option and slot have
			// moved on.
			int index = option;
			var card = AdventurePanel(page, "adventure_party_option_" + option, option == _partyChoice);
			var heroes = _partyDraft.CreateParty(option, _catalog);
			_partyPreviews.Add(heroes);
			for (int slot = 0; slot < heroes.Count; slot++)
			{
				int heroSlot = slot;
				// Setting _inspected makes the next rebuild show the inspector over this page.
				var heroButton = NativeButton(card, "adventure_party_hero_" + option + "_" + slot, UiText(heroes[slot].Name), () => _inspected = _partyPreviews[index][heroSlot]);
				NativeInspectable(heroButton, () => _partyPreviews[index][heroSlot]);
			}
			// The select button appears only when the draft has more than one option.
			if (PartyDraftHasChoice) NativeButton(card, "adventure_party_select_" + option, "Choose party", () => _partyChoice = index);
		}
		var footer = NativeFooter();
		NativeButton(footer, "adventure_party_save", "Save", () => SaveGame());
		NativeButton(footer, "adventure_party_confirm", "Confirm party", ConfirmParty);
	}

	/// <summary>A row of actions fixed under the current page's scroll, always on screen.</summary>
	private HBoxContainer NativeFooter()
	{
		// Needs a page built by NativePage first. The page's scroll is moved into a column with
		// the footer below it, so the footer stays outside the scrolled area.
		var scroll = _nativeScroll;
		var frame = new VBoxContainer { Name = "native_frame" };
		_nativeRoot.RemoveChild(scroll);
		frame.AddChild(scroll);
		_nativeRoot.AddChild(frame);
		scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		var footer = new HBoxContainer { Name = "native_footer" };
		frame.AddChild(footer);
		return footer;
	}

	private void ConfirmParty()
	{
		// The builder confirms the custom slots; the draft pages pick the highlighted option.
		if (_mode == UiMode.PartyBuilder) _setup.ConfirmCustomParty();
		else _setup.ChooseParty(_partyChoice);
		// Ends the adventure being replaced before the new run is created.
		EndReplacedAdventure();
		_battle = null;
		_run = _setup.CreateRun(_catalog);
		// With the return state cleared, the new run can no longer be abandoned back to the old
		// one.
		_newAdventureReturnState = default;
		_setup = null;
		_partyDraft = null;
		_partyCodeDraft = _partyCodeError = "";
		RecordRunHistory();
		ResumeOrCreateRun();
	}

	// ---- custom party builder ----
	private List<HeroDefinition> CustomPartyCandidates =>
		_catalog.Heroes.Where(hero => hero.Tier == 1 && hero.Role == _customPartyRole).ToList();
	/// <summary>
	/// A ceiling division into pages of three with at least one page: 7 candidates give (7 + 2) / 3
	/// = 3 pages, and 0 give 1.
	/// </summary>
	private int CustomPartyPageCount => Math.Max(1, (CustomPartyCandidates.Count + 3 - 1) / 3);

	private void BuildPartyBuilderPage(VBoxContainer page)
	{
		var roles = MenuRow(page, 6);
		// Changing role returns to the first page of candidates.
		foreach (var role in PartyRoles) NativeButton(roles, "adventure_party_role_" + role, role.ToString(), () => { _customPartyRole = role; _customPartyPage = 0; });
		var candidates = MenuRow(page, 6);
		// The index counts across the whole candidate list, so page 1 names its buttons 3, 4 and
		// 5; CustomPartyClassRect uses that same index.
		foreach (var (hero, index) in CustomPartyCandidates.Select((hero, index) => (hero, index)).Skip(_customPartyPage * 3).Take(3))
			NativeInspectable(NativeButton(candidates, "adventure_party_class_" + index, hero.Name, () => { _setup.SetPartyHero(_customPartySlot, hero.Id); _customPartySlot = Math.Min(4, _customPartySlot + 1); }),
				() => hero.CreateHero("inspect_" + hero.Id));
		var pages = MenuRow(page, 6);
		// Previous is disabled on the first page and Next on the last, which keeps the page index
		// in range.
		NativeButton(pages, "adventure_party_prev", "Previous", () => _customPartyPage = Math.Max(0, _customPartyPage - 1), _customPartyPage == 0);
		NativeButton(pages, "adventure_party_next", "Next", () => _customPartyPage = Math.Min(CustomPartyPageCount - 1, _customPartyPage + 1), _customPartyPage >= CustomPartyPageCount - 1);
		var slots = MenuRow(page, 6);
		var configured = _setup.ConfiguredPartyClassIds;
		for (int slot = 0; slot < 5; slot++)
		{
			int index = slot;
			var slotButton = NativeButton(slots, "adventure_party_slot_" + slot, slot < configured.Count ? _catalog.GetHero(configured[slot]).Name : "—", () => _customPartySlot = index);
			if (slot < configured.Count) NativeInspectable(slotButton, () => _catalog.GetHero(configured[index]).CreateHero("inspect_slot_" + index));
		}
		// The party code: the field shows this party's code to copy; a pasted code takes its difficulty and classes.
		MenuLabel(page, "Party code", 14, "gold");
		var codes = MenuRow(page, 6);
		// The field shows the user's draft while one exists, otherwise the code exported from the
		// current setup.
		var code = new LineEdit { Name = "adventure_party_code", Text = _partyCodeDraft.Length > 0 ? _partyCodeDraft : _setup.ExportPartyCode(), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		code.TextChanged += text => _partyCodeDraft = text;
		codes.AddChild(code);
		NativeButton(codes, "adventure_party_code_use", "Use code", UsePartyCode);
		if (_partyCodeError.Length > 0) MenuLabel(page, _partyCodeError, 12, "danger");
		NativeButton(page, "adventure_party_confirm", "Confirm party", ConfirmParty);
	}

	private void UsePartyCode()
	{
		try
		{
			// An empty draft re-imports the current setup's own code. A rejected code leaves its
			// InvalidDataException message on the page, and the draft is kept.
			_setup.ImportPartyCode(_partyCodeDraft.Length > 0 ? _partyCodeDraft : _setup.ExportPartyCode());
			_setupDifficulty = _setup.Difficulty;
			_partyCodeDraft = _partyCodeError = "";
		}
		catch (System.IO.InvalidDataException exception) { _partyCodeError = exception.Message; }
	}

	private Rect2 SetupContinueRect() => NativeRect("adventure_setup_continue");
	private Rect2 RunModeRect(RunMode mode) => NativeRect("adventure_mode_" + (int)mode);
	private Rect2 DifficultyRect(int index) => NativeRect("adventure_difficulty_" + index);
	private Rect2 PartyConfirmRect() => NativeRect("adventure_party_confirm");
	private Rect2 PartyHeroRect(int option, int slot) => NativeRect("adventure_party_hero_" + option + "_" + slot);
	private Rect2 CustomPartyRoleRect(int index) => NativeRect("adventure_party_role_" + PartyRoles[index]);
	private Rect2 CustomPartyClassRect(int index) => NativeRect("adventure_party_class_" + index);
	private Rect2 CustomPartySlotRect(int slot) => NativeRect("adventure_party_slot_" + slot);
	private Rect2 CustomPartyNextRect() => NativeRect("adventure_party_next");
	private Rect2 CustomPartyPrevRect() => NativeRect("adventure_party_prev");
	private Rect2 UpgradeRect(int index) => NativeRect("adventure_upgrade_select_" + index);
	private Rect2 EquipmentContinueRect() => NativeRect("adventure_equipment_continue");
	private Rect2 MenuCompendiumRect() => NativeRect("menu_compendium");

	/// <summary>A native control's rect in canvas coordinates (after a layout pass), empty when it is not shown.</summary>
	private Rect2 NativeRect(string name)
	{
		// A pending rebuild is done first, so the rect belongs to the current state.
		if (_nativeRefreshQueued) RebuildNativeUi();
		var control = MenuDescendants(_nativeRoot).OfType<Control>().FirstOrDefault(node => node.Name == name && node.IsVisibleInTree());
		// Controls built since the last frame have no layout yet: lay the screen out now.
		if (control != null && control.Size == Vector2.Zero) RenderingServer.ForceDraw(false);
		// An empty rect stands for a control that is absent or hidden; otherwise the global
		// position is converted to canvas coordinates and the size is kept.
		return control == null ? new Rect2() : new Rect2(ToCanvas(control.GetGlobalRect().Position), control.GetGlobalRect().Size);
	}

	/// <summary>A canvas tap outside the battle table presses the native control under it (the canvas rects above are the controls').</summary>
	private void HandleCanvasClick(Vector2 point)
	{
		// The last matching button in pre-order is the deepest or latest-added one under the
		// point. Hidden and disabled buttons are skipped, and only recorded buttons are pressed.
		var button = MenuDescendants(_nativeRoot).OfType<BaseButton>().LastOrDefault(node => node.IsVisibleInTree() && !node.Disabled
			&& new Rect2(ToCanvas(node.GetGlobalRect().Position), node.GetGlobalRect().Size).HasPoint(point));
		if (button != null && _nativeActions.TryGetValue(button, out var press)) press();
	}

	// ---- between battles ----
	private int _rewardHero = -1;

	private void BuildRewardPage(VBoxContainer page)
	{
		MenuLabel(page, "Choose a reward", 14, "gold");
		for (int index = 0; index < _run.CurrentRewards.Count; index++)
		{
			int choice = index;
			var item = _run.CurrentRewards[index];
			var card = AdventurePanel(page, "adventure_reward_" + index, index == _rewardChoice);
			MenuLabel(card, item.Name, 16, "ink");
			MenuLabel(card, item.Description, 12, "muted");
			NativeButton(card, "adventure_reward_select_" + index, "Take", () => _rewardChoice = choice);
		}
		// A choice of -2 stands for the random item, -1 for no choice yet, and 0 or more for the
		// index of a listed reward.
		if (_run.CanChooseRandomReward) NativeButton(page, "adventure_reward_random", "One random item.", () => _rewardChoice = -2);
		if (_rewardChoice >= 0)
		{
			var heroes = MenuRow(page, 6);
			for (int index = 0; index < _run.Heroes.Count; index++)
			{
				int hero = index;
				NativeButton(heroes, "adventure_reward_hero_" + index, _run.Heroes[index].Name, () => _rewardHero = hero);
			}
			NativeButton(page, "adventure_reward_stash", "Stash", () => _rewardHero = -1);
		}
		// The chosen hero's equipment comparison, or the library's refusal (full slots).
		if (_rewardChoice >= 0 && _rewardHero >= 0)
		{
			string comparison;
			// The run refuses a preview with InvalidOperationException, and its translated message
			// is shown instead.
			try { comparison = EquipmentComparison(_run.GetRewardPreview(_run.CurrentRewards[_rewardChoice].Id, _run.Heroes[_rewardHero].Id)); }
			catch (InvalidOperationException exception) { comparison = UiText(exception.Message); }
			MenuLiteralLabel(page, comparison, 12, "muted").Name = "adventure_reward_preview";
		}
		NativeButton(page, "adventure_reward_confirm", "Confirm", TakeReward, _rewardChoice == -1);
	}

	/// <summary>The sides whose face changes (before → after), the maximum health when it changes, and the equipment abilities.</summary>
	private string EquipmentComparison(RewardPreview preview) => string.Join("\n", Enumerable.Range(0, preview.Before.Faces.Length)
		.Select(side => (side, before: FullFace(preview.Before.Faces[side]), after: FullFace(preview.After.Faces[side])))
		.Where(face => face.before != face.after).Select(face => UiFormat("Side {0}: {1}", face.side + 1, face.before + " → " + face.after))
		.Concat(preview.Before.MaxHealth == preview.After.MaxHealth ? [] : [UiFormat("MAX HP {0}>{1}", preview.Before.MaxHealth, preview.After.MaxHealth)])
		.Append(CombatRulePreviewText(preview)));

	private void TakeReward()
	{
		if (_rewardChoice == -1) return;
		// The random reward passes a null item id.
		string itemId = _rewardChoice >= 0 ? _run.CurrentRewards[_rewardChoice].Id : null;
		// A hero whose slots are full is refused: the page says so and the reward can go elsewhere.
		try { _run.ChooseReward(itemId, _rewardHero >= 0 ? _run.Heroes[_rewardHero].Id : null); }
		catch (InvalidOperationException exception) { _message = exception.Message; return; }
		_rewardChoice = -1; _rewardHero = -1; _message = "";
		AfterRunStep();
	}

	/// <summary>
	/// Each extra property returns the same value as HeroId or Option, so the choice can be read
	/// under any of these names.
	/// </summary>
	private sealed record UpgradeChoice(string HeroId, UpgradeOption Option)
	{
		public string Item1 => HeroId;
		public UpgradeOption Item2 => Option;
		public string heroId => HeroId;
		public UpgradeOption option => Option;
	}

	/// <summary>
	/// Only the first hero waiting for a promotion gets options; an empty list when no run or no
	/// pending hero.
	/// </summary>
	private List<UpgradeChoice> VisibleUpgradeOptions() => _run?.PendingUpgradeHeroIds.Count > 0
		? _run.GetUpgradeOptions(_run.PendingUpgradeHeroIds[0]).Select(option => new UpgradeChoice(_run.PendingUpgradeHeroIds[0], option)).ToList()
		: new List<UpgradeChoice>();

	private void BuildUpgradePage(VBoxContainer page)
	{
		MenuLabel(page, "Choose a promotion", 14, "gold");
		var options = VisibleUpgradeOptions();
		// The demo's promotion is fixed: Confirm takes its one result.
		if (_run.IsIntroDemo && options.Count > 0) _adventureUpgradeSelection = options[0].Option.Id;
		for (int index = 0; index < options.Count; index++)
		{
			string selection = options[index].Option.Id;
			var card = AdventurePanel(page, "adventure_upgrade_" + index, _adventureUpgradeSelection == selection);
			var option = options[index].Option;
			MenuLabel(card, option.Definition.Name, 16, "ink");
			MenuLiteralLabel(card, UiFormat("Tier {0}", option.Tier), 12, "muted");
			if (_run.IsIntroDemo) continue;
			// A click chooses the card at once; on a handheld a tap selects it for Confirm.
			var select = NativeButton(card, "adventure_upgrade_select_" + index, "Upgrade", () => { _adventureUpgradeSelection = selection; if (!HandheldUi) ConfirmUpgrade(); });
			NativeInspectable(select, () => option.Definition.CreateHero(option.OldHeroId));
		}
		NativeButton(page, "adventure_upgrade_confirm", "Confirm", ConfirmUpgrade, _adventureUpgradeSelection.Length == 0);
		if (!_run.IsIntroDemo) NativeButton(page, "adventure_upgrade_skip", "Skip", () => { _run.SkipUpgrade(_run.PendingUpgradeHeroIds[0]); _adventureUpgradeSelection = ""; AfterRunStep(); });
	}

	private void ConfirmUpgrade()
	{
		// Does nothing until a card is selected; the selection is cleared once used.
		if (_adventureUpgradeSelection.Length == 0) return;
		_run.ChooseUpgrade(_run.PendingUpgradeHeroIds[0], _adventureUpgradeSelection);
		_adventureUpgradeSelection = "";
		AfterRunStep();
	}

	private void BuildEquipmentPage(VBoxContainer page)
	{
		MenuLabel(page, "Preparation", 14, "gold");
		var inventory = _run.EquipmentInventory;
		var slotButtons = new List<Button>();
		var dropRows = new List<(Control Row, Label Preview)>();
		// A stash item is chosen first, then a hero's slot receives it; an occupied slot tapped with nothing chosen returns its item to the stash.
		for (int hero = 0; hero < _run.Heroes.Count; hero++)
		{
			string heroId = _run.Heroes[hero].Id;
			var row = MenuRow(page, 6);
			MenuLabel(row, _run.Heroes[hero].Name, 14, "ink");
			// Inventory indices held by this hero, in inventory order; slot n shows the nth of
			// them.
			var held = Enumerable.Range(0, inventory.Count).Where(index => inventory[index].HeroId == heroId).ToArray();
			for (int slot = 0; slot < _run.EquipmentSlotLimit; slot++)
			{
				int occupant = slot < held.Length ? held[slot] : -1;
				string label = occupant >= 0 ? ItemName(inventory[occupant].ItemId) : "Empty slot";
				slotButtons.Add(NativeButton(row, "adventure_equipment_slot_" + hero + "_" + slot, label, () =>
				{
					// With a stash item chosen, a slot holding another item first sends that item
					// to the stash, unless the chosen item already belongs to this hero, and then
					// equips the chosen one. Without a choice, an occupied slot is emptied.
					if (_equipmentIndex >= 0 && _equipmentIndex < _run.EquipmentInventory.Count)
					{
						if (occupant >= 0 && _run.EquipmentInventory[_equipmentIndex].HeroId != heroId) _run.Equip(occupant, null);
						_run.Equip(_equipmentIndex, heroId);
						_message = "Relic placed in the equipment slot.";
					}
					else if (occupant >= 0) _run.Equip(occupant, null);
					// The choice is used up by any slot press.
					_equipmentIndex = -1;
				}));
			}
			// The hero's die as a face net, its items' keywords on the sides they reach.
			var faces = _run.GetEquippedDefinition(heroId).Faces;
			FaceNet(row, "adventure_equipment_net_" + hero, false, (net, side) => MenuLiteralLabel(net, FullFace(faces[side]), 11, "muted"));
			// While a stash item is dragged over this hero, its equipment comparison shows here.
			var preview = MenuLiteralLabel(page, "", 12, "muted");
			preview.Name = "adventure_equipment_preview_" + hero;
			preview.Visible = false;
			dropRows.Add((row, preview));
		}
		for (int index = 0; index < inventory.Count; index++)
		{
			if (inventory[index].HeroId != null) continue;
			int item = index;
			var stash = NativeButton(page, "adventure_equipment_stash_item_" + index, ItemName(inventory[index].ItemId),
				() => _equipmentIndex = _equipmentIndex == item ? -1 : item);
			// Dragged from the stash and released on a hero's slot, the relic goes into that slot.
			stash.GuiInput += @event =>
			{
				// While this item is dragged, pointer motion updates the preview labels directly,
				// without a rebuild.
				Vector2? moved = @event switch { InputEventMouseMotion motion => motion.Position, InputEventScreenDrag drag => drag.Position, _ => null };
				if (moved is { } point && _equipmentDragIndex == item)
				{
					// The event position is local to the stash button, so it is converted to
					// canvas coordinates before hit-testing.
					var over = stash.GetGlobalTransformWithCanvas() * point;
					for (int hero = 0; hero < dropRows.Count; hero++)
					{
						var (row, preview) = dropRows[hero];
						preview.Text = Under(row, over) ? EquipmentComparison(_equipmentDropPreviews[hero]) : "";
						preview.Visible = preview.Text.Length > 0;
					}
					return;
				}
				(bool Pressed, Vector2 Position)? pointer = @event switch
				{
					InputEventMouseButton { ButtonIndex: MouseButton.Left } button => (button.Pressed, button.Position),
					InputEventScreenTouch touch => (touch.Pressed, touch.Position),
					_ => null
				};
				if (pointer is not { } input) return;
				// A press starts the drag and computes the comparison for every hero at once, so
				// motion events only show the stored results.
				if (input.Pressed)
				{
					_equipmentDragIndex = item;
					var dragged = _catalog.GetItem(_run.EquipmentInventory[item].ItemId);
					_equipmentDropPreviews = _run.Heroes.Select(hero => RunState.PreviewItem(_run.GetEquippedDefinition(hero.Id), dragged)).ToArray();
					return;
				}
				var at = stash.GetGlobalTransformWithCanvas() * input.Position;
				// A release counts as a drop only if this item was being dragged and the point
				// lies over a slot button.
				var target = _equipmentDragIndex == item ? slotButtons.FirstOrDefault(slot => Under(slot, at)) : null;
				_equipmentDragIndex = -1;
				_equipmentDropPreviews = Array.Empty<RewardPreview>();
				// A drop on no slot just rebuilds, which hides the previews.
				if (target == null) { RequestNativeRefresh(); return; }
				_equipmentIndex = item;
				// The drop behaves like choosing the item and then pressing that slot, including
				// the wrapped refresh.
				_nativeActions[target]();
			};
		}
		NativeButton(page, "adventure_equipment_continue", "Continue", () => { _equipmentIndex = -1; _run.FinishPreparation(); AfterRunStep(); });

		// Maps the canvas point into the control's local space and tests it against the control's
		// own size.
		static bool Under(Control control, Vector2 at) => new Rect2(Vector2.Zero, control.Size).HasPoint(control.GetGlobalTransformWithCanvas().AffineInverse() * at);
	}

	/// <summary>
	/// An id missing from the catalog is shown as the id itself.
	/// </summary>
	private string ItemName(string itemId) => _catalog.Items.FirstOrDefault(definition => definition.Id == itemId)?.Name ?? itemId;

	private void OpenEquipment()
	{
		_mode = UiMode.Equipment;
		RebuildNativeUi();
	}

	private void BuildEventPage(VBoxContainer page)
	{
		var offer = _run.CurrentEvent;
		MenuLabel(page, "Event", 14, "gold");
		for (int index = 0; index < offer.AdditionalEnemies.Length; index++)
		{
			var monster = offer.AdditionalEnemies[index];
			// Each extra enemy opens the inspector on a preview built with the run's modifiers.
			NativeButton(page, "p_event_enemy_" + index, monster.Name, () => ShowNativeInspector(PreviewEventEnemy(monster)));
		}
		for (int index = 0; index < offer.Items.Length; index++)
		{
			var item = offer.Items[index];
			NativeButton(page, "p_event_item_" + index, item.Name, () => ShowNativeDetails(UiText(item.Name), UiText(item.Description)));
		}
		var actions = MenuRow(page, 8);
		NativeButton(actions, "p_event_accept", "Accept", () => { _run.AcceptEvent(); AfterRunStep(); });
		NativeButton(actions, "p_event_skip", "Skip", () => { _run.SkipEvent(); AfterRunStep(); });
	}

	/// <summary>An event enemy as it will fight, with the run's modifiers applied, for the inspector only.</summary>
	private Enemy PreviewEventEnemy(MonsterDefinition monster) => CreateEnemy(_run.Modifiers.Apply(monster), "event_" + monster.Id);

	private void BuildEndPage(VBoxContainer page)
	{
		MenuLabel(page, _mode == UiMode.Complete ? "Victory" : "Defeat", 22, "gold");
		MenuLabel(page, _mode == UiMode.Complete ? "Run complete! All encounters cleared." : "The party has fallen.", 14, "ink");
		NativeButton(page, "adventure_history", "History", OpenHistory);
		// Replay is offered only for runs that carry text-mod JSON.
		if (_run?.TextModJson != null) NativeButton(page, "adventure_replay", "Replay", ReplayTextMod);
		NativeButton(page, "adventure_new", "New adventure", ReplayOrOpenRunSetup);
		NativeButton(page, "adventure_menu", "Main menu", ReturnToMenu);
	}

	/// <summary>After a run command: save, then open whatever the run now waits for.</summary>
	private void AfterRunStep()
	{
		// The save comes first, so the step is kept even if opening the next screen fails.
		SaveGame(false);
		ResumeOrCreateRun();
	}

	private void OpenRunProgression() => ResumeOrCreateRun();

	/// <summary>
	/// One line per run modifier, name and description translated; empty when there is no run.
	/// </summary>
	private void OpenRunEffects() => ShowNativeDetails(UiText("Run effects"), _run == null ? "" : string.Join("\n",
		_run.Modifiers.Entries.Select(entry => UiText(entry.Name) + ": " + UiText(entry.Description))));

	/// <summary>
	/// Clears the adventure dialog's key and history confirmation, then closes any overlay and
	/// rebuilds.
	/// </summary>
	private void CloseAdventureDialog() { _adventureModalKey = ""; _historyRetryConfirmOpen = false; CloseNativeOverlay(); }
	/// <summary>
	/// Clears the menu dialog's key and closes settings before closing the overlay, so settings do
	/// not reappear under it.
	/// </summary>
	private void CloseMenuDialog() { _menuModalKey = ""; _settingsOpen = false; CloseNativeOverlay(); }
}
