/*
 * Declares the shared state of the game's main Godot node and a few small helpers that read it.
 * Fields cover the current run and UI mode, audio players and volumes, boss and combat effect
 * caches, compendium navigation, equipment drag indices that start at -1, party previews and
 * static localization catalogs. Several static tables fix the battle backdrops, boss animations,
 * boss art regions, icon key sets and help text. The helpers answer narrow questions from this
 * state: whether the dice tray is still animating, whether a run has a text mod to replay, and how
 * far a scroll container must move to reveal a rectangle.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Run;
using Godot;
using Random = System.Random;
namespace Die.Game;

public partial class Main : Node2D
{
	/// <summary>
	/// Field initializers below run before this empty body. The parameterless form is what lets
	/// Godot create the node itself.
	/// </summary>
	public Main()
	{
	}

	private string _tactic;
	private RunState _run;
	private UiMode _mode;
	private DiceTray3D _diceTray;
	private Combatant _inspected;
	private int _achievementSavedRevision = -1;
	private int _adventureEquipmentDragIndex = -1;
	private string _adventureEquipmentPreviewKey = "";
	private readonly Dictionary<int, VBoxContainer> _adventureEquipmentDice = new();
	private readonly Dictionary<int, string[]> _adventureEquipmentRuleReservations = new();
	private readonly Dictionary<int, Label> _adventureEquipmentHealth = new();
	private string _adventureUpgradeScope = "";
	private string _adventureUpgradeSelection = "";
	private string _adventureEventId = "";
	private string _adventurePageKey = "";
	private string _adventureModalKey = "";
	/// <summary>
	/// Tuple keys compare by value, so each distinct (Normal, Stroke) pair maps to one cached
	/// style.
	/// </summary>
	private readonly Dictionary<(bool Normal, int Stroke), StyleBoxFlat> _adventurePanelStyles = new();
	private readonly AndroidBackNotificationGate _androidBackNotifications = new();
	/// <summary>
	/// Ordinal comparison means only an exact, case-sensitive match of one of these three messages
	/// counts.
	/// </summary>
	private static readonly HashSet<string> AdventureEndMessages = new(StringComparer.Ordinal)
	{
		"You ended this adventure. No victory rewards were awarded.",
		"The party has fallen.",
		"Run complete! All encounters cleared."
	};

	/// <summary>
	/// Twelve backdrops, two per colour family, each pairing an id with its display title.
	/// _loadedBattleBackdropIndex starts at -1, which is not a valid index into this array.
	/// </summary>
	private static readonly (string Id, string Name)[] BattleBackdrops =
	{
		("green-ivy-courtyard", "IVY COURTYARD"), ("green-fern-garden", "FERN GARDEN"),
		("blue-water-shrine", "WATER SHRINE"), ("blue-frost-terrace", "FROST TERRACE"),
		("red-ember-forge", "EMBER FORGE"), ("red-canyon-gate", "CRIMSON GATE"),
		("orange-autumn-lanterns", "AUTUMN LANTERNS"), ("orange-copper-observatory", "COPPER OBSERVATORY"),
		("yellow-sunstone-temple", "SUNSTONE TEMPLE"), ("yellow-wheat-ruins", "GOLDEN GRASSLAND"),
		("grey-ash-courtyard", "ASH COURTYARD"), ("grey-storm-iron-yard", "STORM IRON YARD")
	};
	private readonly List<ArchetypeFeedback> _archetypeFeedback = new();
	private readonly Dictionary<string, AudioStream> _archetypeCues = new(StringComparer.Ordinal);
	private readonly List<(int Player, ulong Version)> _archetypeVoices = new();
	private string _archiveDefinitionKey = "";
	private readonly Dictionary<(bool Normal, int Stroke), StyleBoxFlat> _archivePanelStyles = new();
	private readonly List<AudioStreamPlayer> _sfxPlayers = new();
	/// <summary>
	/// Fixed at eight entries, so any index of 8 or more throws.
	/// </summary>
	private readonly ulong[] _sfxVoiceVersions = new ulong[8];
	private readonly List<AudioStream> _battleThemes = new();
	private string _audioTheme = "";
	private int _battleThemeIndex = -1;
	private float _masterVolume = .8f, _musicVolume = .7f, _sfxVolume = .85f;
	private readonly Dictionary<AudioStreamPlayer, bool> _platformAudioPauseStates = new();
	private int _loadedBattleBackdropIndex = -1;
	private readonly Dictionary<string, (Label Value, Label Status)> _battleCommandLabels = new();
	private readonly List<BattleStatusHit> _battleStatusHits = new();
	private readonly Dictionary<string, Button> _battleButtons = new();
	private readonly Dictionary<int, (TextureRect RuleIcon, Label RuleFallback, TextureRect PatternIcon, Label Pattern)> _battleAbilityLabels = new();

	/// <summary>
	/// Godot's Color string constructor parses each value as an HTML hex code.
	/// </summary>
	private static readonly Color CoreSlamCyan = new("78e3de"), CoreSlamPale = new("d8fff1"),
		CoreSlamStone = new("5d7189"), CoreSlamLight = new("91a5bc"), CoreSlamDark = new("303d58"),
		CoreSlamInk = new("101729");
	/// <summary>
	/// Builds 22 chips once, when the type is initialized. Each parameter draws CoreSlamRandom with
	/// its own offset (80, 40, 50, 60, 70), so no two parameters of a chip share an input. The
	/// horizontal value alternates sign: even i gives -(36 + 94·r) and odd i gives +(36 + 94·r).
	/// </summary>
	private static readonly CoreSlamChip[] CoreSlamChips = Enumerable.Range(0, 22).Select(i => new CoreSlamChip(.38f + CoreSlamRandom(i + 80) * .35f, (i % 2 == 0 ? -1 : 1) * (36f + CoreSlamRandom(i + 40) * 94f), -55f - CoreSlamRandom(i + 50) * 180f, 3f + CoreSlamRandom(i + 60) * 6f, (CoreSlamRandom(i + 70) - .5f) * 11f)).ToArray();

	/// <summary>
	/// Covers fourteen mechanic kinds. A kind that is absent makes the indexer throw
	/// KeyNotFoundException, so lookups for arbitrary kinds need TryGetValue.
	/// </summary>
	private static readonly Dictionary<BossMechanicKind, BossAnimation> SelectedBossAnimations = new()
	{
		[BossMechanicKind.HuntPincer] = new("B", "双爪夹猎", 2.1f, .39f, .99f, .045f),
		[BossMechanicKind.RoyalJelly] = new("B", "拉丝分裂", 2.38f, .42f, 1.19f, .06f),
		[BossMechanicKind.SoulCage] = new("A", "命匣聚骨", 1.82f, .59f, .91f, .06f),
		[BossMechanicKind.TripleBell] = new("A", "铜环共振", 1.84f, .59f, .86f, .065f),
		[BossMechanicKind.BogArm] = new("A", "巨臂横扫", 2.17f, .51f, 1.06f, .065f),
		[BossMechanicKind.SilkCocoon] = new("A", "螺旋缠茧", 2.3f, .42f, 1.18f, .04f),
		[BossMechanicKind.IncenseMask] = new("B", "面具借手", 2.04f, .68f, 1.02f, .065f),
		[BossMechanicKind.MirrorShard] = new("B", "棱镜折射", 2.23f, .84f, 1.23f, .065f),
		[BossMechanicKind.EmberFlame] = new("A", "扇面横扫", 1.8f, .43f, .72f, .07f),
		[BossMechanicKind.RoyalSeal] = new("C", "王印断头台", 1.87f, .37f, .82f, .065f),
		[BossMechanicKind.WagerDie] = new("B", "命运骰扇", 2.05f, .36f, .92f, .06f),
		[BossMechanicKind.PlagueCrown] = new("B", "疫冠枯幕", 2.08f, .41f, .9f, .07f),
		[BossMechanicKind.ClockGear] = new("A", "环锁坠城", 2.03f, .34f, .85f, .1f),
		[BossMechanicKind.BoundedCore] = new("A", "核心重砸", 1.64f, .42f, .64f, .07f)
	};
	private readonly Dictionary<BossMechanicKind, AudioStream> _bossSkillCues = new();
	private readonly List<(int Voice, ulong Version)> _bossAudioVoices = new();
	private readonly List<BossFx> _bossFx = new();
	/// <summary>
	/// Reference equality keys these by event instance. Two events with equal contents still get
	/// separate delays, and any value equality the event type defines is ignored.
	/// </summary>
	private readonly Dictionary<DamageDealtEvent, float> _bossDamageDelays = new(ReferenceEqualityComparer.Instance);
	private readonly Dictionary<DamageDealtEvent, BossFx> _bossDamageClocks = new(ReferenceEqualityComparer.Instance);
	private readonly HashSet<BossMechanicKind> _bossHtmlDrawnKinds = new();
	private readonly Dictionary<string, Texture2D> _bossHtmlTextures = new(StringComparer.Ordinal);
	private readonly List<BossParticleSlot> _bossParticlePool = new();
	private readonly Dictionary<BossMechanicKind, Texture2D> _bossParticleTextures = new();
	private readonly Dictionary<(BossMechanicKind Kind, BossParticlePhase Phase), ParticleProcessMaterial> _bossParticleMaterials = new();
	private readonly Dictionary<string, Texture2D> _bossStudyTextures = new(StringComparer.Ordinal);
	private readonly HashSet<string> _bossStudyDrawnAssets = new(StringComparer.Ordinal);
	private static readonly Dictionary<string, (string File, Rect2 Region)> BossStudyAssets = new(StringComparer.Ordinal)
	{
		["hunt-claw"] = ("hunt-claw-v1.png", new(210, 33, 1047, 966)),
		["royal-jelly"] = ("royal-jelly-v1.png", new(309, 98, 918, 815)),
		["bog-arm"] = ("bog-arm-v1.png", new(36, 149, 1462, 728)),
		["silk-cocoon"] = ("silk-cocoon-v1.png", new(250, 87, 530, 1357)),
		["soul-reliquary"] = ("soul-reliquary-v1.png", new(277, 69, 768, 1069)),
		["bronze-bell"] = ("bronze-bell-v1.png", new(365, 29, 799, 950)),
		["incense-mask"] = ("incense-mask-v1.png", new(341, 38, 778, 1133)),
		["mirror-shard"] = ("mirror-shard-v1.png", new(381, 59, 838, 947)),
		["ember-flame"] = ("ember-flame-v1.png", new(184, 78, 838, 1251)),
		["royal-seal"] = ("royal-seal-v1.png", new(257, 63, 817, 1090)),
		["wager-die"] = ("wager-die-v1.png", new(415, 125, 706, 770)),
		["plague-crown"] = ("plague-crown-v1.png", new(226, 77, 1091, 894)),
		["clock-gear"] = ("clock-gear-v1.png", new(94, 48, 1129, 1109)),
		["bone-soldier"] = ("res://art/ruin/roster-expansion/monsters/monster_salt_bones.png", new(42, 56, 1173, 1162))
	};
	private readonly List<BossVitalChange> _bossVitalChanges = new();
	private readonly Dictionary<string, int> _fxShieldSnapshot = new(StringComparer.Ordinal);
	/// <summary>
	/// Keyed by event identity, like the boss damage maps above.
	/// </summary>
	private readonly Dictionary<GameEvent, (BossFx Clock, float Time)> _bossVitalEventTimes = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Captured once, when the node is constructed, as a 24-hour time such as "14:05". The
	/// invariant culture keeps the format independent of device locale.
	/// </summary>
	private string _localClock = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
	/// <summary>
	/// Twelve cells, each die face 0–5 appearing exactly once and -1 elsewhere. Face 0 sits at cell
	/// 4, face 1 at cell 1, face 2 at cell 5, face 3 at cell 9, face 4 at cell 6 and face 5 at cell
	/// 7. That matches FacePositions: "top" at cell 1 and "bottom" at cell 9, with left, center,
	/// right and far right across cells 4 to 7.
	/// </summary>
	private static readonly int[] EquipmentFaceNetSlots = { -1, 1, -1, -1, 0, 2, 4, 5, -1, 3, -1, -1 };
	private readonly List<CombatFx> _combatFx = new();
	private readonly Dictionary<string, int> _fxHealthSnapshot = new(StringComparer.Ordinal);
	/// <summary>
	/// Case-insensitive, so ids that differ only in letter case count as the same prototype.
	/// </summary>
	private readonly HashSet<string> _compendiumPrototypeIds = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _compendiumEventDefinitionIds = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// A stack, so the most recently pushed location is the first one popped.
	/// </summary>
	private readonly Stack<CompendiumLocation> _compendiumHistory = new();
	private string _compendiumSearch = "";
	private readonly Dictionary<string, string> _compendiumSearchTranslations = new(StringComparer.Ordinal);
	private int _compendiumItemSide = -1;
	private readonly List<Hero> _heroes = new();
	private readonly List<Enemy> _enemies = new();
	private int _selectedHero = -1;
	private string _message = "";
	private string _hoverHint = "";
	private string[] _debugBossIds = Array.Empty<string>();
	private int _tablePressedDie = -1;
	private readonly List<Enemy> _battlefieldEnemies = new();
	private readonly HashSet<string> _completedEnemyDepartures = new(StringComparer.Ordinal);
	private int _equipmentIndex = -1, _equipmentTargetHero = -1, _equipmentOrderSlot = -1,
		_equipmentTargetSlot = -1, _equipmentDragIndex = -1, _equipmentPendingPlacement = -1;
	private IReadOnlyList<RewardPreview> _equipmentDropPreviews = Array.Empty<RewardPreview>();
	private int _compendiumCopyDestination = 5;
	private readonly Dictionary<string, Font> _localeFonts = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<FontFile, FontFile> _menuFonts = new();
	private readonly Dictionary<string, Texture2D> _menuIcons = new();
	private string _menuModalKey = "";
	private readonly List<ModPreviewEntry> _modEntries = new();
	private string _nativePageKey = "";
	private readonly List<IReadOnlyList<Hero>> _partyPreviews = new();
	/// <summary>
	/// Writes indented JSON with camelCase property names, and writes enums as camelCase strings
	/// instead of numbers.
	/// </summary>
	private static readonly JsonSerializerOptions ModPreviewJson = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
	};
	private HeroRole _customPartyRole = HeroRole.Tank;
	private IReadOnlyList<Hero> _customPartyPreview = Array.Empty<Hero>();
	private readonly Dictionary<string, Hero> _customCandidatePreviews = new(StringComparer.Ordinal);
	/// <summary>
	/// Six roles, one for each party slot's choice. FacePositions likewise names the six faces of a
	/// die.
	/// </summary>
	private static readonly HeroRole[] PartyRoles = { HeroRole.Tank, HeroRole.Warrior, HeroRole.Wizard, HeroRole.Healer, HeroRole.Assassin, HeroRole.Artificer };
	private static readonly string[] FacePositions = { "left", "top", "center", "bottom", "right", "far right" };
	/// <summary>
	/// Static initializers run in textual order. Languages must stay above _language, whose
	/// initializer reads Languages.DefaultLocale and would otherwise hit a null registry.
	/// </summary>
	private static readonly LocaleRegistry Languages = LoadLocaleRegistry();
	private static string _language = Languages.DefaultLocale;
	/// <summary>
	/// Locale keys are case-insensitive. This state and the cache below are static, so every Main
	/// instance shares them.
	/// </summary>
	private static readonly Dictionary<string, TranslationCatalog> Catalogs = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Lazy defers building each Regex until its Value is first read. The key pairs the pattern
	/// with its options, so the same pattern with different options is cached separately.
	/// </summary>
	private static readonly Dictionary<(string Pattern, RegexOptions Options), Lazy<Regex>> TranslationPatterns = new();
	private static TranslationCatalog _activeCatalog = new();
	private static readonly Dictionary<string, string> LocalizedCache = new(StringComparer.Ordinal);
	private Transform2D _platformCanvasTransform = Transform2D.Identity;
	private int _rewardChoice = -1;
	private readonly HashSet<string> _affectedTargetIds = new(StringComparer.Ordinal);
	private RunHistory _runHistory = new();
	private bool _runHistoryWritable = true;
	private int _runHistorySavedRevision = -1;
	private IReadOnlyList<Hero> _modifierPartyPreview = Array.Empty<Hero>();
	/// <summary>
	/// Godot's user args are those after "--" on the command line. Contains needs an exact element
	/// match, and the flag is read once, at construction.
	/// </summary>
	private readonly bool _smokeTesting = OS.GetCmdlineUserArgs().Contains("--smoke-test");
	private Vector2 _pointer = new(-1, -1);
	private int _inspectFace = -1;
	private string _partyCodeDraft = "", _partyCodeError = "";
	private readonly bool _trailerCapture = OS.GetCmdlineUserArgs().Contains("--trailer-capture");
	private readonly Vector2 _trailerRest = new(574, 322);
	private readonly HashSet<string> _trailerScreenshots = new();

	private readonly Dictionary<string, Texture2D> _visualTextures = new();
	private readonly List<(Rect2 Rect, string Text)> _visualHints = new();
	private readonly Dictionary<string, Texture2D> _artAtlases = new();

	/// <summary>
	/// Evaluated once, at type initialization, from the trailer command-line arguments.
	/// </summary>
	private static readonly int TrailerFps = TrailerIntArg("fps", 60);
	/// <summary>
	/// Indices 0–2 line up with HeroCardTextLabels: Small, Medium, Large.
	/// </summary>
	private static readonly HeroCardTypography[] HeroCardTextPresets =
	{
		new(7, 6, 6, 5, 5), // Small
		new(8, 7, 7, 6, 6), // Medium
		new(9, 8, 8, 7, 7)  // Large
	};
	private static readonly string[] HeroCardTextLabels = { "Small", "Medium", "Large" };
	/// <summary>
	/// Skips read-only properties and writes enums by their member names.
	/// </summary>
	private static readonly JsonSerializerOptions RosterSmokeJson = new()
	{
		IgnoreReadOnlyProperties = true,
		Converters = { new JsonStringEnumConverter() }
	};
	private static readonly string[] VisualIconKeys =
	{
		"health", "shield", "heal", "mana", "damage", "poison", "regeneration", "empower",
		"reroll", "lock", "used", "fallen", "target", "blank", "summon", "exert", "pain", "weaken",
		"cleanse", "armor", "tough", "resist", "shatter", "invulnerable", "stun",
		"cell_empower", "cell_summon", "cell_attack", "execute", "chip", "petrified",
		"inflicted_pain", "inflicted_single_use", "aura", "reflect", "mana_burn", "spell_reaction",
		"opportunity", "escape", "possessed", "mandatory", "era", "ability_immunity", "death",
		"inflicted_exert", "inflicted_death", "battle_empower", "prevent_flee", "back_row",
		"self_shield", "vitality", "bloodlust", "eliminate"
	};
	/// <summary>
	/// Every key here also appears in VisualIconKeys, so the help legend uses only the battle icon
	/// set.
	/// </summary>
	private static readonly string[] DemoHelpIconKeys =
	{
		"health", "shield", "heal", "mana", "damage", "reroll", "lock", "used", "fallen", "target", "blank", "back_row"
	};
	/// <summary>
	/// A separate keyword set. Some keys, such as poison, pain and death, also appear in
	/// VisualIconKeys, while others, such as ranged or cleave, appear only here.
	/// </summary>
	private static readonly string[] KeywordIconKeys =
	{
		"ranged", "cleave", "poison", "pair", "encore", "heavy", "growth", "exert", "single_use", "regeneration",
		"drain", "self_heal", "cantrip", "steel", "pain", "weaken", "cleanse",
		"death", "possessed", "mandatory", "era", "self_shield", "vitality", "bloodlust", "eliminate"
	};
	/// <summary>
	/// Seven paragraphs. Adjacent literals joined with + form one string each, and the first
	/// paragraph holds an explicit line break.
	/// </summary>
	private static readonly string[] MobileBattleHelpParagraphs =
	{
		"Tap dice to keep them. Drag a die to a target, or tap the die and then its target.\n" +
		"Hold a hero to inspect all six faces. Use the on-screen buttons to reroll and end your turn.",

		"Tap dice to keep them and reroll the rest. Drag a die to a highlighted target: moving previews, releasing acts. "+
		"Or tap a die and then its target. Mana goes to the shared pool or its hero; extra-roll and blank sides go to their hero.",

		"Use dice and abilities in any order, then reroll your remaining unused, unlocked dice. Each reroll costs one remaining roll. " +
		"Used dice stay spent; extra-roll effects add more rolls.",

		"End turn lets all enemies act. Forecasts include every enemy and all heroes, even outside the visible page.",

		"Gold on health bars shows the preview.",

		"Choose rules before gathering your squad. Compare all six faces before promoting. During preparation, select a relic and a slot, or drag it into place. Relic order can change its effects.",

		"Your adventure saves automatically. Returning from the background keeps the current battle while the app is running. After the app closes, Continue restarts the current battle."
	};
	private string[][] _handheldHelpPages = Array.Empty<string[]>();
	private bool IsSelectedTactic(TacticDefinition tactic) => tactic.Id == _tactic;

	private void ShowRunEffects() => OpenRunEffects();

	private void ReplayOrOpenRunSetup()
	{
		// The null-conditional check means a missing run also falls through to OpenRunSetup.
		if (_run?.TextModJson is not null) ReplayTextMod();
		else OpenRunSetup();
	}

	/// <summary>
	/// Puts the upgrade selection before a newline, then the run's checkpoint JSON. Throws if no
	/// run exists.
	/// </summary>
	private string AdventureUpgradeSnapshot() => _adventureUpgradeSelection + "\n" + _run.SaveCheckpointJson();

	private bool IsOutsideBattle() => _mode != UiMode.Battle;

	/// <summary>
	/// Compares against the localized message, so the check follows the active language. It also
	/// requires the label to be visible in the tree, not just present.
	/// </summary>
	private bool HasUnpublishedVictoryStatus() =>
		NativeSmokeDescendants(this).OfType<Label>()
			.Any(label => label.Name == "adventure_status" && label.IsVisibleInTree() &&
				label.Text == UiText("Victory complete. The team could not be published."));

	/// <summary>
	/// Walks from the direct parent up to the root, collecting scroll containers nearest-first,
	/// then reverses the list. A control inside an inner scroller nested in an outer one yields
	/// [outer, inner].
	/// </summary>
	internal static List<ScrollContainer> EnclosingScrollContainers(Control control)
	{
		var scrollers = new List<ScrollContainer>();
		for (Node parent = control.GetParent(); parent is not null; parent = parent.GetParent())
			if (parent is ScrollContainer scroll) scrollers.Add(scroll);
		scrollers.Reverse();
		return scrollers;
	}

	/// <summary>
	/// When the rect is taller than the view, it only moves if the point lies outside the view, and
	/// then centres on the point. Otherwise it aligns whichever edge sticks out. With the view at y
	/// 100–400, a rect at 50–150 gives -50 and one at 350–450 gives +50. A 600-tall rect with the
	/// point at 500 gives 500 − 250 = 250.
	/// </summary>
	internal static float ScrollDeltaToReveal(Rect2 rect, Vector2 point, Rect2 visible)
	{
		if (rect.Size.Y > visible.Size.Y)
			return point.Y < visible.Position.Y || point.Y > visible.End.Y ? point.Y - visible.GetCenter().Y : 0f;
		if (rect.Position.Y < visible.Position.Y) return rect.Position.Y - visible.Position.Y;
		return rect.End.Y > visible.End.Y ? rect.End.Y - visible.End.Y : 0f;
	}

	/// <summary>
	/// All seven tray checks give the same answer and need _diceTray to be set, or they throw.
	/// </summary>
	private bool IsDiceTrayIdle() => !_diceTray.IsAnimating;
	private bool IsDiceTraySettled() => !_diceTray.IsAnimating;
	private bool IsDiceTrayReady() => !_diceTray.IsAnimating;
	private bool IsDiceTrayStill() => !_diceTray.IsAnimating;
	private bool HasInspectedCombatant() => _inspected is not null;
	private bool IsDiceTrayResting() => !_diceTray.IsAnimating;
	private bool IsDiceTrayQuiet() => !_diceTray.IsAnimating;
	private bool IsDiceTrayFree() => !_diceTray.IsAnimating;
}
