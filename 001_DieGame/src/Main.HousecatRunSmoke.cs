/*
 * Drives two scripted smoke scenarios on the Main scene by feeding it simulated keys, clicks and
 * taps, then asserting UI mode, run state and hero state after each step. The first builds a
 * custom party whose first four heroes must be tier-one heroes that cannot level up, with a fifth
 * hero that can. It checks candidate paging, inspection and setup reloads, then plays every battle
 * node, taking upgrade offers after odd battles and item rewards after even ones. The second
 * forces a harmful hero action through an enemy aura and checks that desktop and native touch
 * input both resolve it and that undo reverts it.
 */
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Die.Game;

public partial class Main : Node2D
{
    private async Task SmokeHousecatFullRun() {
        SmokeOpenHousecatBuilder(false);
        SmokeKey(Key.Key1);
        SmokeClick(CustomPartyRoleRect(Array.IndexOf(PartyRoles, HeroRole.Green)).GetCenter(), MouseButton.Left);
        // Snapshot of the configured class ids, compared after inspection and after each reload to
        // prove neither rerolled the party.
        var chosen = _setup.ConfiguredPartyClassIds.ToArray();
        // Candidates show three per page, so the page count is a ceiling division; for example, 7
        // candidates give (7 + 3 - 1) / 3 = 3 pages.
        SmokeCheck(CustomPartyCandidates.Count == _catalog.Heroes.Count(hero => hero.Tier == 1 && hero.Role == HeroRole.Green)
                && CustomPartyPageCount == (CustomPartyCandidates.Count + 3 - 1) / 3,
                "Every current green starter is available in landscape candidate pages.");
        var lastCandidate = CustomPartyCandidates.Count - 1;
        // Pages are zero-based, so candidate index 6 sits on page 2 and the loop below clicks Next
        // twice to reach it.
        var lastPage = lastCandidate / 3;
        for (var page = 0; page < lastPage; page++)
            SmokeClick(CustomPartyNextRect().GetCenter(), MouseButton.Left);
        // A right click inspects the candidate rather than choosing it, which is why the next
        // check expects the chosen ids to be unchanged.
        SmokeClick(CustomPartyClassRect(lastCandidate).GetCenter(), MouseButton.Right);
        SmokeCheck((_inspected as Hero)?.ClassId == CustomPartyCandidates[lastCandidate].Id
                && _setup.ConfiguredPartyClassIds.SequenceEqual(chosen),
                "Last-page inspection neither replaces nor rerolls a chosen Housecat.");
        SmokeKey(Key.Escape);
        var setup = SaveRunSetupJson();
        // The F5 then F9 pair is treated as a save and reload; the check compares the setup JSON
        // and the current page before and after.
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        SmokeCheck(_mode == UiMode.PartyBuilder && _customPartyPage == lastPage && SaveRunSetupJson() == setup
                && _setup.ConfiguredPartyClassIds.SequenceEqual(chosen),
                "Reload preserves the final candidate page and every configured hero without a new draw.");
        for (var page = lastPage; page > 0; page--)
            SmokeClick(CustomPartyPrevRect().GetCenter(), MouseButton.Left);
        // Slot 0 is expected to hold a Housecat, so inspecting it must show a tier-one hero that
        // cannot level up.
        SmokeClick(CustomPartySlotRect(0).GetCenter(), MouseButton.Right);
        var slotHero = _inspected as Hero;
        SmokeCheck(slotHero != null && slotHero.CannotLevelUp && slotHero.Tier == 1,
                "Landscape slot inspection retains Housecat's cannot-level-up passive.");
        SmokeKey(Key.Escape);
        await SmokeScreenshot("81-housecat-party-builder");
        var partySetup = SaveRunSetupJson();
        SmokeKey(Key.F5);
        SmokeKey(Key.F9);
        // Only the first four preview heroes must be passive, which leaves the fifth free to take
        // upgrades.
        SmokeCheck(SaveRunSetupJson() == partySetup && _customPartyPreview.Take(4).All(hero => hero.CannotLevelUp),
                "Setup checkpoint preserves four passive cats and the exact fifth hero.");
        await SmokeCanvasClick(PartyConfirmRect().GetCenter());
        // Distinct ids and dice show that duplicate classes became separate hero instances instead
        // of sharing one object.
        SmokeCheck(_run.Mode == RunMode.Custom
                && _heroes.Select(hero => hero.Id).Distinct().Count() == 5
                && _heroes.Select(hero => hero.Die).Distinct().Count() == 5,
                "Repeated Housecats enter battle as independent heroes and dice.");
        await NativeSmokeSettle();
        // The fifth hero is the only one expected in upgrade offers, so its id anchors every offer
        // check in the loop.
        var activeId = _heroes[4].Id;
        for (var battle = 1; battle <= RunSetup.NodeCount; battle++) {
            SmokeCheck(_mode == UiMode.Battle && _run.CurrentLevel == battle, $"Four-cat fixture reaches battle {battle}");
            await SmokeHousecatWinBattle();
            if (battle == RunSetup.NodeCount)
                break;
            // Odd battles lead to an upgrade screen. Even battles lead to an item reward. No
            // screen is checked after the final node because the loop breaks.
            if (battle % 2 == 1) {
                // Tier rises by one every two battles: battle 1 gives (2) / 2 + 1 = 2, battle 5
                // gives 4, and battle 19 gives 11.
                var nextTier = (battle + 1) / 2 + 1;
                SmokeCheck(_mode == UiMode.Upgrade && VisibleUpgradeOptions().Count == 2
                        && VisibleUpgradeOptions().All(option => option.Item1 == activeId && option.Item2.Tier == nextTier),
                        $"Only the non-cat receives two next-tier choices, including tier {nextTier}");
                var checkpoint = _run.SaveCheckpointJson();
                // The offer signature is taken before the reload, so the offers that come back
                // must match the ones first shown.
                var offers = SmokeHousecatOfferSignature();
                SmokeKey(Key.F5);
                SmokeKey(Key.F9);
                SmokeCheck(_mode == UiMode.Upgrade && _run.SaveCheckpointJson() == checkpoint && SmokeHousecatOfferSignature() == offers,
                        $"Pending tier {nextTier} candidates reload without changing their frozen definitions.");
                if (nextTier >= 4)
                    SmokeCheck(VisibleUpgradeOptions().All(option => option.Item1 == activeId && option.Item2.Definition is not null),
                            "Above-tier-three offers use frozen generated classes instead of a missing catalog lookup.");
                // Only the tier 4 and tier 11 offers are screenshotted. These go through the
                // awaited canvas click, and the other tiers use a direct click.
                if (nextTier is 4 or 11) {
                    await SmokeScreenshot(nextTier == 4 ? "83-housecat-tier4-offer" : "84-housecat-tier11-offer");
                    await SmokeCanvasClick(UpgradeRect(0).GetCenter());
                } else {
                    SmokeClick(UpgradeRect(0).GetCenter(), MouseButton.Left);
                }
                await SmokeHousecatSkipEvent();
                SmokeCheck(_mode == UiMode.Equipment && _heroes[4].Tier == nextTier && !_heroes[4].CannotLevelUp
                        && _heroes.Take(4).All(hero => hero.Tier == 1 && hero.CannotLevelUp),
                        "Confirm upgrades only slot five; passive cats remain tier one.");
                // Saves a checkpoint after the upgrade has been confirmed, while the run is on the
                // equipment screen.
                await SmokeHousecatCheckpoint();
            } else {
                SmokeCheck(_mode == UiMode.Reward, "Four cats do not alter ordinary even-battle item rewards.");
                await SmokeHousecatTakeReward();
                await SmokeHousecatSkipEvent();
            }
            await SmokeHousecatContinue();
        }
        // Ten upgrades match the ten odd battles that reach tier 11, and nine rewards match the
        // even battles before the last node.
        SmokeCheck(_mode == UiMode.Complete && _run.UpgradeHistory.Count == 10 && _run.RewardHistory.Count == 9
                && _heroes[4].Tier == 11 && _heroes.Take(4).All(hero => hero.Tier == 1 && hero.CannotLevelUp),
                "A four-cat run finishes with ten actual promotions to tier eleven and all nine ordinary item rewards.");
        await SmokeScreenshot("85-housecat-tier11-complete");
    }

