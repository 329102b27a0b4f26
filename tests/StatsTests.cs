/*
 * Checks the stats that the plugin sets on item prefabs from the settings in World.Settings and
 * from the donor prefabs that they copy. Weapons are expected to keep the donor's attack ratios of
 * 1, 1.3 and 1.5 scaled to their own damage, while each donor keeps its own values. Armor and
 * helmet protection show a user value kept, a value clamped and a -1 that leaves the item's own
 * stat.
 */
using System;
using System.Linq;
using Xunit;

[Collection("world")]
public sealed class StatsTests
{
    /// <summary>
    /// Reads the WeaponStats of the prefab registered under the item ID.
    /// </summary>
    private static WeaponStats Stats(int itemID) => Host.Prefab(itemID).GetComponent<WeaponStats>();

    /// <summary>The donor prefab keeps its own base damage and attacks.</summary>
    private static void AssertDonorUntouched(int donorID, float damage)
    {
        // For a donor damage of 20 the attacks must be 20, 26 and 30.
        var donor = Stats(donorID);
        Assert.Equal(damage, Assert.Single(donor.BaseDamage).Damage);
        Assert.Equal(new[] { damage, damage * 1.3f, damage * 1.5f }, donor.Attacks.Select(attack => Assert.Single(attack.Damage)));
    }

    /// <summary>
    /// Each expected row is one attack's damage list, compared entry by entry within .001, since
    /// scaled floats are not exact.
    /// </summary>
    private static void AssertAttacks(int itemID, params float[][] expected)
    {
        var attacks = Stats(itemID).Attacks;
        Assert.Equal(expected.Length, attacks.Length);
        for (int index = 0; index < attacks.Length; index++)
            Assert.Equal(expected[index], attacks[index].Damage, (left, right) => Math.Abs(left - right) < .001f);
    }

    [Fact]
    public void ArmorTakesTheSettingsAndKeepsItsOwnStatAtMinusOne()
    {
        var armor = Host.Prefab(Host.ArmorId).GetComponent<EquipmentStats>();
        // 30 is the user's Protection; the Weight of 20000 from World.Settings comes back as
        // 10000.
        Assert.Equal(30f, armor.DamageProtection);
        Assert.Equal(10000f, armor.RawWeight);
        Assert.Equal(6f, armor.ColdProtection);
        Assert.Equal(100f, armor.HeatProtection);
        var helmet = Host.Prefab(Host.HelmetId).GetComponent<EquipmentStats>();
        // World.Settings gives the helmet no Protection, so the setting stays -1 and the helmet
        // keeps its own 7.
        Assert.Equal(7f, helmet.DamageProtection);
        Assert.Equal(100f, helmet.HeatProtection);
    }

    [Fact]
    public void ShieldResistsAsTheHeaterPlusTheBonusAndScalesItsDamage()
    {
        // The heater shield's 12 plus the ImpactResistanceBonus of 6.
        Assert.Equal(12f + 6f, Stats(Host.ShieldId).ImpactResistance);
        Assert.Equal(30f, Assert.Single(Stats(Host.ShieldId).BaseDamage).Damage, 3);
        // 30 times the donor's ratios 1, 1.3 and 1.5.
        AssertAttacks(Host.ShieldId, new[] { 30f }, new[] { 39f }, new[] { 45f });
        AssertDonorUntouched(Host.HeaterShieldId, 20f);
        Assert.Equal(12f, Stats(Host.HeaterShieldId).ImpactResistance);
    }

    [Fact]
    public void SwordScalesTheIronSwordToItsDamageWithAnEtherealShare()
    {
        var sword = (Weapon)Host.Prefab(Host.SwordId);
        // The iron total of 25 is scaled to the 40 set in World.Settings and split 30 physical to
        // 10 ethereal, so the iron attack of 32.5 gives 39 and 13, and 37.5 gives 45 and 15.
        Assert.Equal(30f, sword.GetBaseDamageOfType(DamageType.Types.Physical), 3);
        Assert.Equal(10f, sword.GetBaseDamageOfType(DamageType.Types.Ethereal), 3);
        // Iron attacks of 25, 32.5 and 37.5 over an iron total of 25.
        AssertAttacks(Host.SwordId, new[] { 30f, 10f }, new[] { 39f, 13f }, new[] { 45f, 15f });
        AssertDonorUntouched(Host.IronSwordId, 25f);
    }

    [Fact]
    public void PistolAddsTheBonusToTheFlintlockWhenItsDamageIsMinusOne()
    {
        // World.Settings gives the pistol no PhysicalDamage, so the flintlock's 40 plus the bonus
        // of 5 gives 45, and the attacks are 45 times 1, 1.3 and 1.5.
        Assert.Equal(45f, Assert.Single(Stats(Host.PistolId).BaseDamage).Damage, 3);
        AssertAttacks(Host.PistolId, new[] { 45f }, new[] { 58.5f }, new[] { 67.5f });
        AssertDonorUntouched(Host.FlintlockId, 40f);
    }
}
