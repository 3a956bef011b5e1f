/*
 * Covers recruiting and the roster two ways: one test drives a scripted game session from the
 * lobby and reads the captured screens and log. The other tests call the server's RosterService
 * directly. Service starts the server and adds the service object once. Each service test makes a
 * player with a random name, so the tests can share the database under this run's HOME. Gold
 * figures follow from a new account's 150.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TacticsGame.Battle;
using TacticsGame.Roster;
using TacticsGame.Units.Data;
using Status = TacticsGame.Roster.RosterService.RecruitOutcomeStatus;

namespace Tactics.Tests;

/// <summary>Job 5: the roster screen from the lobby, and the roster service's refusals.</summary>
public class RosterScreenTests
{
    [Fact]
    public void A_new_account_rerolls_recruits_and_is_refused_a_used_roll_more_rerolls_and_an_early_prestige()
    {
        // After recruiting with the second card, clicking the first card meets a roll that is
        // already used. By the last screen the gold is 0, and the third extra reroll is logged as
        // disabled.
        var run = GameRun.Play(GameRun.LogIn("rita").Concat(new[]
        {
            "click manage-roster-btn", "click nav-recruit-btn", "click reroll-btn", "screen",
            "click .recruit-btn 2", "click nav-recruit-btn", "click .recruit-btn 1", "screen",
            "click reroll-btn", "click reroll-btn", "click reroll-btn",
            "click nav-roster-btn", "click .unit-list-card", "screen",
        }));

        // Collects the three offered names from the first screen, so the recruited unit's card can
        // be matched to the second one, index 1.
        var offered = Regex.Matches(run.Screens[0], "recruit-card-name \"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("\"Gold: 100\"", run.Screens[0]);
        Assert.Equal(3, offered.Count);
        Assert.Contains(".recruit-status-label \"Roll expired — try rolling again.\"", run.Screens[1]);
        Assert.Contains("click: 'reroll-btn' is disabled", run.Log);
        Assert.Contains("\"Gold: 0\"", run.Screens[2]);
        Assert.Contains($".unit-card-name \"{offered[1]}\"", run.Screens[2]);
        Assert.Matches("unit-card-class \"\\w+ — Bronze\"", run.Screens[2]);
        Assert.Contains(".trait-label .trait-temper", run.Screens[2]);
        Assert.Contains("#detail-prestige-btn \"Prestige (Lv 10)\" (disabled)", run.Screens[2]);
    }

    /// <summary>
    /// Assert.IsType fails the test at once if the scene's service is not exactly a RosterService.
    /// </summary>
    private static RosterService Service() => Assert.IsType<RosterService>(ServerRoster.Service());

    private static async Task<PlayerId> NewPlayerAsync(RosterService service) =>
        await service.IdentityRepository.ResolveOrCreateByUsernameAsync("r" + System.Guid.NewGuid().ToString("N").Substring(0, 12));

    [Fact]
    public async Task A_reroll_without_the_gold_is_refused_and_keeps_the_last_roll()
    {
        var service = Service();
        var player = await NewPlayerAsync(service);

        // A high roll is refused outright at 150 gold. Three normal rerolls then spend exactly the
        // 150, and the fourth is refused while the outstanding roll stays the third one.
        Assert.Equal(RosterService.RerollOutcomeStatus.InsufficientGold, (await service.RerollAsync(player, isHighRoll: true, optionCount: 3)).Status);
        RosterService.RerollResult last = null;
        for (int i = 0; i < 3; i++) last = await service.RerollAsync(player, isHighRoll: false, optionCount: 3);
        var refused = await service.RerollAsync(player, isHighRoll: false, optionCount: 3);

        Assert.Equal((RosterService.RerollOutcomeStatus.Ok, 0), (last.Status, last.GoldBalance));
        Assert.Equal((RosterService.RerollOutcomeStatus.InsufficientGold, 0), (refused.Status, refused.GoldBalance));
        Assert.Equal(last.RecruitToken, (await service.GetOutstandingRollAsync(player)).RecruitToken);
    }

    [Fact]
    public async Task A_recruit_is_refused_a_wrong_token_a_bad_index_a_used_roll_and_a_full_roster()
    {
        var service = Service();
        var player = await NewPlayerAsync(service);
        var roll = await service.RerollAsync(player, isHighRoll: false, optionCount: 3);

        Assert.Equal(Status.InvalidToken, (await service.RecruitFromRollAsync(player, 0, "not-the-token")).Status);
        // Index 3 is out of range for three options (0 to 2). Neither refusal uses up the roll,
        // since the recruit with index 1 succeeds afterwards.
        Assert.Equal(Status.BadIndex, (await service.RecruitFromRollAsync(player, 3, roll.RecruitToken)).Status);
        var ok = await service.RecruitFromRollAsync(player, 1, roll.RecruitToken);
        var unit = Assert.Single(await service.BuildFullRosterForClientAsync(player));
        Assert.Equal((Status.Ok, roll.Options[1].DisplayName, roll.Options[1].Str), (ok.Status, unit.Name, unit.Str));
        Assert.Equal(Status.NoOutstandingRoll, (await service.RecruitFromRollAsync(player, 1, roll.RecruitToken)).Status);

        // Eleven more units make 12, which the service treats as full: the next recruit is refused
        // and the count stays 12.
        await ServerRoster.Roster.UpsertUnitsBatchAsync(player, Enumerable.Range(0, 11).Select(_ => TempDb.Unit()).ToList());
        roll = await service.RerollAsync(player, isHighRoll: false, optionCount: 3);
        Assert.Equal(Status.RosterFull, (await service.RecruitFromRollAsync(player, 0, roll.RecruitToken)).Status);
        Assert.Equal(12, (await service.BuildFullRosterForClientAsync(player)).Count);
    }

    [Fact]
    public async Task Essence_buys_a_point_only_when_it_covers_the_cost_and_prestige_waits_for_level_10()
    {
        var service = Service();
        var player = await NewPlayerAsync(service);
        // The cost of the first Str point for a Vanguard, the class TempDb.Unit uses. The young
        // unit is given exactly that much unspent essence.
        int cost = UnitDataRegistry.GetUnitData("Vanguard").GetNextPointCost(StatType.Str, 0);
        var young = TempDb.Unit(level: 9, essence: cost);
        young.EssenceUnspent = cost;
        var veteran = TempDb.Unit(level: 10, essence: 54);
        await ServerRoster.Roster.UpsertUnitsBatchAsync(player, new[] { young, veteran }.ToList());

        Assert.True(await service.AllocateStatAsync(player, young.Guid, StatType.Str));
        // A second point fails because the first one spent all the unspent essence; the roster
        // info then shows one Str point and 0 left.
        Assert.False(await service.AllocateStatAsync(player, young.Guid, StatType.Str));
        var info = (await service.BuildFullRosterForClientAsync(player)).Single(u => u.Guid == young.Guid);
        Assert.Equal((1, 0), (info.Allocations.Single(a => a.Stat == StatType.Str).PointsSpent, info.EssenceUnspent));

        Assert.False(await service.TryPrestigeAsync(player, young.Guid));
        Assert.True(await service.TryPrestigeAsync(player, veteran.Guid));
        var prestiged = await ServerRoster.Roster.GetUnitAsync(player, veteran.Guid);
        // After prestige the unspent essence equals the seed for prestige count 1, the same value
        // the repository test passes to ApplyPrestigeAsync.
        Assert.Equal((1, 1, UnitPower.PrestigeSeed(1)), (prestiged.Level, prestiged.PrestigeCount, prestiged.EssenceUnspent));
    }
}
