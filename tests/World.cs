/*
 * Builds the one plugin instance that all test classes in the "world" collection share. A fresh
 * temp folder gets the settings file before Host.StartPlugin runs, so the plugin starts from these
 * values, and Host.CreateItems follows, so every test finds the items already registered. Setting
 * rereads the file on each call, which shows both clamped values and records the plugin writes
 * later. SettingsTests checks those values.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The plugin keeps static state (its Gear table, Harmony's patches), so a test run loads it once,
/// as the host does, with these settings written first.
/// </summary>
public sealed class World
{
    /// <summary>
    /// The Weight of 20000 is out of range, and the pistol gets only a bonus with no
    /// PhysicalDamage; the Stats tests rely on both.
    /// </summary>
    public const string Settings = @"[Damascus Armor]
Protection = 30
Weight = 20000
[Damascus Shield]
ImpactResistanceBonus = 6
PhysicalDamage = 30
[Elegant Sword]
PhysicalDamage = 30
EtherealDamage = 10
[Damascus Pistol]
BuyPrice = 800
PhysicalDamageBonus = 5
";

    public World()
    {
        // A new folder per run, so no settings file from an earlier run is read.
        string folder = Path.Combine(Path.GetTempPath(), "damascus-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "brokenruune.damascuscollection.cfg"), Settings);
        // Taken from the plugin's Config, since the plugin may rewrite that file.
        SettingsFile = Host.StartPlugin(folder).Config.ConfigFilePath;
        Host.CreateItems();
    }

    /// <summary>
    /// Setting splits the text on "\n[" into sections, and the first section keeps its "[", hence
    /// TrimStart; it then skips key plus " = ", so "Protection = 30" gives "30". Single throws when
    /// a section or key is missing or repeated.
    /// </summary>
    public string SettingsFile { get; }

    /// <summary>The value of the key in the section, as the settings file holds it now.</summary>
    public string Setting(string section, string key) =>
        File.ReadAllText(SettingsFile).Split("\n[").Single(part => part.TrimStart('[').StartsWith(section + "]"))
            .Split('\n').Single(line => line.StartsWith(key + " = ")).Substring(key.Length + 3).Trim();

    /// <summary>
    /// Null when the material has no texture under that property.
    /// </summary>
    public static Texture Texture(Material material, string property) => material.GetTexture(Shader.PropertyToID(property));
}

/// <summary>
/// Classes marked [Collection("world")] share one World and run one at a time.
/// </summary>
[CollectionDefinition("world")]
public sealed class WorldCollection : ICollectionFixture<World> { }

[Collection("world")]
public sealed class SettingsTests
{
    private readonly World world;

    public SettingsTests(World world) => this.world = world;

    [Fact]
    public void UserValuesStayOutOfRangeOnesAreClampedAndEachItemHasASection()
    {
        // 30 is kept, 20000 is clamped to 10000, and the unset helmet stays at -1; the NotNull
        // checks pass only because Setting throws on a missing key.
        Assert.Equal("30", world.Setting("Damascus Armor", "Protection"));
        Assert.Equal("10000", world.Setting("Damascus Armor", "Weight"));
        Assert.Equal("-1", world.Setting("Damascus Helmet", "Protection"));
        foreach (string item in new[] { "Damascus Helmet", "Damascus Boots", "Damascus Shield", "Elegant Sword", "Damascus Pistol" })
            Assert.NotNull(world.Setting(item, "BuyPrice"));
        Assert.Equal("800", world.Setting("Damascus Pistol", "BuyPrice"));
        Assert.NotNull(world.Setting("Blacksmiths", "SeededStock"));
        Assert.NotNull(world.Setting("Shop State", "ShieldSeededSaves"));
    }
}
