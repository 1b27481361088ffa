using System.Text;
using System.Text.Json;
using Die.Core.Combat;
using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// One party the setup offers: its classes in slot order and the role (colour) of each slot.
/// </summary>
public sealed record PartyOption(IReadOnlyList<string> HeroClassIds, IReadOnlyList<HeroRole> Roles);

/// <summary>
/// The parties offered for a seed and mode, with the classes generated for them. Made from the
/// seed alone, so making it again gives the same draft.
/// </summary>
public sealed record PartyDraft(IReadOnlyList<PartyOption> Options, IReadOnlyList<HeroDefinition> GeneratedClasses)
{
    public const int OptionCount = 3;

    public string SaveCheckpointJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// The demo's one fixed party; otherwise three parties with a class for each role of the
    /// catalog's starting party (repeated for ten heroes), the second and third with one slot
    /// turned green: the first is the starting party itself, the others draw distinct tier-1
    /// classes; the generating modes generate every class.
    /// </summary>
    public static PartyDraft Create(int seed, RunMode mode, ContentCatalog catalog, bool demo = false)
    {
        if (demo)
            return new PartyDraft([Option(DemoRunRules.StartingClassIds, DemoRunRules.CreateCatalog(catalog))], []);
        var size = RunSetup.PartySizeOf(mode);
        var roles = Enumerable.Range(0, size).Select(slot => catalog.GetHero(catalog.StartingParty[slot % catalog.StartingParty.Count]).Role).ToArray();
        var generates = mode is RunMode.Generate or RunMode.RandomGeneration;
        var generated = new List<HeroDefinition>();
        var options = new List<PartyOption>();
        for (var index = 0; index < OptionCount; index++)
        {
            var random = new System.Random(unchecked(seed * 31 + index * 7_919 + (int)mode));
            var ids = new List<string>();
            var optionRoles = roles.ToArray();
            if (index > 0) optionRoles[random.Next(size)] = HeroRole.Artificer;
            for (var slot = 0; slot < size; slot++)
            {
                if (generates)
                {
                    var definition = GeneratedHeroes.Create(catalog, optionRoles[slot], 1, random.Next(), $"gen_party_{index}_{slot}");
                    generated.Add(definition);
                    ids.Add(definition.Id);
                }
                else if (index == 0 && slot < catalog.StartingParty.Count) ids.Add(catalog.StartingParty[slot]);
                else
                {
                    var ofRole = catalog.Heroes.Where(hero => hero.Tier == 1 && hero.Role == optionRoles[slot] && !hero.CannotLevelUp).ToArray();
                    var fresh = ofRole.Where(hero => !ids.Contains(hero.Id)).ToArray();
                    var pool = fresh.Length > 0 ? fresh : ofRole;
                    ids.Add(pool[random.Next(pool.Length)].Id);
                }
            }
            options.Add(new PartyOption(ids, optionRoles));
        }
        return new PartyDraft(options, generated);
    }

    public HeroDefinition GetClass(string classId, ContentCatalog catalog) =>
        GeneratedClasses.FirstOrDefault(definition => definition.Id == classId) ?? catalog.GetHero(classId);

    /// <summary>The heroes of an option, with ids hero_0, hero_1 and so on.</summary>
    public List<Hero> CreateParty(int option, ContentCatalog catalog) =>
        Options[option].HeroClassIds.Select((id, slot) => GetClass(id, catalog).CreateHero("hero_" + slot)).ToList();

    private static PartyOption Option(IReadOnlyList<string> ids, ContentCatalog catalog) =>
        new(ids.ToArray(), ids.Select(id => catalog.GetHero(id).Role).ToArray());
}

/// <summary>
/// A new adventure being set up: seed, mode, difficulty, modifiers and party (a drafted option,
/// or for the custom modes five chosen classes). The demo's setup is fixed.
/// </summary>
public sealed class RunSetup
{
    public const int NodeCount = 20;
    public const string PartyCodePrefix = "PS1-";

