/*
 * Sets up configurable settings for six gear items, then patches the game so three armor pieces
 * get a custom material finish, configured stats, and a fixed price at one Levant blacksmith who
 * keeps them in stock. Awake fills the shared Gear dictionary before DamascusArmorSet.Initialize
 * installs its Harmony patches, because the stat and price patches look settings up there by item
 * ID. Those patches hook item visuals, SideLoader's armor application, buy pricing, merchant
 * restocking and shop opening. A comma-separated config entry records which host-scene-merchant
 * keys have already been seeded, so initial stock is added once per key.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

[BepInPlugin("brokenruune.damascuscollection", "Broken Telrorex's Damascus Collection", "1.0.0")]
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
public sealed class DamascusCollection : BaseUnityPlugin
{
    /// <summary>
    /// Keyed by item ID and filled in Awake. Dictionary.Add throws on a repeated ID, so each ID can
    /// be registered only once.
    /// </summary>
    internal static readonly Dictionary<int, GearSettings> Gear = new Dictionary<int, GearSettings>();

    private void Awake()
    {
        // Every ID looked up later with Gear[id] must be added here first, or that lookup throws
        // KeyNotFoundException.
        Add(-847520, "Damascus Armor", 1000, armor: true);
        Add(-847521, "Damascus Helmet", 500, armor: true);
        Add(-847522, "Damascus Boots", 500, armor: true);
        Add(-847531, "Damascus Shield", 500, shield: true);
        Add(-847510, "Elegant Sword", 1500);
        Add(-847530, "Damascus Pistol", 750);

        DamascusArmorSet.Initialize(Config, Logger);
        DamascusShield.Initialize(Config, Logger);
        ElegantSword.Initialize(Config, Logger);
        DamascusPistol.Initialize(Config, Logger);
    }

    private void Add(int id, string name, int price, bool armor = false, bool shield = false)
    {
        // Each item gets its own config section named after the display name, so two items with
        // the same name would share keys.
        Gear.Add(id, new GearSettings(Config, name, price, armor, shield));
    }
}

/// <summary>
/// Reads one item's config section. Price is always read. The flags and name then pick exactly one
/// branch: armor overrides, shield values, sword damage, or other-weapon damage. Fields outside the
/// chosen branch stay 0.
/// </summary>
internal sealed class GearSettings
{
    internal readonly int Price;
    internal readonly float Damage, Ethereal, PistolBonus, ShieldResistanceBonus;
    /// <summary>
    /// Optional turns a configured -1 into null here, so "keep the original" reaches ApplyToItem as
    /// an unset field rather than a value.
    /// </summary>
    private readonly SL_EquipmentStats overrides;

    internal GearSettings(ConfigFile config, string item, int price, bool armor, bool shield)
    {
        // Minimum 0 means a price can't go negative, and 0 is allowed.
        Price = ReadInt(config, item, "BuyPrice", price, 0, "Purchase price in silver at Tokuga.");

        overrides = new SL_EquipmentStats
        {
            RawWeight = Optional(ReadFloat(config, item, "Weight", -1f, -1f, "Weight. -1 keeps the original.")),
            MaxDurability = Optional(ReadInt(config, item, "MaxDurability", -1, -1, "Maximum durability. -1 keeps the original."))
        };

        if (armor)
        {
            // Unlike the other armor stats this is not passed through Optional: it always
            // overwrites the item's value (default 100), and its minimum of 0 leaves no -1
            // sentinel.
            overrides.Heat_Protection = ReadFloat(config, item, "HotWeatherDefense", 100f, 0f, "Hot Weather Defense.");
            overrides.Cold_Protection = Optional(ReadFloat(config, item, "ColdWeatherDefense", -1f, -1f, "Cold Weather Defense. -1 keeps the original."));
            overrides.Damage_Protection = Optional(ReadFloat(config, item, "Protection", -1f, -1f, "Physical Protection. -1 keeps the original."));
            overrides.BarrierProtection = Optional(ReadFloat(config, item, "Barrier", -1f, -1f, "Elemental Barrier. -1 keeps the original."));
            overrides.Impact_Resistance = Optional(ReadFloat(config, item, "ImpactResistance", -1f, -1f, "Impact Resistance. -1 keeps the original."));
        }
        else if (shield)
        {
            ShieldResistanceBonus = ReadFloat(config, item, "ImpactResistanceBonus", 5f, 0f, "Added Impact Resistance over the Steel Shield.");
            // Stored as a plain float, so -1 stays -1 here; SetShieldDamage treats any negative
            // value as "leave the damage alone".
            Damage = ReadFloat(config, item, "PhysicalDamage", -1f, -1f, "Physical damage for shield attacks. -1 keeps the original.");
        }
        else if (item == "Elegant Sword")
        {
            Damage = ReadFloat(config, item, "PhysicalDamage", 25f, 0f, "Base physical damage.");
            Ethereal = ReadFloat(config, item, "EtherealDamage", 9f, 0f, "Base ethereal damage.");
        }
        else
        {
            // Same -1 sentinel as above, kept as a raw float rather than converted to null.
            Damage = ReadFloat(config, item, "PhysicalDamage", -1f, -1f, "Base physical damage. -1 uses the donor damage plus PhysicalDamageBonus.");
            PistolBonus = ReadFloat(config, item, "PhysicalDamageBonus", 4f, 0f, "Added physical damage over the Flintlock Pistol when PhysicalDamage is -1.");
        }
    }

    internal void Apply(EquipmentStats stats)
    {
        overrides.ApplyToItem(stats);
    }

    /// <summary>
    /// Any negative maps to null, not just -1. For example, -1 becomes null, while 0 stays 0 and
    /// overrides the stat with zero.
    /// </summary>
    private static float? Optional(float value) => value < 0 ? (float?)null : value;
    private static int? Optional(int value) => value < 0 ? (int?)null : value;

    private static float ReadFloat(ConfigFile config, string section, string key, float defaultValue, float minimum, string description)
    {
        // AcceptableValueRange keeps the bound value within [minimum, 10000], so passing -1 as the
        // minimum is what lets the sentinel survive.
        float configured = config.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, 10000f))).Value;
        // NaN slips past range comparisons, so it is replaced by the default here.
        return float.IsNaN(configured) ? defaultValue : configured;
    }

    private static int ReadInt(ConfigFile config, string section, string key, int defaultValue, int minimum, string description)
    {
        return config.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<int>(minimum, 1000000))).Value;
    }

    /// <summary>
    /// Rescales the donor's single physical damage so the item's base damage equals the requested
    /// value. Per-attack damage keeps the same proportions. Example: the donor totals 20 and damage
    /// is 30, so factor is 1.5; an attack whose Damage starts at 24 becomes 36, and later entries
    /// are untouched.
    /// </summary>
    internal static void SetShieldDamage(Item item, Item donor, float damage)
    {
        if (damage < 0f) return;

        var result = item.GetComponent<WeaponStats>();
        var donorWeapon = donor.GetComponent<WeaponStats>();
        // Requiring one positive physical entry keeps the factor finite and meaningful. Requiring
        // distinct components stops the item from scaling the donor's own stats in place.
        if (!result || !donorWeapon || result == donorWeapon || donorWeapon.BaseDamage == null || donorWeapon.BaseDamage.Count != 1 ||
            donorWeapon.BaseDamage[0].Type != DamageType.Types.Physical || donorWeapon.BaseDamage.TotalDamage <= 0f || donorWeapon.Attacks == null) return;

        float factor = damage / donorWeapon.BaseDamage.TotalDamage;
        // Array.Clone is shallow, so the loop builds new AttackData objects instead of editing the
        // shared donor entries.
        var attacks = (WeaponStats.AttackData[])donorWeapon.Attacks.Clone();
        for (int index = 0; index < attacks.Length; index++)
        {
            var attack = attacks[index];
            // Skipped entries stay as the donor's original objects in the cloned array.
            if (attack == null || attack.Damage == null || attack.Damage.Count == 0 || attack.Damage[0] < 0) continue;
            var values = new List<float>(attack.Damage);
            values[0] *= factor;
            attacks[index] = new WeaponStats.AttackData { Damage = values, Knockback = attack.Knockback, StamCost = attack.StamCost, AttackSpeed = attack.AttackSpeed };
        }

        // The clone is scaled, not the donor's BaseDamage, so the donor keeps its original
        // numbers.
        result.BaseDamage = donorWeapon.BaseDamage.Clone() * factor;
        result.Attacks = attacks;
    }
}

internal static class DamascusArmorSet
{
    private const string PluginId = "local.welvera.damascusarmorset";

    private const int ArmorId = -847520, HelmetId = -847521, BootsId = -847522, ElegantSwordId = -847510;
    private const string BlacksmithId = "3Rx_R0XDLUmYaNWm66SVCQ", TokugaNormalPriceId = "EYhBqM653UGhDd5kcdMFXg";
    /// <summary>
    /// Order matters: ApplyArmorStats treats indices 0 to 2 as the armor pieces, and the sword at
    /// index 3 is only stocked and priced.
    /// </summary>
    private static readonly int[] ShopItems = { ArmorId, HelmetId, BootsId, ElegantSwordId };
    /// <summary>
    /// Shader property IDs are cached once so the material checks below avoid repeated string
    /// lookups.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    private static readonly int EmissionTex = Shader.PropertyToID("_EmissionTex");
    private static ConfigEntry<string> seededInventories;
    private static HashSet<string> seededInventoryKeys;
    private static BepInEx.Logging.ManualLogSource log;
    private static Finish armorFinish;

    internal static void Initialize(ConfigFile config, BepInEx.Logging.ManualLogSource logger)
    {
        log = logger;
        seededInventories = config.Bind("Blacksmiths", "SeededStock", "", "Internal record of saves where the initial Damascus Armor set stock has been added.");
        // Splits on commas and drops empty pieces. Ordinal comparison means keys must match
        // exactly, case included.
        seededInventoryKeys = new HashSet<string>(seededInventories.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        // Textures are decoded now, so a missing or undecodable embedded resource makes Initialize
        // throw before any patch is installed.
        armorFinish = new Finish("Armor", "mat_cha_blueSandArmor");
        var harmony = new Harmony(PluginId);
        foreach (string method in new[] { "InstantiateVisuals", "InstantiateSpecialVisuals" })
            harmony.Patch(AccessTools.Method(typeof(ItemManager), method, new[] { typeof(Item) }), postfix: new HarmonyMethod(typeof(DamascusArmorSet), nameof(FinishNewInstance)));
        // The put-back prefixes rewrite the pool ID argument so finished visuals return to the
        // pool named by their own ID.
        foreach (string method in new[] { "Internal_PutBackVisual", "Internal_PutBackSpecialVisual" })
            harmony.Patch(AccessTools.Method(typeof(ItemManager), method, new[] { typeof(int), typeof(Transform) }), prefix: new HarmonyMethod(typeof(DamascusArmorSet), nameof(KeepVisualInOwnPool)));
        harmony.Patch(AccessTools.Method(typeof(SL_Armor), "ApplyToItem", new[] { typeof(Item) }), postfix: new HarmonyMethod(typeof(DamascusArmorSet), nameof(ApplyArmorStats)));
        var getBuyValue = AccessTools.Method(typeof(Item), "GetBuyValue", new[] { typeof(Character), typeof(Merchant), typeof(bool) });
        // Priority.Last runs this postfix after other postfixes on GetBuyValue, so its price is
        // the one that sticks.
        harmony.Patch(getBuyValue, postfix: new HarmonyMethod(typeof(DamascusArmorSet), nameof(SetBlacksmithPrice)) { priority = Priority.Last });
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), "RefreshInventory", new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(DamascusArmorSet), nameof(BeforeRestock)), postfix: new HarmonyMethod(typeof(DamascusArmorSet), nameof(AfterRestock)));
        harmony.Patch(AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping", new[] { typeof(bool), typeof(Character) }),
            prefix: new HarmonyMethod(typeof(DamascusArmorSet), nameof(SeedExistingStock)));
    }

    private static Texture2D LoadTexture(string resource, bool linear)
    {
        // The 2x2 size is only a placeholder that LoadImage resizes. Albedo loads as sRGB, while
        // surface and normal data load as linear.
        var result = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "Damascus" + resource, anisoLevel = 4 };
        using (var stream = typeof(DamascusArmorSet).Assembly.GetManifestResourceStream("DamascusArmor." + resource))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            if (!ImageConversion.LoadImage(result, memory.ToArray(), true)) throw new InvalidDataException("Could not decode " + resource);
        }
        return result;
    }

    private static bool IsDamascus(int id) => id == ArmorId || id == HelmetId || id == BootsId;

    /// <summary>
    /// Harmony passes the item ID as __0 and the transform as __1. The ID comes from the visual's
    /// name, which FinishNewInstance prefixes with the item ID. A Damascus-named visual always goes
    /// back to its own pool, and a Damascus request is redirected whenever the name yields an ID
    /// other than -1.
    /// </summary>
    private static void KeepVisualInOwnPool(ref int __0, Transform __1)
    {
        if (!__1) return;
        var visual = __1.GetComponent<ItemVisual>();
        if (!visual) return;
        int poolId = visual.GetItemIDFromName();
        if (IsDamascus(poolId) || (IsDamascus(__0) && poolId != -1)) __0 = poolId;
    }

    // One visual can carry multiple material slots, so only replace matching slots.
    private static void FinishNewInstance(Item __0, Transform __result)
    {
        // Only instances of the three armor IDs whose ItemVisual reports the same ID get the
        // finish.
        if (!__0 || !IsDamascus(__0.ItemID) || !__result) return;
        var visual = __result.GetComponent<ItemVisual>();
        if (!visual || visual.ItemID != __0.ItemID) return;
        int changed = ApplyFinish(visual.gameObject, armorFinish);
        // The rename happens only when at least one slot matched, so an unfinished visual keeps
        // its name and pool.
        if (changed == 0) log.LogWarning("Damascus instance has no Blue Sand material for " + __0.ItemID);
        else visual.name = __0.ItemID.ToString(CultureInfo.InvariantCulture) + (visual.IsSpecialVisual ? "_Damascus_e_v" : "_Damascus_v");
    }

    /// <summary>
    /// Returns how many material slots carry the finish: slots already holding all three finish
    /// textures count without being rebuilt. Only slots whose names start, ignoring case, with the
    /// donor or finish material name are replaced. A name such as "mat_cha_blueSandArmor
    /// (Instance)" therefore matches.
    /// </summary>
    private static int ApplyFinish(GameObject model, Finish finish)
    {
        int changed = 0;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            bool replaced = false;
            for (int index = 0; index < materials.Length; index++)
            {
                var material = materials[index];
                if (!material || !material.HasProperty(MainTex) || !material.HasProperty(GenTex) || !material.HasProperty(NormTex)) continue;
                if (material.GetTexture(MainTex) == finish.Albedo && material.GetTexture(GenTex) == finish.Surface && material.GetTexture(NormTex) == finish.Normal)
                {
                    changed++;
                    continue;
                }
                if (!material.name.StartsWith(finish.DonorMaterial, StringComparison.OrdinalIgnoreCase) && !material.name.StartsWith(finish.MaterialName, StringComparison.OrdinalIgnoreCase)) continue;

                // Copying creates a new material, so the donor material shared by other items
                // keeps its look.
                var replacement = new Material(material) { name = finish.MaterialName };
                replacement.SetTexture(MainTex, finish.Albedo);
                replacement.SetTexture(GenTex, finish.Surface);
                replacement.SetTexture(NormTex, finish.Normal);
                // Detail and emission paths are switched off, and the normal and spec-gloss
                // keywords enabled, so the shader uses the three new textures.
                if (replacement.HasProperty(EmissionTex)) replacement.SetTexture(EmissionTex, Texture2D.blackTexture);
                replacement.DisableKeyword("_DETAIL");
                replacement.DisableKeyword("_DETAIL_ALBEDO");
                replacement.DisableKeyword("_DETAIL_TEXTURED");
                replacement.DisableKeyword("_DETAIL_MASK");
                replacement.DisableKeyword("_SPEC_COLOR");
                replacement.EnableKeyword("_NORMALMAP");
                replacement.EnableKeyword("_SPECGLOSSMAP");
                replacement.SetFloat("_SpecBoost", .015f);
                replacement.SetFloat("_GlossMin", .035f);
                replacement.SetFloat("_SmoothMin", .035f);
                replacement.DisableKeyword("_EMISSION");
                replacement.DisableKeyword("_EMISSION_TEXTURED");
                materials[index] = replacement;
                replaced = true;
                changed++;
            }
            // The sharedMaterials getter returns a copy of the array, so edits only take effect
            // when it is assigned back.
            if (replaced) renderer.sharedMaterials = materials;
        }
        return changed;
    }

    // Replace the armor stats after SideLoader applies them.
    private static void ApplyArmorStats(Item __0)
    {
        if (!__0) return;
        int index = Array.IndexOf(ShopItems, __0.ItemID);
        if (index < 0 || index >= 3) return;
        var stats = __0.GetComponent<EquipmentStats>();
        if (!stats) return;
        GearSettings settings = DamascusCollection.Gear[__0.ItemID];
        settings.Apply(stats);
        __0.InitCachedInfos();
        log.LogInfo("Damascus item " + __0.ItemID + " Hot Weather Defense: " + stats.HeatProtection);
    }

    /// <summary>
    /// Returns a label only for the two listed holder UIDs in the Levant scene, and null for every
    /// other merchant. Callers use null as "not our blacksmith".
    /// </summary>
    private static string TargetBlacksmith(Merchant merchant)
    {
        if (!merchant || merchant.gameObject.scene.name != "Levant") return null;
        string holder = (string)merchant.HolderUID;
        if (holder != BlacksmithId && holder != TokugaNormalPriceId) return null;
        return "Tokuga";
    }

    // Existing NPC stock can retain its saved price, so enforce the configured normal price.
    private static void SetBlacksmithPrice(Item __instance, Character __0, Merchant __1, bool __2, ref int __result)
    {
        int id = __instance.ItemID;
        if (Array.IndexOf(ShopItems, id) < 0 || TargetBlacksmith(__1) == null) return;
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime && __instance.PreviousOwnerUID == (string)__0.UID) return;
        __result = DamascusCollection.Gear[id].Price;
    }

    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out string __state)
    {
        // The private refresh time is read before the call runs. The state holds a label only on a
        // master or offline client whose refresh time has been reached; otherwise it is null, and
        // AfterRestock does nothing.
        __state = !PhotonNetwork.isNonMasterClientInRoom && EnvironmentConditions.GameTime >= ___m_nextRefreshTime ? TargetBlacksmith(__instance.Merchant) : null;
    }

    /// <summary>
    /// Items pending destruction are ignored, so a just-sold copy doesn't count as stock.
    /// </summary>
    private static Item FindStock(MerchantPouch pouch, int id) => pouch.GetItemsFromID(id).Find(item => item && !item.IsPendingDestroy);

    private static Item EnsureStock(MerchantPouch pouch, int id)
    {
        var existing = FindStock(pouch, id);
        // Returns the existing copy, or null when no prefab exists for the ID.
        if (existing || !ResourcesPrefabManager.Instance.GetItemPrefab(id)) return existing;
        // Generates exactly one copy under the pouch, then searches again; the result is null if
        // nothing landed in the pouch.
        new SL_ItemDrop { DroppedItemID = id, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return FindStock(pouch, id);
    }

    private static void AfterRestock(MerchantPouch __instance, string __state)
    {
        if (__state == null) return;
        foreach (int id in ShopItems)
            if (EnsureStock(__instance, id)) log.LogInfo(__state + " restocked Damascus Armor item " + id + ".");
    }

    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        // Runs as a prefix when shopping starts. It acts only when the bool argument is true, a
        // character is present, and this client isn't a non-master in a room.
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom) return;
        string merchantKind = TargetBlacksmith(__instance);
        if (merchantKind == null) return;

        var pouch = __instance.MerchantPouch as MerchantPouch;
        var host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host) return;

        // Keyed by world host, scene and merchant, so another save host or another blacksmith is
        // seeded separately.
        string key = (string)host.UID + ":" + __instance.gameObject.scene.name + ":" + (string)__instance.HolderUID;
        if (seededInventoryKeys.Contains(key)) return;
        bool complete = true;
        foreach (int id in ShopItems)
        {
            var stock = EnsureStock(pouch, id);
            if (!stock)
            {
                complete = false;
                log.LogWarning(merchantKind + " did not receive Damascus Armor item " + id + ".");
                continue;
            }
            log.LogInfo(merchantKind + " shop confirmed " + stock.Name + " (" + id + ") at " + stock.GetBuyValue(__1, __instance, true) + " silver.");
        }
        // The key is stored only when all four items are present, so a partial seed is retried on
        // the next shop visit.
        if (complete)
        {
            seededInventoryKeys.Add(key);
            // The whole set is written back as one comma-joined string in the config entry, which
            // is how seeding state outlives the session.
            seededInventories.Value = string.Join(",", seededInventoryKeys);
        }
    }

    private sealed class Finish
    {
        public readonly string DonorMaterial, MaterialName;
        public readonly Texture2D Albedo, Surface, Normal;

        /// <summary>
        /// Texture resource names are built from the part, e.g. "Armor" loads ArmorAlbedo,
        /// ArmorSurface and ArmorNormal. A supplied sharedNormal skips loading the normal map.
        /// </summary>
        public Finish(string part, string donorMaterial, Texture2D sharedNormal = null)
        {
            DonorMaterial = donorMaterial;
            MaterialName = "mat_Damascus" + part;
            Albedo = LoadTexture(part + "Albedo", false);
            Surface = LoadTexture(part + "Surface", true);
            Normal = sharedNormal ?? LoadTexture(part + "Normal", true);
        }
    }
}
