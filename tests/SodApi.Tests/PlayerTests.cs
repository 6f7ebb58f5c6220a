/*
 * Checks that damage and healing move the player's health by the given amounts and that healing
 * stops at the maximum.
 */
using SodApi;

namespace SodApi.Tests;

/// <summary>The player's own state: health.</summary>
[Collection("Game")]
public class PlayerTests
{
    [Fact]
    public void ThePlayerIsHurtAndHealedUpToTheirMaximum()
    {
        Assert.True(Sod.Player.MaxHealth > 0f);
        Assert.True(Sod.Player.SetHealth(Sod.Player.MaxHealth));
        Assert.True(Sod.Player.Hurt(0.4f));
        Assert.Equal(Sod.Player.MaxHealth - 0.4f, Sod.Player.Health, 3);
        Assert.True(Sod.Player.Heal(0.25f));
        // Full, minus 0.4, plus 0.25 gives max minus 0.15, compared to three decimals.
        Assert.Equal(Sod.Player.MaxHealth - 0.15f, Sod.Player.Health, 3);
        Sod.Player.Heal(1f);
        // Healing by 1 from 0.15 below full caps at the maximum.
        Assert.Equal(Sod.Player.MaxHealth, Sod.Player.Health);
    }
}