    private async Task SmokeForcedSourceUndo() {
        SetLanguage("en", false);
        await NativeSmokeSettle();
        // A 20-health enemy with a blank die, whose only rule is an aura that reverses the hero
        // faction; its health must stay 20 throughout.
        var source = new Enemy("forced_source", "Ruin Ensign", 20, SmokeDie("forced_source", FaceKind.Blank, 0),
                new EnemyTraits(false, 0, null, 0, false, 0, new EnemyRules {
                    Auras = new[] { new AuraRule(AuraKind.ReverseFaction, AuraFaction.Heroes, 1, AuraStacking.Replace) },
                }), null, null);
        SmokeKeywordBattle(new Optional<Enemy>(source),
                new Optional<Face[]>(KeywordFaces(FaceKind.Damage, 2, Array.Empty<string>())), null, null);
        SmokeAdvance();
        // Health, die faces and total health are recorded before any action so that Restored can
        // compare against them after undo.
        var health = _heroes.Select(hero => hero.Health).ToArray();
        var faces = _heroes.Select(hero => hero.Die.CurrentFaceIndex).ToArray();
        var totalHealth = _heroes.Sum(hero => hero.Health);

        // Resolved means the mandatory action was spent on hero 0's die, dealt exactly 2 damage to
        // the heroes and left the enemy untouched.
        bool Resolved() => _battle.GetMandatoryHeroIds().Count == 0 && _battle.IsDieUsed(_heroes[0].Id)
                && _heroes.Sum(hero => hero.Health) == totalHealth - 2 && source.Health == 20;

        // Restored is the exact pre-action state, with the single mandatory action pending again.
        bool Restored() => _heroes.Select(hero => hero.Health).SequenceEqual(health)
                && _heroes.Select(hero => hero.Die.CurrentFaceIndex).SequenceEqual(faces)
                && !_battle.IsDieUsed(_heroes[0].Id) && source.Health == 20
                && _battle.GetMandatoryHeroIds().Count == 1;

        SmokeCheck(_battle.GetMandatoryHeroIds().SequenceEqual(new[] { _heroes[0].Id }),
                "The source requires the top non-magic hero's reversed-faction action.");
        SmokeTacticalTurn();
        SmokeCheck(Resolved(), "Desktop full-run input resolves a required harmful action instead of stalling.");
        SmokeUndoLastAction();
        SmokeCheck(Restored(), "Undo restores the required face and all affected health.");
        // The native pass starts from the state the desktop undo restored, so it replays the same
        // forced action in the other language.
        SetLanguage("zh-CN", false);
        await NativeSmokeSettle();
        await NativeSmokeTacticalTurn();
        SmokeCheck(Resolved(), "Native touch full-run input also resolves the required harmful action.");
        await NativeSmokeTap("p_battle_undo");
        SmokeCheck(Restored(), "Native touch undo restores the source and mandatory action.");
    }
}
