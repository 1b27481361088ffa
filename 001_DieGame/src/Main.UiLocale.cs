/*
 * Turns English interface text into the chosen language, using JSON catalogs embedded in the
 * assembly. LoadLocaleRegistry reads the locale list, and SetLanguage picks a catalog through
 * LoadCatalog, which parses it once with ParseLocalizationCatalog. SetLanguage then clears the
 * translation cache, swaps the font, and can save the choice and rebuild the screens. UiText and
 * UiFormat are the entry points: TranslateSource caches the results of Translate, which tries
 * exact messages, whole-text templates, generated names, separator splits and in-place fragments,
 * in that order. Template regexes are shared, built lazily on first match and bounded by a
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;

namespace Die.Game;

// Localization: the registered locales, their embedded catalogs, UiText/UiFormat and the language setting.
public partial class Main
{
	/// <summary>
	/// SetLanguage rewrites only the interface/language key in this file and keeps the file's other
	/// entries.
	/// </summary>
	private const string LanguageSettingsPath = "user://language.cfg";
	/// <summary>
	/// A match that runs longer throws RegexMatchTimeoutException, which MatchTranslationPattern
	/// treats as no match.
	/// </summary>
	private static readonly TimeSpan TranslationTimeout = TimeSpan.FromMilliseconds(50);
	/// <summary>
	/// A number placeholder is an optional sign, digits and an optional decimal part, so "-3" and
	/// "+1.5" match but ".5" does not.
	/// </summary>
	private const string NumberPattern = "[+-]?\\d+(?:\\.\\d+)?";
	/// <summary>
	/// When non-null, every source passed to UiText or UiFormat is recorded here; when null, the
	/// calls skip recording.
	/// </summary>
	private static HashSet<string> _localizationAudit;
	/// <summary>
	/// Starts as an empty font file and is replaced by the locale's font in SetLanguage; labels and
	/// buttons read it when they are built.
	/// </summary>
	private Font _font = new FontFile();

	private string Language => _language;
	private static IReadOnlyDictionary<string, string> LocalizedMessages => _activeCatalog.Messages;
	private static IEnumerable<(string, string)> LocalizedTemplates => _activeCatalog.TemplateTranslations.Select(entry => (entry.Key, entry.Value));
	private Font LocaleFont => LocaleFontFor(_language);

	/// <summary>
	/// The resource name of a locale catalog, e.g. code "fr" gives "Die.Game.locales.fr.json".
	/// </summary>
	private static string LocaleCatalogResource(string code) => "Die.Game.locales." + code + ".json";

	/// <summary>
	/// Reads the embedded locale list: the default code and, for each locale, its code, native name
	/// and an optional font path, which becomes "" when absent.
	/// </summary>
	private static LocaleRegistry LoadLocaleRegistry()
	{
		using var stream = typeof(Main).Assembly.GetManifestResourceStream("Die.Game.locales.locales.json");
		// Without the embedded list there is a single locale, "en", with no packaged font.
		if (stream == null) return new LocaleRegistry { Locales = new[] { new LocaleDefinition("en", "English", "") } };
		using var document = JsonDocument.Parse(stream);
		var root = document.RootElement;
		return new LocaleRegistry
		{
			DefaultLocale = root.GetProperty("default").GetString(),
			Locales = root.GetProperty("locales").EnumerateArray().Select(locale => new LocaleDefinition(
				locale.GetProperty("code").GetString(), locale.GetProperty("nativeName").GetString(),
				locale.TryGetProperty("font", out var font) ? font.GetString() : "")).ToArray()
		};
	}

	private static TranslationCatalog LoadCatalog(string code)
	{
		// A catalog is parsed once per code. A code with no embedded resource caches an empty
		// catalog, so its text shows untranslated.
		if (Catalogs.TryGetValue(code, out var cached)) return cached;
		using var stream = typeof(Main).Assembly.GetManifestResourceStream(LocaleCatalogResource(code));
		TranslationCatalog catalog;
		if (stream == null) catalog = new TranslationCatalog();
		else
		{
			using var document = JsonDocument.Parse(stream);
			catalog = ParseLocalizationCatalog(document.RootElement);
		}
		return Catalogs[code] = catalog;
	}

	/// <summary>Reads {messages, templates, textPlaceholders, fragments}; template regexes stay unbuilt until first use.</summary>
	private static TranslationCatalog ParseLocalizationCatalog(JsonElement root)
	{
		var catalog = new TranslationCatalog();
		if (root.TryGetProperty("messages", out var messages))
			foreach (var message in messages.EnumerateObject()) catalog.Messages[message.Name] = message.Value.GetString();
		// Text placeholders are read before the template sections, because Add looks them up to
		// choose each placeholder's capture pattern.
		if (root.TryGetProperty("textPlaceholders", out var text))
			foreach (var entry in text.EnumerateObject()) catalog.TextPlaceholders[entry.Name] = entry.Value.EnumerateArray().Select(index => index.GetInt32()).ToArray();
		void Add(JsonElement section, List<(Lazy<Regex>, string[], string)> into, bool anchored)
		{
			foreach (var template in section.EnumerateObject())
			{
				// Templates and fragments share TemplateTranslations, so a key found in both keeps
				// the fragment's translation, which is added later.
				catalog.TemplateTranslations[template.Name] = template.Value.GetString();
				int[] textIndices = catalog.TextPlaceholders.GetValueOrDefault(template.Name, Array.Empty<int>());
				var pattern = new StringBuilder(anchored ? "^" : "");
				var literals = new List<string>();
				int at = 0;
				// For "Deal {0} damage" with no text placeholders, the pattern is ^Deal
				// (?<p0>[+-]?\d+(?:\.\d+)?) damage$ and the literals are "Deal " and " damage". A
				// text placeholder captures .+? instead of a number.
				foreach (Match placeholder in Regex.Matches(template.Name, "\\{(\\d+)\\}"))
				{
					string literal = template.Name[at..placeholder.Index];
					if (literal.Length > 0) literals.Add(literal);
					pattern.Append(Regex.Escape(literal));
					int index = int.Parse(placeholder.Groups[1].Value, CultureInfo.InvariantCulture);
					// A placeholder repeated in one template can only be captured once.
					pattern.Append(pattern.ToString().Contains("(?<p" + index + ">") ? "(?:.+?)"
						: "(?<p" + index + ">" + (textIndices.Contains(index) ? ".+?" : NumberPattern) + ")");
					at = placeholder.Index + placeholder.Length;
				}
				// The trailing literal is kept only when it is non-empty. The literals feed the
				// pre-check in MatchTranslationPattern.
				if (at < template.Name.Length) literals.Add(template.Name[at..]);
				pattern.Append(Regex.Escape(template.Name[at..]));
				if (anchored) pattern.Append('$');
				into.Add((CreateTranslationPattern(pattern.ToString(), RegexOptions.CultureInvariant), literals.ToArray(), template.Value.GetString()));
			}
		}
		// Templates must match the whole source, while fragments are unanchored and may match any
		// part of it.
		if (root.TryGetProperty("templates", out var templates)) Add(templates, catalog.Templates, true);
		if (root.TryGetProperty("fragments", out var fragments)) Add(fragments, catalog.TemplateFragments, false);
		return catalog;
	}

	/// <summary>One shared lazy regex per (pattern, options), NonBacktracking where supported, always with the 50 ms timeout.</summary>
	private static Lazy<Regex> CreateTranslationPattern(string pattern, RegexOptions options)
	{
		// The lock guards the shared pattern table. Identical patterns reuse one Lazy, and so one
		// built regex.
		lock (TranslationPatterns)
		{
			if (TranslationPatterns.TryGetValue((pattern, options), out var existing)) return existing;
			var created = new Lazy<Regex>(() =>
			{
				// NonBacktracking is tried first. If the constructor refuses it with
				// NotSupportedException, the default engine is used with the same timeout.
				try { return new Regex(pattern, options | RegexOptions.NonBacktracking, TranslationTimeout); }
				catch (NotSupportedException) { return new Regex(pattern, options, TranslationTimeout); }
			});
			TranslationPatterns[(pattern, options)] = created;
			return created;
		}
	}

	/// <summary>Null when a literal is missing (the regex is not built); otherwise the regex's match, successful or not.</summary>
	private static Match MatchTranslationPattern(Lazy<Regex> pattern, string[] literals, string source)
	{
		// An ordinal ignore-case search is weaker than the case-sensitive regex, so it never
		// rejects a source the regex would match. A miss avoids building and running the regex.
		foreach (string literal in literals)
			if (source.IndexOf(literal, StringComparison.OrdinalIgnoreCase) < 0) return null;
		try { return pattern.Value.Match(source); }
		catch (RegexMatchTimeoutException) { return null; }
	}

	/// <summary>
	/// Fills a translated template from the groups named p0, p1, and so on. Text placeholders are
	/// translated in turn, while numbers are copied as captured. This runs inside TranslateSource's
	/// lock on LocalizedCache; C# locks are reentrant, so the nested TranslateSource call does not
	/// block.
	/// </summary>
	private static string FillTemplate(string template, Match match, int[] textIndices) =>
		Regex.Replace(template, "\\{(\\d+)\\}", placeholder =>
		{
			int index = int.Parse(placeholder.Groups[1].Value, CultureInfo.InvariantCulture);
			string value = match.Groups["p" + index].Value;
			return textIndices.Contains(index) ? TranslateSource(value) : value;
		});

	/// <summary>The text shown for an English source in the current language; unknown text is kept exactly.</summary>
	private static string UiText(string source)
	{
		// Null becomes "" and "" stays ""; neither is recorded or looked up.
		if (string.IsNullOrEmpty(source)) return source ?? "";
		_localizationAudit?.Add(source);
		return TranslateSource(source);
	}

	private static string TranslateSource(string source)
	{
		// The default locale's empty catalog makes this return the source at once, without
		// caching.
		if (string.IsNullOrEmpty(source) || _activeCatalog.Messages.Count == 0 && _activeCatalog.Templates.Count == 0) return source;
		// Results are cached per source string; SetLanguage clears the cache because its entries
		// belong to the previous catalog.
		lock (LocalizedCache)
		{
			if (LocalizedCache.TryGetValue(source, out var cached)) return cached;
			string result = Translate(source, 0);
			LocalizedCache[source] = result;
			return result;
		}
	}

	/// <summary>
	/// Separators are tried in this order, so a newline splits before " / ", and "  ·  " is checked
	/// before " · ".
	/// </summary>
	private static readonly string[] ComposedSeparators = { "\n", " / ", "  ·  ", " · ", ": ", ". " };

	private static string Translate(string source, int depth)
	{
		// The lookup order matters: an exact message wins over any template, and a whole-text
		// template wins over splitting.
		if (_activeCatalog.Messages.TryGetValue(source, out var message)) return message;
		// A template's own text (a UiFormat source) shows its translated template.
		if (_activeCatalog.TemplateTranslations.TryGetValue(source, out var translatedTemplate)) return translatedTemplate;
		foreach (var (pattern, literals, template) in _activeCatalog.Templates)
		{
			var match = MatchTranslationPattern(pattern, literals, source);
			if (match is { Success: true })
			{
				// The source key is found again by its translated text in order to get its text
				// placeholders; when two keys share a translation, the first one is used.
				string key = _activeCatalog.TemplateTranslations.First(entry => entry.Value == template).Key;
				return FillTemplate(template, match, _activeCatalog.TextPlaceholders.GetValueOrDefault(key, Array.Empty<int>()));
			}
		}
		// Generated identifiers: a known name with an eight-digit hex suffix shows the suffix as a number.
		var generated = Regex.Match(source, "^(.+) ([0-9A-F]{8})$");
		// For "Goblin 0000002A" with "Goblin" among the messages, the result is the translated
		// name followed by " 42".
		if (generated.Success && _activeCatalog.Messages.TryGetValue(generated.Groups[1].Value, out var name))
			return name + " " + uint.Parse(generated.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		// Splitting recurses at most four levels deep; deeper parts go on to the fragments.
		if (depth < 4)
			foreach (string separator in ComposedSeparators)
			{
				int split = source.IndexOf(separator, StringComparison.Ordinal);
				// A separator that is absent or at the very start is skipped. Only its first
				// occurrence splits, and the tail's own separators are left to the recursive call.
				if (split <= 0) continue;
				string head = source[..split], tail = source[(split + separator.Length)..];
				// For example, "Attack: 3" splits into "Attack" and "3"; if "Attack" translates,
				// the result joins its translation to "3". An empty tail is kept without a lookup.
				string left = Translate(head, depth + 1), right = tail.Length == 0 ? tail : Translate(tail, depth + 1);
				// If neither half changed, the next separator is tried.
				if (left == head && right == tail) continue;
				// A catalog can translate the separator itself through a message keyed
				// "separator:" plus the separator.
				string joint = _activeCatalog.Messages.GetValueOrDefault("separator:" + separator, separator);
				return left + joint + right;
			}
		// Each fragment replaces its first match in the running text, so later fragments see
		// earlier replacements. When no fragment matches, the source comes back unchanged.
		string fragmented = source;
		foreach (var (pattern, literals, template) in _activeCatalog.TemplateFragments)
		{
			var match = MatchTranslationPattern(pattern, literals, fragmented);
			if (match is { Success: true })
			{
				string key = _activeCatalog.TemplateTranslations.First(entry => entry.Value == template).Key;
				fragmented = fragmented[..match.Index] + FillTemplate(template, match, _activeCatalog.TextPlaceholders.GetValueOrDefault(key, Array.Empty<int>())) + fragmented[(match.Index + match.Length)..];
			}
		}
		return fragmented;
	}

	/// <summary>Formats a template in the current language; string arguments are translated, numbers keep the invariant culture.</summary>
	private static string UiFormat(string template, params object[] args)
	{
		_localizationAudit?.Add(template);
		// A template without a translation falls back to a message with the same key, and then to
		// the English template.
		string translated = _activeCatalog.TemplateTranslations.GetValueOrDefault(template)
			?? _activeCatalog.Messages.GetValueOrDefault(template) ?? template;
		// Only string arguments are translated; numbers and other values reach string.Format
		// unchanged and are formatted with the invariant culture.
		var values = args.Select(arg => arg is string text ? UiText(text) : arg).ToArray();
		return string.Format(CultureInfo.InvariantCulture, translated, values);
	}

	private Font LocaleFontFor(string code)
	{
		// Fonts are kept per locale; a locale without a packaged font uses the default font file.
		if (_localeFonts.TryGetValue(code, out var font)) return font;
		// An unknown code, or a locale without a font entry, gets an empty path and so the default
		// font; a path that does not exist or fails to load falls back the same way.
		string path = Languages.Locales.FirstOrDefault(locale => locale.Code == code)?.Font ?? "";
		font = path.Length > 0 && Godot.FileAccess.FileExists(path) ? GD.Load<Font>(path) ?? new FontFile() : new FontFile();
		return _localeFonts[code] = font;
	}

	/// <summary>Switches the catalog, optionally stores the choice in its own settings file and rebuilds the screens.</summary>
	private void SetLanguage(string code, bool persist = true, bool redraw = true)
	{
		// An unknown code becomes the default locale, which uses an empty catalog, so UiText
		// returns the English source.
		if (!Languages.Locales.Any(locale => locale.Code == code)) code = Languages.DefaultLocale;
		_language = code;
		_activeCatalog = code == Languages.DefaultLocale ? new TranslationCatalog() : LoadCatalog(code);
		lock (LocalizedCache) LocalizedCache.Clear();
		_font = LocaleFont;
		if (persist)
		{
			var settings = new ConfigFile();
			// Loading first keeps any other keys already in the file. A failed load leaves an
			// empty config, and the save then creates the file.
			settings.Load(LanguageSettingsPath);
			settings.SetValue("interface", "language", code);
			settings.Save(LanguageSettingsPath);
		}
		// Rebuilding needs the node in the scene tree; otherwise the screens show the new language
		// when they are first built.
		if (redraw && IsInsideTree())
		{
			RebuildNativeUi();
			QueueRedraw();
		}
	}

	private void ToggleLanguage()
	{
		// An unknown current code gives -1 and so the first locale. The last locale wraps to the
		// first: with three locales, index 2 goes to 0.
		int index = Languages.Locales.ToList().FindIndex(locale => locale.Code == _language);
		SetLanguage(Languages.Locales[(index + 1) % Languages.Locales.Count].Code);
	}

	private void LoadLanguageSetting()
	{
		var settings = new ConfigFile();
		// A missing or unreadable file, or a missing key, gives the default locale. The choice is
		// applied without writing it back or rebuilding.
		string code = settings.Load(LanguageSettingsPath) == Error.Ok
			? settings.GetValue("interface", "language", Languages.DefaultLocale).AsString() : Languages.DefaultLocale;
		SetLanguage(code, false, false);
	}

	/// <summary>Wraps text at word (or, for CJK, character) boundaries to lines no wider than <paramref name="width"/> at <paramref name="fontSize"/>.</summary>
	private static List<string> WrapUiText(string text, int fontSize, float width)
	{
		// Estimates width without the font: characters from U+2E80 upward count one full font size
		// and others 0.56 of it, so at size 9 a Latin letter counts 5.04.
		static float Measure(string value, int size) => value.Sum(c => c >= 0x2e80 ? size : size * .56f);
		var lines = new List<string>();
		foreach (string paragraph in (text ?? "").Split('\n'))
		{
			var line = new StringBuilder();
			// Splits after each space, so words keep their trailing space, and between consecutive
			// characters from U+2E80 to U+FFFF, so such text breaks between any two characters.
			foreach (string word in Regex.Split(paragraph, "(?<= )|(?<=[\\u2e80-\\uffff])(?=.)"))
			{
				// A piece that does not fit starts a new line unless the line is still empty, so a
				// single over-wide word gets a line of its own.
				if (line.Length > 0 && Measure(line + word.TrimEnd(), fontSize) > width) { lines.Add(line.ToString().TrimEnd()); line.Clear(); }
				line.Append(word);
			}
			// Each paragraph closes its last line, so an empty paragraph yields an empty line and
			// the source's newlines are preserved.
			lines.Add(line.ToString().TrimEnd());
		}
		return lines;
	}

	/// <summary>Inspector rule text as pages of at most seven wrapped lines, every line kept in order.</summary>
	private List<string[]> InspectorTextPages(IEnumerable<(string Label, string Text)> sections) =>
		sections.SelectMany(section => WrapUiText(UiText(section.Label) + ": " + UiText(section.Text), 9, 548f))
			.Chunk(7).ToList();

	/// <summary>
	/// True outside the default locale when the text still contains two or more consecutive ASCII
	/// letters.
	/// </summary>
	private bool DemoHasUntranslatedCopy(string text) => _language != Languages.DefaultLocale && Regex.IsMatch(text, "[A-Za-z]{2,}");
}
