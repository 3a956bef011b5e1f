/*
 * Checks username login on a fresh migrated database. A new name creates an account holding 150
 * gold, the same name differing in case and surrounding spaces resolves to the same PlayerId, and
 * a name with a space and punctuation, or an empty name, throws ArgumentException.
 */
using System;
using System.Threading.Tasks;

namespace Tactics.Tests;

public class PlayerIdentityTests
{
    [Fact]
    public async Task New_username_gets_an_account_with_150_gold_and_an_invalid_one_is_refused()
    {
        using var db = new TempDb();
        var alice = await db.Identity.ResolveOrCreateByUsernameAsync("Alice");
        Assert.True(alice.IsValid);
        Assert.Equal(150, await db.Identity.GetGoldAsync(alice));
        Assert.Equal(alice, await db.Identity.ResolveOrCreateByUsernameAsync(" alice ")); // same account, any case

        await Assert.ThrowsAsync<ArgumentException>(() => db.Identity.ResolveOrCreateByUsernameAsync("bad name!"));
        await Assert.ThrowsAsync<ArgumentException>(() => db.Identity.ResolveOrCreateByUsernameAsync(""));
    }
}
