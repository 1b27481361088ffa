/*
 * Starts the game and routes the engine's callbacks. _Ready loads the catalog, language and
 * settings, builds the dice viewport and tray, the native UI, achievements, combat effects and run
 * history, loads the checkpoint, then shows the menu or defers to the smoke tests, trailer capture
 * or an archetype prototype. Each frame _Process ticks achievements, the battle table and combat
 * effects, and rebuilds the UI at most once. Touch scrolling goes through _Input, while keys and
 * clicks go through _UnhandledInput. Suspend and resume share _platformSuspended, which stops
 * frames and input, and _platformAudioPauseStates, which lets resume give each sound player back
 * its own paused flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Die.Core.Data;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// The start: _Ready and the engine callbacks (frames, input, drawing, platform notifications).
public partial class Main
{
	/// <summary>The player's preferences (language, audio, interface) share one file.</summary>
	private const string SettingsPath = LanguageSettingsPath;
	/// <summary>
	/// Transparent 1280×220 offscreen viewport that hosts the 3D dice tray, which the table then
	/// draws from.
	/// </summary>
	private SubViewport _diceViewport;
	private bool _platformSuspended, _settingsOpen, _help, _menuReducedMotion, _gameOver, _battlePaused;
	/// <summary>
	/// Index into HeroCardTextPresets; LoadSettings clamps it to the preset range.
	/// </summary>
	private int _cardTextSize = 1;
	/// <summary>
	/// Screen to return to when a menu, pause or history page closes over a live run; null means
	/// there is nothing to resume.
	/// </summary>
	private UiMode? _resumeMode;
	private enum RunPhase { Idle, Play }
	/// <summary>A battle on the table is in play; every other screen is idle.</summary>
	private RunPhase CurrentRunPhase => _mode == UiMode.Battle && _battle != null ? RunPhase.Play : RunPhase.Idle;
	/// <summary>Seconds between automatic rolls for a roll budget (Android frame-pacing checks compare two budgets).</summary>
	private static readonly RollIntervalCurve RollInterval = new();
	/// <summary>
	/// 0.35 s plus 0.05 s per budget unit, with negative budgets counted as zero; a budget of 3
	/// gives 0.5 s, and a budget of −2 gives 0.35 s.
	/// </summary>
	private sealed class RollIntervalCurve { public float Evaluate(float budget) => .35f + .05f * Math.Max(0, budget); }

	private static bool IsAndroidPlatform => OS.HasFeature("android");
	private static bool HandheldUi => OS.HasFeature("android") || OS.HasFeature("mobile");
	/// <summary>The self-checks after the demo's own check play the full game, as they do without --demo.</summary>
	private bool _fullGameChecks;
	/// <summary>
	/// Read from the command line on every use; _fullGameChecks overrides --demo.
	/// </summary>
	private bool DemoBuildEnabled => !_fullGameChecks && OS.GetCmdlineUserArgs().Contains("--demo");
	/// <summary>The phone layout draws the party in one compact row.</summary>
	private bool CompactParty => HandheldUi || GetViewportRect().Size.X < 900;

	/// <summary>
	/// Settings load before the UI is built so volumes and text size apply from the first frame;
	/// _mode is set to Menu after LoadGame, so the game opens on the menu whatever screen the
	/// checkpoint holds.
	/// </summary>
	public override void _Ready()
	{
		_catalog = ContentCatalog.LoadDefault();
		LoadLanguageSetting();
		LoadSettings();
		_diceViewport = new SubViewport { Name = "dice_viewport", Size = new Vector2I(1280, 220), TransparentBg = true };
		AddChild(_diceViewport);
		_diceTray = new DiceTray3D { Name = "dice_tray" };
		_diceViewport.AddChild(_diceTray);
		// The tray is initialized before it is deactivated and stays inactive until a battle
		// screen turns it on.
		_diceTray.Initialize();
		_diceTray.SetActive(false);
		BuildNativeUi();
		LoadAchievementProfile("local");
		InitializeAchievements();
		EnsureCombatFxLayer();
		InitializeRunHistory();
		LoadGame();
		_mode = UiMode.Menu;
		var arguments = OS.GetCmdlineUserArgs();
		// Deferred so the tests or capture start only after _Ready has returned and the node is in
		// the tree.
		if (_smokeTesting) Callable.From(StartSmokeTests).CallDeferred();
		else if (_trailerCapture) Callable.From(StartTrailerCapture).CallDeferred();
		else if (!OpenArchetypePrototypeFromArguments(arguments)) RebuildNativeUi();
	}

	/// <summary>
	/// async void wrappers let a Callable start the awaited tasks.
	/// </summary>
	private async void StartSmokeTests() => await RunSmokeTests();
	private async void StartTrailerCapture() => await RunTrailerCapture();

	public override void _Process(double delta)
	{
		if (_platformSuspended) return;
		// Invariant culture keeps the 24-hour HH:mm form the same under every locale.
		_localClock = DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		// Milliseconds since system start, converted to seconds.
		TickAchievements(System.Environment.TickCount64 / 1000.0);
		TickBattleTable((float)delta);
		TickCombatFx((float)delta);
		// RequestNativeRefresh only sets the flag, so several requests in one frame cost a single
		// rebuild here.
		if (_nativeRefreshQueued) { _nativeRefreshQueued = false; RebuildNativeUi(); }
		QueueRedraw();
	}

	public override void _Notification(int what)
	{
		// The int is widened to long to compare against the notification constants.
		switch ((long)what)
		{
			case NotificationWMGoBackRequest: RequestPlatformBack("notification"); break;
			case NotificationApplicationPaused: SuspendPlatform(); break;
			case NotificationApplicationResumed: ResumePlatform(); break;
		}
	}

	public override void _Input(InputEvent @event)
	{
		// Pages scroll under a finger; the battle table takes its own touches.
		if (!_platformSuspended && !DiceCanvasActive) PlatformTouchInput(@event);
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		if (_platformSuspended) return;
		// Only fresh key presses count; releases and auto-repeats are ignored.
		if (@event is InputEventKey { Pressed: true, Echo: false } key) { HandleKey(key.Keycode); return; }
		if (_mode == UiMode.Battle) HandleTableInput(@event);
		else if (@event is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } click) HandleCanvasClick(ToCanvas(click.Position));
		else if (@event is InputEventScreenTouch { Pressed: false } touch) HandleCanvasClick(ToCanvas(touch.Position));
	}

	/// <summary>
	/// Inverting the canvas transform maps a viewport point onto this node's drawing space;
	/// CanvasToViewport does the reverse.
	/// </summary>
	private Vector2 ToCanvas(Vector2 viewportPoint) => GetGlobalTransformWithCanvas().AffineInverse() * viewportPoint;
	private Vector2 CanvasToViewport(Vector2 canvasPoint) => GetGlobalTransformWithCanvas() * canvasPoint;

	private void HandleKey(Key key)
	{
		// The table's shortcuts reach it only while no overlay (help, details, inspector) covers it.
		bool table = _mode == UiMode.Battle && !_help && _nativeDetailTitle == null && _inspected == null && _nativeBossDetails == null;
		switch (key)
		{
			case Key.Escape: RequestPlatformBack("key"); break;
			case Key.F1: _help = true; RebuildNativeUi(); break;
			// F5 saves silently, and only when a run or a setup exists.
			case Key.F5 when _run != null || _setup != null: SaveGame(false); break;
			// F9 reloads the checkpoint; a checkpoint holding only a setup leaves _run null, so
			// nothing is resumed.
			case Key.F9: LoadGame(); if (_run != null) ResumeOrCreateRun(); break;
			case Key.R when table: TableReroll(); break;
			// This case must precede the next one: Enter activates a focused target, and only
			// without focus does it end the turn.
			case Key.Enter when table && _battleFocus != null: ActivateBattleFocus(); break;
			case Key.Enter or Key.Space when table: EndTurn(); break;
			case Key.Z when table: UndoAction(); break;
			case Key.Left or Key.Right or Key.Up or Key.Down when table: MoveBattleFocus(key); break;
			case Key.Q when table: _spellPage = Math.Max(0, _spellPage - 1); RequestNativeRefresh(); break;
			// Abilities come in pages of five; the last page is (Count−1)/5, so 12 abilities give
			// pages 0 to 2, and 0 abilities give page 0.
			case Key.E when table: _spellPage = Math.Min(Math.Max(0, (BattleAbilities.Count - 1) / 5), _spellPage + 1); RequestNativeRefresh(); break;
			case >= Key.Key1 and <= Key.Key5 when table:
				// Keys 1–5 pick slots 0–4 of the current page; on page 1, key 3 picks ability 7.
				int index = _spellPage * 5 + (int)(key - Key.Key1);
				if (index < BattleAbilities.Count) SelectAbility(index);
				break;
		}
	}

	/// <summary>Back (platform button, Esc): close the top overlay, cancel a selection, or step back one screen.</summary>
	private void RequestPlatformBack(string source)
	{
		// Back closes the topmost layer first: overlays, then settings, compendium and the retry
		// dialog, and only then the screen itself.
		if (_nativeDetailTitle != null || _inspected != null || _help || _nativeBossDetails != null) { CloseNativeOverlay(); return; }
		if (_settingsOpen) { _settingsOpen = false; RequestNativeRefresh(); return; }
		if (_compendiumOpen) { CloseCompendium(); return; }
		if (_historyRetryConfirmOpen) { _historyRetryConfirmOpen = false; RequestNativeRefresh(); return; }
		switch (_mode)
		{
			// A pending selection in battle is cancelled instead of leaving the table.
			case UiMode.Battle when _selectedHero >= 0 || _spell != null || _tactic != null || _followUp || _battleFocus != null: CancelTableSelection(); _battleFocus = null; break;
			case UiMode.Menu or UiMode.Pause when _resumeMode != null: ResumeFromMenu(); break;
			case UiMode.Menu: break;
			// The guarded case must come before the unguarded one below so that backing out of a
			// replacement adventure's setup returns to the running adventure.
			case UiMode.Setup or UiMode.GameMode or UiMode.PartyDraft or UiMode.PartyBuilder or UiMode.Party when PreparingReplacementAdventure:
				ReturnToPreviousAdventure(); break;
			case UiMode.Setup or UiMode.GameMode or UiMode.PartyDraft or UiMode.PartyBuilder or UiMode.Party or UiMode.History:
				ReturnToMenu(); break;
			default: ReturnToMenu(); break;
		}
	}

	/// <summary>The app goes to the background: touches are cancelled, the tree and sounds pause, the run is saved.</summary>
	private void SuspendPlatform()
	{
		// Repeated pause notifications are ignored, so the saved audio states are not overwritten
		// with already-paused values.
		if (_platformSuspended) return;
		_platformSuspended = true;
		_touchIndex = null;
		_tablePressed = _tableDragging = _previewingAction = false;
		_tablePressedDie = -1;
		_battleGuiPressed = false;
		// Each player's own paused flag is recorded before it is forced paused, so resume does not
		// restart sounds that were already paused.
		foreach (var player in _sfxPlayers.Append(_musicPlayer).Where(player => player != null)) { _platformAudioPauseStates[player] = player.StreamPaused; player.StreamPaused = true; }
		GetTree().Paused = true;
		// The run is written to disk while the app sits in the background.
		if (_run != null) SaveGame(false);
	}

	private void ResumePlatform()
	{
		if (!_platformSuspended) return;
		_platformSuspended = false;
		GetTree().Paused = false;
		// Players freed during the suspension are skipped.
		foreach (var (player, paused) in _platformAudioPauseStates) if (IsInstanceValid(player)) player.StreamPaused = paused;
		_platformAudioPauseStates.Clear();
		RequestNativeRefresh();
	}

	private void LoadSettings()
	{
		var settings = new ConfigFile();
		// A missing or unreadable file keeps the current defaults.
		if (settings.Load(SettingsPath) != Error.Ok) return;
		_masterVolume = (float)settings.GetValue("audio", "master", _masterVolume).AsDouble();
		_musicVolume = (float)settings.GetValue("audio", "music", _musicVolume).AsDouble();
		_sfxVolume = (float)settings.GetValue("audio", "sfx", _sfxVolume).AsDouble();
		_menuReducedMotion = settings.GetValue("interface", "reduced_motion", false).AsBool();
		_cardTextSize = Math.Clamp(settings.GetValue("interface", "card_text", 1).AsInt32(), 0, HeroCardTextPresets.Length - 1);
	}

	private void SaveSettings()
	{
		var settings = new ConfigFile();
		// The file is read first so keys this method does not write, such as the language, survive
		// the save; a failed load just starts from an empty file.
		settings.Load(SettingsPath);
		settings.SetValue("audio", "master", _masterVolume);
		settings.SetValue("audio", "music", _musicVolume);
		settings.SetValue("audio", "sfx", _sfxVolume);
		settings.SetValue("interface", "reduced_motion", _menuReducedMotion);
		settings.SetValue("interface", "card_text", _cardTextSize);
		settings.Save(SettingsPath);
	}
}