    private readonly ContentCatalog _catalog;
    private readonly List<string> _modifierIds = [];
    private readonly string[] _party;

    private RunSetup(int seed, ContentCatalog catalog, bool demo)
    {
        _catalog = catalog;
        IsDemo = demo;
        Seed = demo ? DemoRunRules.Seed : seed;
        _party = [.. demo ? DemoRunRules.StartingClassIds : catalog.StartingParty.Take(5)];
        Draft = PartyDraft.Create(Seed, Mode, catalog, demo);
    }

    public static RunSetup Create(int seed, ContentCatalog catalog, bool demo = false) => new(seed, catalog, demo);

    public int Seed { get; }
    public bool IsDemo { get; }
    /// <summary>Whether run modifiers may be chosen (not in the demo).</summary>
    public bool ComplexModifiers => !IsDemo;
    /// <summary>Whether the mode, difficulty and party may be changed (not in the demo).</summary>
    public bool AllowTweaks => !IsDemo;
    public RunMode Mode { get; private set; } = RunMode.Classic;
    public RunDifficulty Difficulty { get; private set; } = DifficultySettings.Normal;
    public IReadOnlyList<string> ModifierIds => _modifierIds;
    public PartyDraft Draft { get; private set; }
    /// <summary>The chosen option of the draft, or null before a choice.</summary>
    public int? PartyChoice { get; private set; }
    /// <summary>The five classes of the custom party, in slot order; classes may repeat.</summary>
    public IReadOnlyList<string> ConfiguredPartyClassIds => _party;
    public bool CustomPartyConfirmed { get; private set; }
    /// <summary>Whether the mode plays a custom party rather than a drafted one.</summary>
    public bool UsesCustomParty => Mode is RunMode.Custom or RunMode.Artificer;
    public int PartySize => PartySizeOf(Mode);

    public static int PartySizeOf(RunMode mode) => mode is RunMode.Raid or RunMode.RandomGeneration ? 10 : 5;

    /// <summary>Switches mode; the draft is made again from the seed, so coming back to a mode gives the same draft.</summary>
    public void ChooseMode(RunMode mode)
    {
        RequireTweaks();
        Mode = mode;
        Draft = PartyDraft.Create(Seed, mode, _catalog);
        PartyChoice = null;
    }

    public void ChooseDifficulty(RunDifficulty difficulty)
    {
        RequireTweaks();
        Difficulty = difficulty;
    }

    public void ToggleModifier(string id)
    {
        if (!ComplexModifiers) throw new InvalidOperationException("The demo has no run modifiers.");
        if (!_modifierIds.Remove(id))
            _modifierIds.Add(_catalog.Modifiers.FirstOrDefault(modifier => modifier.Id == id)?.Id
                             ?? throw new KeyNotFoundException("Unknown run modifier: " + id));
    }

    public void ChooseParty(int optionIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(optionIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(optionIndex, Draft.Options.Count);
        PartyChoice = optionIndex;
    }

    /// <summary>Puts a tier-1 class in a slot of the custom party.</summary>
    public void SetPartyHero(int slot, string classId)
    {
        RequireTweaks();
        if (_catalog.GetHero(classId).Tier != 1) throw new ArgumentException("Only starting classes can join a party: " + classId);
        _party[slot] = classId;
        CustomPartyConfirmed = false;
    }

    public void ConfirmCustomParty() => CustomPartyConfirmed = true;

    /// <summary>The difficulty and the custom party as a shareable code starting with PS1-.</summary>
    public string ExportPartyCode() =>
        PartyCodePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Difficulty}:{string.Join(",", _party)}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Takes the difficulty and custom party of a code; throws <see cref="InvalidDataException"/> for a bad code.</summary>
    public void ImportPartyCode(string code)
    {
        RequireTweaks();
        string[] parts;
        try
        {
            var text = code.Trim()[PartyCodePrefix.Length..].Replace('-', '+').Replace('_', '/');
            parts = Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='))).Split(':');
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            throw new InvalidDataException("The party code is not readable.", exception);
        }
        if (!code.Trim().StartsWith(PartyCodePrefix, StringComparison.Ordinal) || parts.Length != 2
            || !Enum.TryParse<RunDifficulty>(parts[0], out var difficulty) || !Enum.IsDefined(difficulty))
            throw new InvalidDataException("The party code is not readable.");
        var ids = parts[1].Split(',');
        if (ids.Length != _party.Length || ids.Any(id => _catalog.Heroes.All(hero => hero.Id != id || hero.Tier != 1)))
            throw new InvalidDataException("A party code contains an unavailable starting hero.");
        Difficulty = difficulty;
        ids.CopyTo(_party, 0);
        CustomPartyConfirmed = false;
    }

