/*
 * Exercises the recruit-roll repository against a temporary database: debiting gold while storing
 * a roll, and consuming a stored roll into the roster. Each test starts from a new player holding
 * 150 gold, so every balance below follows from that start.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TacticsGame.Battle;
using TacticsGame.Roster;

namespace Tactics.Tests;

public class RecruitRollRepositoryTests
{
    /// <summary>
    /// Builds a high roll with one Ranger option; the token tells the rolls apart, so the test can
    /// see which one was kept.
    /// </summary>
    private static StoredRecruitRoll Roll(string token) => new StoredRecruitRoll
    {
        RecruitToken = token,
        IsHighRoll = true,
        Options = new List<RecruitOption>
        {
            new RecruitOption { UnitDataId = "Ranger", DisplayName = "Ayla", Dex = 7, AbilityIds = new List<string> { "Shoot" } },
        },
    };

    [Fact]
    public async Task Debit_takes_the_gold_and_stores_the_roll_but_never_goes_below_zero()
    {
        using var db = new TempDb();
        var player = await db.NewPlayerAsync();

        var ok = await db.Rolls.DebitGoldAndStoreRollAsync(player, 50, Roll("t1"));
        Assert.Equal((RecruitRollPersistResult.Ok, 100), (ok.Result, ok.NewGoldBalance));
        Assert.Equal(100, await db.Identity.GetGoldAsync(player));

        // 200 exceeds the 100 left, so the call reports InsufficientGold with the unchanged
        // balance and, as GetRollAsync shows next, keeps roll t1 stored rather than t2.
        var tooDear = await db.Rolls.DebitGoldAndStoreRollAsync(player, 200, Roll("t2"));
        Assert.Equal((RecruitRollPersistResult.InsufficientGold, 100), (tooDear.Result, tooDear.NewGoldBalance));
        Assert.Equal(100, await db.Identity.GetGoldAsync(player));

        var stored = await db.Rolls.GetRollAsync(player);
        Assert.Equal(("t1", true), (stored.RecruitToken, stored.IsHighRoll));
        Assert.Equal(("Ranger", 7, "Shoot"), (stored.Options[0].UnitDataId, stored.Options[0].Dex, stored.Options[0].AbilityIds[0]));

        // A PlayerId with no players row comes back as UnknownPlayer in the result, not as an
        // exception.
        var unknown = await db.Rolls.DebitGoldAndStoreRollAsync(new PlayerId("p_nobody"), 10, Roll("t3"));
        Assert.Equal(RecruitRollPersistResult.UnknownPlayer, unknown.Result);
    }

    [Fact]
    public async Task Consume_removes_the_roll_and_adds_the_recruit()
    {
        using var db = new TempDb();
        var player = await db.NewPlayerAsync();
        await db.Rolls.DebitGoldAndStoreRollAsync(player, 50, Roll("t1"));
        var recruit = TempDb.Unit();

        await db.Rolls.ConsumeRollAndUpsertUnitAsync(player, recruit);

        Assert.Null(await db.Rolls.GetRollAsync(player));
        Assert.Equal(recruit.Guid, Assert.Single(await db.Roster.GetRosterAsync(player)).Guid);
    }
}
