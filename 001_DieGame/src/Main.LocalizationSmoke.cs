/*
 * Runs a localization smoke test inside the game's Main node. It first checks the embedded locale
 * catalogs and the lazy translation-regex cache. It then drives the real UI through English, a
 * Chinese landscape menu, the compendium, a live battle and the progression screens, asserting
 * each result with SmokeCheck. While Chinese is active, UiText records its sources into the shared
 * _localizationAudit set, and the end of the run scans that set for leftover Latin words. The
 * outer finally resets the audit, switches back to English, deletes the stored language preference
 * and restores the starting window size, so later smokes begin from the same state.
 */
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Die.Game
{
    public partial class Main : Node2D
    {
        private async Task SmokeLocalization()
        {
            // Captured before any resize so the outer finally can put the window back to the size
            // it had on entry.
            Vector2I originalSize = GetWindow().Size;
            try
            {
                // The static catalog and regex checks run before any UI is touched, so a malformed
                // locale file fails early.
                SmokeLocalizationCatalog();
                SmokeLocalizationRegistry();
                // Relies on English being active on entry; in English, UiText returns known source
                // text unchanged.
                SmokeCheck(_language == "en" && UiText("Start run") == "Start run", "English is the default language.");
                string durableRule = "Doubles this face value if it matches the final value of the immediately preceding die action this turn, before this Pair doubles. Spells do not count.";
                // The expected text is read from the default catalog at run time, so this check
                // follows edits to the pair keyword description.
                string durableSource = Die.Core.Data.ContentCatalog.LoadDefault().GetKeyword("pair").Description;
                // The literal durableRule, alone or behind a "Pair: " prefix, must map to the
                // catalog's pair description even in English. Plain words, unknown prose and a
                // monster effect sentence must pass through untouched.
                SmokeCheck(UiText(durableRule) == durableSource && UiText("Pair: " + durableRule) == "Pair: " + durableSource && UiText("Damage") == "Damage" && UiText("My custom sentence.") == "My custom sentence." && UiText("Six blank sides. Death deals 5 damage to adjacent enemies, allowing a controlled explosion.") == "Six blank sides. Death deals 5 damage to adjacent enemies, allowing a controlled explosion.", "Frozen keyword rules show current English while unrelated text and frozen monster effects stay unchanged.");
                // Forces the landscape W×H size, because the language switch below is checked on
                // the landscape menu.
                await NativeSmokeResize(new Vector2I(W, H));
                await MenuSmokeSelectLanguage("zh-CN", "menu_language", false);
                SmokeCheck(_language == "zh-CN" && UiText("Start run") == "开始冒险", "The landscape menu changes language.");
                // A fresh ConfigFile reads LanguageSettingsPath from disk, which proves the choice
                // was persisted and not only held in _language.
                var preference = new ConfigFile();
                SmokeCheck(preference.Load(LanguageSettingsPath) == Error.Ok && preference.GetValue("interface", "language").AsString() == "zh-CN", "The chosen language is stored separately from run checkpoints.");
                // Checks three fixed code points on _font. It then checks, once per distinct
                // character, that LocaleFont has every character in the CJK range 0x3400–0x9FFF
                // that appears in a message value or template output.
                SmokeCheck(
                    _font.HasChar(0x82f1)
                        && _font.HasChar(0x96c4)
                        && _font.HasChar(0x9ab0)
                        && (from value in LocalizedMessages.Values.Concat(from entry in LocalizedTemplates select entry.Item2).SelectMany(value => value)
                            where value >= 0x3400 && value <= 0x9FFF
                            select value).Distinct().All(value => LocaleFont.HasChar(value)),
                    "The bundled font covers every Chinese glyph in the catalog.");
                // Unknown sentences must come back byte for byte, including ones that start with
                // words that also begin known labels, or that mix in Chinese. The failure message
                // lists each source and its output, so the offending case is visible.
                SmokeCheck(UiText("After dinner") == "After dinner" && UiText("My custom sentence.") == "My custom sentence." && UiText("Custom 魔法 123") == "Custom 魔法 123" && UiText("My Next project") == "My Next project" && UiText("My (custom sentence).") == "My (custom sentence)." && UiText("Alice's custom dragon") == "Alice's custom dragon", "Unknown mod content is preserved exactly: " + string.Join(" / ", new[] { "After dinner", "My custom sentence.", "Custom 魔法 123", "My Next project", "My (custom sentence).", "Alice's custom dragon" }.Select(source => source + " => " + UiText(source))));
                // Worked case: the "{0} ({1})" template with "Reroll" and the char 'R' must give
                // the translated word followed by full-width parentheses around R.
                SmokeCheck(UiFormat("{0} ({1})", "Reroll", 'R') == "重掷（R）", "Explicit command-label templates remain localized without matching arbitrary custom prose.");
                SmokeCheck(UiText("Tier 3") == "3 阶" && UiText("Reroll · 2") == "重掷 · 2", "Dynamic labels and composed labels translate without changing numbers.");
                // "Tier 1 → 2" must hit the more specific tier-change template rather than the
                // plain "Tier N" one. "Side project." and "Tier custom text" lack the number those
                // templates need, so they stay English.
                SmokeCheck(UiText("Tier 1 → 2") == "阶级 1 → 2" && UiText("Side 2: ATK 3") == "第 2 面：攻击 3" && UiText("Side project.") == "Side project." && UiText("Tier custom text") == "Tier custom text", "Specific templates take priority and numeric labels do not consume arbitrary mod sentences: " + string.Join(" / ", new[] { "Tier 1 → 2", "Side 2: ATK 3", "Side project.", "Tier custom text" }.Select(UiText)));
                SmokeCheck(UiText("1 Warrior") == "1 战士" && UiText("ABILITIES  1/2") == "技能 1/2" && UiText("ROUND 3  ·  4/20") == "第 3 回合 · 4/20", "Numbered battle names, ability pages and round labels translate completely.");
                SmokeCheck(UiText("T1 / Warrior") == "1 阶 / 战士" && UiText("Tactical custom text") == "Tactical custom text" && UiText("Mender ABCDEF01") == "治愈者 2882400001", "Tier labels and generated identifiers are Chinese without consuming unknown names.");
                // The same source string is translated twice. The English rule sentence must be
                // gone and a Chinese fragment must be present.
                SmokeCheck(!UiText("NEXT 10/10 HP / FULL. Full health next encounter if this hero finishes without falling. Equipment and promotions change the final maximum.").Contains("Full health") && UiText("NEXT 10/10 HP / FULL. Full health next encounter if this hero finishes without falling. Equipment and promotions change the final maximum.").Contains("若该英雄"), "Composed next-encounter explanations translate their multi-sentence rule paragraph.");
                SmokeCheck(!UiText("Encore: After use, reroll this die and let its holder act again. This original effect does not spend or grant a party reroll.").Contains("After use") && !UiText("Poison: Also adds poison equal to this face value to each living target, even on healing or shield sides. Mana and reroll sides default to their user. Each turn end, poison minus regeneration deals damage through shields. Stacks last for the battle.").Contains("Also adds"), "Keyword descriptions remain translated when a face name is prefixed.");
                // Template arguments here are ordinary strings, and a nested sentence that is
                // itself a known message is translated inside the outer template.
                SmokeCheck(UiText("Could not open the team website: CantOpen.") == "无法打开队伍官网：CantOpen。" && UiText("Team upload could not start (CantConnect).") == "无法开始上传队伍（CantConnect）。" && UiText("Team upload skipped: A party code contains an unavailable starting hero.") == "已跳过队伍上传：队伍代码中有不可用的初始英雄。", "Sharing failure templates match real string arguments and translate nested known errors.");
                // From here every UiText call adds its source to a new audit set. The loops below
                // call UiText only to register strings for the final scan and discard the result.
                _localizationAudit = new HashSet<string>();
                foreach (string source in new[] { "T1>T2 / MAX HP 12>15 / NEXT 7/15 HP / HALF", "#1 Warrior 1/2 FULL", "2/3 NEXT 7/15 HALF", "ASSIGN TO A HERO / 2 SLOTS EACH / OR KEEP IN STASH", "PREPARE / HEROES 6-10", "SLOT 2 / CLASS", "4 curse points", "2 / 4 points / 1 selected", "1/1 tweak / optional / 0 points", "3 selected / net -2 / free mix", "[X] Stout Heart / 5 pts / Blessing", "Side 2: ATK 3 / single_use, self_heal", "ALSO CHANGES #2 / copied base dice", "Abilities 1/2 / Q: previous / E: next / 1, 2, 3, 4, 5: current page", "Abilities 1/2. Keys 1/2/3/4/5 select from this page. Q/E changes page.", "PAY #1 (2) + #2 (3) / 5 of 4 ATK pips / 1 excess lost", "PAID 2", "S+3", "M+2", "ROLL+1", "BOOST+2", "Steel adds 3 from own shield", "targets #1-3,5", "2 immunity marks used", "Spiky: 2 retaliation (shields apply)", "ALL SIDES / EFFECTS 1 OF 3", "Side 2 · ROLLED", "Adds self heal to Sides 2, 4. Blank sides stay blank. Applies in equipment slot order.", "• One random tier 2 item.", "Receive now · 4 relics", "Slot 2: Warrior. Duplicate classes are allowed.", "Fixed squad", "Raid / Code", "更多状态 / Click for details", "Enemy attacks resolving…", "Relic placed in the equipment slot.", "Stashed relic not found.", "Stash order unchanged.", "Stash order updated.", "Return this relic to STASH.", "PROPOSED ORDER", "CURRENT ORDER", "+3 more relics", "Choose a difficulty and party first.", "Choose at least 4 curse points (2 selected).", "Choose exactly 8 blessing points (10 selected)." })
                    UiText(source);
                foreach (string keyword in VisualIconKeys)
                    UiText(VisualIconName(keyword));
                var catalog = ContentCatalog.LoadDefault();
                // None of the built-in source strings may contain CJK characters, so Chinese text
                // can only come from the locale catalogs.
                SmokeCheck(!catalog.Heroes.Select(hero => hero.Name).Concat(catalog.Monsters.SelectMany(monster => new[] { monster.Name, monster.Description })).Concat(catalog.Keywords.SelectMany(keyword => new[] { keyword.Name, keyword.Description })).Concat(catalog.Heroes.Where(hero => hero.Spell != null).SelectMany(hero => new[] { hero.Spell.Name, hero.Spell.Description })).Concat(catalog.Heroes.Where(hero => hero.Tactic != null).SelectMany(hero => new[] { hero.Tactic.Name, hero.Tactic.Description })).Any(source => Regex.IsMatch(source, "[\\u3400-\\u9fff]")), "Built-in source strings remain English for the default locale.");
                // The pattern [A-Za-z]{2,} treats any run of two or more Latin letters as an
                // English word, so single letters are allowed.
                foreach (var keyword in catalog.Keywords) SmokeCheck(!Regex.IsMatch(UiText(keyword.Name + ": " + keyword.Description), "[A-Za-z]{2,}"), "Prefixed keyword descriptions contain no English words.");
                // Worked case: an attack face of value 3 with the steel keyword must render as a
                // translated kind, the number 3 and the bracketed translated keyword.
                SmokeCheck(FullFace(new Face("localization", FaceKind.Attack, 3, ["steel"])) == "伤害 3 [钢铁]", "Equipment and promotion face comparisons translate kinds and keywords.");
                // Underscore ids such as single_use must also render without English words, so
                // they cannot fall through as raw ids.
                SmokeCheck(!Regex.IsMatch(FullFace(new Face("localization", FaceKind.Effect, 0, ["single_use", "self_heal"])), "[A-Za-z]{2,}"), "Equipment and promotion comparisons translate underscore keyword ids.");
                SmokeCheck(UiText(CombatEngine.Burst.Name) != CombatEngine.Burst.Name && UiText(CombatEngine.Burst.Description) != CombatEngine.Burst.Description, "The shared Burst spell has a Chinese name and description.");
                foreach (var hero in catalog.Heroes)
                {
                    // A translation that equals its source counts as missing. Any identical name
                    // or description therefore fails.
                    SmokeCheck(UiText(hero.Name) != hero.Name, "Every built-in hero has a Chinese name.");
                    if (hero.Spell != null) SmokeCheck(UiText(hero.Spell.Name) != hero.Spell.Name && UiText(hero.Spell.Description) != hero.Spell.Description, "Every built-in class spell has a Chinese name and description.");
                    // Tactics are only recorded for the audit, not asserted on here.
                    if (hero.Tactic != null) { UiText(hero.Tactic.Name); UiText(TacticDescription(hero.Tactic)); }
                }
                foreach (var monster in catalog.Monsters) SmokeCheck(UiText(monster.Name) != monster.Name && UiText(monster.Description) != monster.Description, "Every built-in monster has a Chinese name and description.");
                foreach (var keyword in catalog.Keywords) SmokeCheck(UiText(keyword.Name) != keyword.Name && UiText(keyword.Description) != keyword.Description, "Every keyword has Chinese rules.");
                foreach (var item in catalog.Items) SmokeCheck(UiText(item.Name) != item.Name && UiText(item.Description) != item.Description, "Every built-in relic has a Chinese name and description.");
                foreach (var modifier in RunModifierCatalog.All) SmokeCheck(UiText(modifier.Name) != modifier.Name && UiText(modifier.Description) != modifier.Description, "Every run modifier has a Chinese name and description.");
                // Difficulty and run-mode text is recorded for the audit only.
                foreach (var info in RunDifficulties.All) { UiText(info.Name); UiText(info.Description); }
                foreach (RunMode mode in System.Enum.GetValues<RunMode>()) UiText(RunModeDescription(mode));
                foreach (HeroRole role in PartyRoles)
                {
                    // Builds one generated hero per party role from fixed arguments and an id
                    // derived from the role name, then records its name and spell text.
                    var generated = GeneratedHeroes.Create(catalog, role, 4, 1522327041, "gen_l10n_" + role.ToString().ToLowerInvariant());
                    UiText(generated.Name);
                    if (generated.Spell != null) { UiText(generated.Spell.Name); UiText(SpellDescription(generated.Spell)); }
                }
                SmokeCheck(UiText("Give one hero 4 shield this turn. Ranged: can target protected back-row enemies.").Contains("本回合给予"), "Combined ability rules preserve full sentence translations.");
                // The Chinese party-import flow is exercised with the same catalog before the menu
                // screenshot is taken.
                await SmokeChinesePartyImport(catalog);
                await SmokeScreenshot("90-chinese-menu-landscape");
                // Opens the compendium by clicking the centre of its menu rect, then taps the open
                // button of the first compendium hero by its control name.
                await SmokeCanvasClick(MenuCompendiumRect().GetCenter());
                var first = CompendiumHeroes.First();
                await NativeSmokeTap("p_compendium_open_" + first.Id);
                SmokeCheck(NativeSmokeDescendants(_nativeRoot).OfType<Label>().Any(label => label.Text == UiText(first.Name)), "The Chinese compendium includes translated hero names.");
                await SmokeScreenshot("92-chinese-compendium");
                foreach (CompendiumCategory category in System.Enum.GetValues<CompendiumCategory>())
                {
                    _compendiumCategory = category;
                    // The default arm covers Keywords and any other category value.
                    IEnumerable<string> ids = category switch
                    {
                        CompendiumCategory.Heroes => catalog.Heroes.Select(hero => hero.Id),
                        CompendiumCategory.Monsters => catalog.Monsters.Select(monster => monster.Id),
                        CompendiumCategory.Spells => CompendiumSpells.Select(spell => spell.Id),
                        CompendiumCategory.Items => catalog.Items.Select(item => item.Id),
                        _ => catalog.Keywords.Select(keyword => keyword.Id),
                    };
                    foreach (string id in ids)
                    {
                        // Each entry is selected and the native UI is rebuilt, then the loop waits
                        // one process frame. This makes every detail page render and send its text
                        // through UiText into the audit.
                        _compendiumSelectedId = id;
                        RebuildNativeUi();
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    }
                }
                CloseCompendium();
                await NativeSmokeSettle();

                // Starts a seeded run so that a live battle exists for the language-switch check.
                CreateRun(20260930);
                await NativeSmokeSettle();
                // The checkpoint JSON and remaining rerolls are snapshots for comparison once the
                // language has been cycled.
                string savedRun = _run.SaveCheckpointJson();
                int remainingRolls = _battle.State.RerollsRemaining;
                await SmokeScreenshot("94-chinese-battle-landscape");
                // The Chinese audit is detached while the languages are toggled, so strings
                // rendered during the switches are not collected. The inner finally reattaches it
                // even if a toggle throws.
                var chineseAudit = _localizationAudit;
                _localizationAudit = null;
                try
                {
                    // Calls ToggleLanguage once per registered locale and lets the UI settle after
                    // each call.
                    for (int index = 0; index < Languages.Locales.Count; index++)
                    {
                        ToggleLanguage();
                        await NativeSmokeSettle();
                    }
                }
                finally { _localizationAudit = chineseAudit; }
                // Only the presentation may change; serialized run state and the reroll count must
                // match the snapshots exactly.
                SmokeCheck(_run.SaveCheckpointJson() == savedRun && _battle.State.RerollsRemaining == remainingRolls, "Changing presentation language cannot alter the current run or remaining rolls.");
                // Records hero face hints, enemy hover labels and ability text from the live
                // battle for the audit.
                foreach (var hero in _heroes) UiText(HeroFaceHint(hero));
                foreach (var enemy in _enemies) UiText(EnemyHoverLabel(enemy));
                foreach (var ability in BattleAbilities) { UiText(ability.Name); UiText(ability.Cost); UiText(ability.Description); }
                await SmokeChineseProgression();

                ReturnToMenu();
                await NativeSmokeSettle();
                // Each audited source is translated again and explicit keys are stripped by
                // LocalizationAuditCopy. Any remaining Latin word flags the source. All offenders
                // are printed before the single check, so one failure reports them all.
                var untranslated = _localizationAudit.ToArray().Select(source => (source, UiText(source))).Where(entry => Regex.IsMatch(LocalizationAuditCopy(entry.source, entry.Item2), "[A-Za-z]{2,}")).ToArray();
                foreach (var (source, translated) in untranslated) GD.Print("UNTRANSLATED: " + source + " => " + translated);
                SmokeCheck(untranslated.Length == 0, "Built-in Chinese copy contains no untranslated words apart from explicit keys and the team-code protocol prefix.");
                // The audit is cleared before the language switch, so restoring English records
                // nothing.
                _localizationAudit = null;
                await MenuSmokeSelectLanguage(Languages.DefaultLocale, "menu_language", false);
                SmokeCheck(_language == "en" && UiText("Start run") == "Start run", "Language switching restores original English.");
                GD.Print("PIPSQUAD_LOCALIZATION_OK: English default, saved choice, Chinese font, content, templates, responsive menus and compendium");
            }
            finally { _localizationAudit = null; SetLanguage("en", false); if (Godot.FileAccess.FileExists(LanguageSettingsPath)) DirAccess.RemoveAbsolute(LanguageSettingsPath); await NativeSmokeResize(originalSize); }
        }
        /// <summary>
        /// Four sources whose Chinese text must keep a literal key name or the team-code prefix
        /// have that literal removed before the Latin-word scan. For example, "Menu  Esc" has "Esc"
        /// removed from its translation. Replace is ordinal and removes every occurrence. Any other
        /// source returns translated unchanged.
        /// </summary>
        private static string LocalizationAuditCopy(string source, string translated)
        {
            string explicitKey = source switch
            {
                "Menu  Esc" => "Esc",
                "Previous enemies · Page Up" => "Page Up",
                "Next enemies · Page Down" => "Page Down",
                "The code starts with PS1-. Difficulty and hero order are preserved." => "PS1-",
                _ => null,
            };
            return explicitKey == null ? translated : translated.Replace(explicitKey, "", System.StringComparison.Ordinal);
        }
        /// <summary>
        /// Validates every registered locale's embedded JSON: messages, templates, text-placeholder
        /// declarations and the compiled template regexes.
        /// </summary>
        private static void SmokeLocalizationCatalog()
        {
            // Returns the sorted {n} tokens of a string, so a translation may reorder arguments
            // but must keep the same set and count. For example, "{1} of {0}" and "{0}/{1}" both
            // give {0},{1}.
            static string[] Placeholders(string text) => Regex.Matches(text, "\\{\\d+\\}").Select(match => match.Value).OrderBy(value => value).ToArray();
            // The cache-laziness probe runs before the catalogs are parsed.
            SmokeTranslationPatternLaziness();
            foreach (var locale in Languages.Locales)
            {
                using var stream = typeof(Main).Assembly.GetManifestResourceStream(LocaleCatalogResource(locale.Code));
                // Each locale code must resolve to an embedded resource name through
                // LocaleCatalogResource.
                SmokeCheck(stream != null, "Every registered locale is embedded in the game: " + locale.Code);
                using var document = JsonDocument.Parse(stream);
                var messages = document.RootElement.GetProperty("messages");
                var templates = document.RootElement.GetProperty("templates");
                // Literal messages may not contain placeholders in either the key or the value,
                // because placeholders are only substituted through templates.
                foreach (JsonProperty message in messages.EnumerateObject())
                    SmokeCheck(Placeholders(message.Name).Length == 0 && Placeholders(message.Value.GetString()).Length == 0, "Dynamic copy belongs in templates, not literal messages: " + message.Name);
                foreach (JsonProperty template in templates.EnumerateObject())
                    SmokeCheck(Placeholders(template.Name).SequenceEqual(Placeholders(template.Value.GetString())), "Translations preserve every dynamic placeholder: " + template.Name);
                var textPlaceholders = document.RootElement.GetProperty("textPlaceholders");
                // Each textPlaceholders entry must name an existing template, and every integer
                // index it lists must appear as {index} in that template key.
                foreach (JsonProperty entry in textPlaceholders.EnumerateObject())
                {
                    SmokeCheck(templates.TryGetProperty(entry.Name, out _) && entry.Value.EnumerateArray().All(index => entry.Name.Contains("{" + index.GetInt32() + "}")), "Text placeholder declarations refer to real template arguments: " + entry.Name);
                }
                // Parsing builds the same template and fragment lists that the game uses at run
                // time.
                var parsed = ParseLocalizationCatalog(document.RootElement);
                foreach (var (pattern, _, _) in parsed.Templates.Concat(parsed.TemplateFragments))
                    SmokeCheck(pattern.Value.MatchTimeout == TranslationTimeout, "Every registered template compiles with its bounded timeout: " + locale.Code);
            }
        }
        private static void SmokeTranslationPatternLaziness()
        {
            // A GUID in the literal keeps the probe patterns unique, so they cannot share cache
            // entries with real catalog patterns and the finally can remove exactly these three.
            string literal = "LAZY PROBE " + Guid.NewGuid().ToString("N");
            RegexOptions options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
            // Anchored pattern with an optional sign and decimal part. For example, "-2.5" is
            // captured as p0.
            string numericPattern = "^" + Regex.Escape(literal) + " (?<p0>[+-]?\\d+(?:\\.\\d+)?) END$";
            string fragmentPattern = Regex.Escape(literal) + " (?<p0>\\d+)";
            // \k<p0> is a backreference that NonBacktracking cannot handle, which forces the
            // fallback path.
            string unsupportedBackreferencePattern = "^" + Regex.Escape(literal) + " (?<p0>\\d+) / \\k<p0>$";
            try
            {
                var numeric = CreateTranslationPattern(numericPattern, options);
                var duplicate = CreateTranslationPattern(numericPattern, options);
                // Identical text and options must return the same Lazy from the
                // TranslationPatterns cache, and neither call may build the regex.
                SmokeCheck(ReferenceEquals(numeric, duplicate) && !numeric.IsValueCreated, "Sharing a translation pattern across catalog entries does not construct its regex.");
                // The input lacks the " END" literal, so the literal pre-check rejects it without
                // touching Value.
                SmokeCheck(MatchTranslationPattern(numeric, new[] { literal, " END" }, literal + " -2.5") == null && !numeric.IsValueCreated, "A missing literal rejects the source before creating the regex state tables.");
                // The input is lowercased. With IgnoreCase set, both the literal pre-check and the
                // regex must accept it.
                var match = MatchTranslationPattern(duplicate, new[] { literal, " END" }, literal.ToLowerInvariant() + " -2.5 END");
                // The built regex must carry the caller's options plus NonBacktracking and the
                // shared TranslationTimeout.
                SmokeCheck(numeric.IsValueCreated && match?.Success == true && match.Groups["p0"].Value == "-2.5" && ReferenceEquals(numeric.Value, duplicate.Value) && numeric.Value.Options == (options | RegexOptions.NonBacktracking) && numeric.Value.MatchTimeout == TranslationTimeout, "First use preserves numeric captures, case handling, shared identity, NonBacktracking and the 50ms timeout.");
                var fragment = MatchTranslationPattern(CreateTranslationPattern(fragmentPattern, options), new[] { literal }, "before " + literal + " 12 after");
                // The fragment pattern is unanchored. Index 7 is the length of "before ", so the
                // match span sits inside the surrounding text.
                SmokeCheck(fragment?.Success == true && fragment.Index == 7 && fragment.Groups["p0"].Value == "12", "Lazy fragment matching preserves the matched span inside composed text.");
                var fallback = CreateTranslationPattern(unsupportedBackreferencePattern, options);
                // The backreference pattern is built without NonBacktracking but keeps the
                // timeout. "2 / 2" matches and "2 / 3" yields a non-null failed match, because
                // both literals are present.
                SmokeCheck(!fallback.IsValueCreated
                    && MatchTranslationPattern(fallback, new[] { literal, " / " }, literal + " 2 / 2")?.Success == true
                    && MatchTranslationPattern(fallback, new[] { literal, " / " }, literal + " 2 / 3")?.Success == false
                    && fallback.Value.Options == options
                    && fallback.Value.MatchTimeout == TranslationTimeout, "Unsupported NonBacktracking backreferences retain the original bounded fallback and equality semantics.");
            }
            finally
            {
                // Removes the three probe keys from the shared cache so they do not outlive the
                // smoke.
                foreach (string patternText in new[] { numericPattern, fragmentPattern, unsupportedBackreferencePattern }) TranslationPatterns.Remove((patternText, options));
            }
        }
    }
}