    /// <summary>The run this setup makes: twenty battles (the demo's ten, on its own catalog).</summary>
    public RunState CreateRun(ContentCatalog catalog)
    {
        var runCatalog = IsDemo ? DemoRunRules.CreateCatalog(catalog) : catalog;
        var heroes = UsesCustomParty
            ? _party.Select((id, slot) => runCatalog.GetHero(id).CreateHero("hero_" + slot)).ToList()
            : Draft.CreateParty(PartyChoice ?? 0, runCatalog);
        var modifiers = new RunModifiers(_modifierIds.Select(id => catalog.Modifiers.First(modifier => modifier.Id == id)), Difficulty);
        var run = new RunState(Seed, heroes, runCatalog, IsDemo ? DemoRunRules.NodeCount : NodeCount, modifiers, Mode, IsDemo, null);
        run.StartHistory();
        return run;
    }

    public string SaveCheckpointJson() => JsonSerializer.Serialize(new SetupCheckpoint(Seed, IsDemo, Mode, Difficulty,
        [.. _modifierIds], [.. _party], CustomPartyConfirmed, PartyChoice, Draft));

    /// <summary>Reads a setup checkpoint; a party choice the draft no longer has is dropped.</summary>
    public static RunSetup LoadCheckpointJson(string json, ContentCatalog catalog)
    {
        try
        {
            var saved = JsonSerializer.Deserialize<SetupCheckpoint>(json) ?? throw new InvalidDataException("The setup is empty.");
            var setup = new RunSetup(saved.Seed, catalog, saved.IsDemo)
            {
                Mode = saved.IsDemo ? RunMode.Classic : saved.Mode,
                Difficulty = saved.IsDemo ? DifficultySettings.Normal : saved.Difficulty,
                CustomPartyConfirmed = saved.CustomPartyConfirmed
            };
            setup.Draft = saved.IsDemo ? setup.Draft : saved.Draft ?? PartyDraft.Create(setup.Seed, setup.Mode, catalog);
            setup.PartyChoice = saved.PartyChoice is { } choice && choice >= 0 && choice < setup.Draft.Options.Count ? choice : null;
            if (!saved.IsDemo && saved.Party?.Length == setup._party.Length)
                foreach (var (id, slot) in saved.Party.Select((id, slot) => (id, slot))) setup._party[slot] = catalog.GetHero(id).Id;
            foreach (var id in saved.IsDemo ? [] : saved.ModifierIds ?? []) setup.ToggleModifier(id);
            return setup;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException)
        {
            throw new InvalidDataException("Invalid setup checkpoint: " + exception.Message, exception);
        }
    }

    private void RequireTweaks()
    {
        if (!AllowTweaks) throw new InvalidOperationException("The demo has a fixed setup.");
    }

    private sealed record SetupCheckpoint(int Seed, bool IsDemo, RunMode Mode, RunDifficulty Difficulty, string[]? ModifierIds,
        string[]? Party, bool CustomPartyConfirmed, int? PartyChoice, PartyDraft? Draft);
}
