using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

/// <summary>The screens of Main; each value is one page of the native UI.</summary>
public enum UiMode { Menu, Setup, GameMode, PartyDraft, PartyBuilder, Party, Adventure, Battle, Reward, Upgrade, Equipment, RunEvent, Pause, Complete, Defeat, History }

public enum CompendiumCategory { Heroes, Monsters, Spells, Items, Keywords }

public enum BattleFocusKind { Die, HeroTarget, EnemyTarget, Ability, Command }

/// <summary>Keyboard/gamepad focus on the battle table: what is focused, its index and where it is drawn.</summary>
public readonly record struct BattleFocusEntry(BattleFocusKind Kind, int Index, Rect2 Rect);

/// <summary>Health, shield and max health as the table shows them (boss changes not yet landed are rewound).</summary>
public readonly record struct BattleVitals(int Health, int MaxHealth, int Shield, bool IsAlive);

/// <summary>One status chip: the forecast value and the live value, with its full rule text.</summary>
public sealed record BattleStatusValue(string Key, string Icon, string Name, int Value, int LiveValue, string Description, string Duration);

/// <summary>Where a status chip was drawn, for taps that open its details.</summary>
public sealed record BattleStatusHit(Rect2 Rect, Combatant Unit, BattleStatusValue Status);

/// <summary>Font sizes of a hero card: name, value, face, rule and small print.</summary>
public readonly record struct HeroCardTypography(int Name, int Value, int Face, int Rule, int Small);

/// <summary>A place in the compendium the back button returns to.</summary>
public readonly record struct CompendiumLocation(CompendiumCategory Category, string SelectedId, string Search);

/// <summary>One line of the text-mod preview: a section, a name and its details.</summary>
public sealed record ModPreviewEntry(string Section, string Name, string Detail);

/// <summary>A language the game ships: its code (en, zh-CN), its own name and its font.</summary>
public sealed record LocaleDefinition(string Code, string NativeName, string Font);

/// <summary>The registered languages, read from locales/locales.json.</summary>
public sealed class LocaleRegistry
{
	public string DefaultLocale { get; init; } = "en";
	public IReadOnlyList<LocaleDefinition> Locales { get; init; } = Array.Empty<LocaleDefinition>();
}

/// <summary>
/// One language's strings: literal messages, and templates whose {n} placeholders are matched by
/// lazily built regexes (numbers, or text that is translated again when listed in textPlaceholders).
/// </summary>
public sealed class TranslationCatalog
{
	public Dictionary<string, string> Messages { get; } = new(StringComparer.Ordinal);
	public Dictionary<string, string> TemplateTranslations { get; } = new(StringComparer.Ordinal);
	public List<(Lazy<Regex> Pattern, string[] Literals, string Template)> Templates { get; } = new();
	public List<(Lazy<Regex> Pattern, string[] Literals, string Template)> TemplateFragments { get; } = new();
	public Dictionary<string, int[]> TextPlaceholders { get; } = new(StringComparer.Ordinal);
}

public static class DiceTrayPresentation
{
	extension(DiceTray3D tray)
	{
		/// <summary>While dice are thrown the table's command buttons ignore presses.</summary>
		public bool AreActionButtonsPassive => tray.IsRolling;
	}
}
