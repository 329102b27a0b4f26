/*
 * Patches the game through Harmony so one custom pistol gets its own textures, damage derived from
 * a donor weapon, a fixed price and guaranteed stock at two merchants in the Levant scene.
 * Initialize must run first, because it builds the shared texture set, loads the saved seeding
 * record and installs every patch. Visual patches route cloned or equipped pistol models into
 * ApplyFinish, which swaps matching materials for textured copies. Shop patches use IsTokuga to
 * pick the merchants and EnsureStock to add one pistol on first visit and after each game restock;
 * the visit's per-save key is written back to config.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

/// <summary>
/// Damascus Pistol.
///
/// Gives the pistol visuals a custom finish, scales its damage from a donor
/// weapon, and sets its price and stock at the Levant merchants.
/// </summary>
internal static class DamascusPistol
{
    private const string PluginId = "local.welvera.damascuspistol";
    private const int ItemId = -847530;
    private const string VisualName = "-847530_DamascusPistol_v";
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    /// <summary>
    /// Built once in Initialize and read by ApplyFinish, so no visual patch may run before it is
    /// assigned.
    /// </summary>
    private static Finish pistolFinish;

    private sealed class Finish
    {
        public const string MaterialName = "DamascusPistolSteelAndEbony";

        /// <summary>
        /// Field initializers run inside the constructor, so a missing or undecodable resource
        /// makes Initialize throw before any patch is installed.
        /// </summary>
        public readonly Texture2D Albedo = LoadTexture("Albedo", false);
        public readonly Texture2D Surface = LoadTexture("Surface", true);
        public readonly Texture2D Normal = LoadTexture("Normal", true);
        /// <summary>
        /// A material matches if it already carries the finish name or comes from the pistol atlas,
        /// so recoloring an already finished model still counts its materials.
        /// </summary>
        public bool Matches(Material material)
        {
            return material.name == MaterialName ||
                material.name.StartsWith("mat_itm_atlasPistolA", StringComparison.Ordinal);
        }
    }

    private static ConfigEntry<string> seeded;
    /// <summary>
    /// Holds "worldHostUID:holderUID" keys loaded from the comma-joined config value;
    /// RemoveEmptyEntries turns an empty setting into an empty set.
    /// </summary>
    private static HashSet<string> seededSaves;

    internal static void Initialize(ConfigFile config, ManualLogSource logger)
    {
        pistolFinish = new Finish();
        seeded = config.Bind(
            "Shop State",
            "PistolSeededSaves",
            "",
            "Saves that received initial Damascus Pistol shop stock.");
        seededSaves = new HashSet<string>(
            seeded.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        var harmony = new Harmony(PluginId);

        // Recolor after SideLoader has cloned the pistol visuals. Patching
        // the common clone path also covers a re-acquired or fresh-login pistol.
        var clone = AccessTools.Method(
            AccessTools.TypeByName("SideLoader.CustomItemVisuals"),
            "CloneAndSetVisuals");
        harmony.Patch(clone, postfix: Patch(nameof(RecolorClone)));
        harmony.Patch(
            AccessTools.Method(typeof(SL_ProjectileWeapon), "ApplyToItem", new[] { typeof(Item) }),
            postfix: Patch(nameof(ApplyDamage)));
        harmony.Patch(
            AccessTools.Method(typeof(VisualSlot), "PositionVisuals", new[] { typeof(Item) }),
            postfix: Patch(nameof(RecolorEquipped)));
        harmony.Patch(
            AccessTools.Method(typeof(Item), "GetBuyValue", new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: Patch(nameof(SetBuyPrice)));
        harmony.Patch(
            AccessTools.Method(typeof(MerchantPouch), "RefreshInventory", new[] { typeof(Dropable) }),
            prefix: Patch(nameof(BeforeRestock)),
            postfix: Patch(nameof(AfterRestock)));
        harmony.Patch(
            AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping", new[] { typeof(bool), typeof(Character) }),
            prefix: Patch(nameof(SeedExistingStock)));
    }

    /// <summary>
    /// Priority.Last runs each patch after other patches on the same method, so the price this
    /// postfix writes replaces earlier postfix results.
    /// </summary>
    private static HarmonyMethod Patch(string name)
    {
        return new HarmonyMethod(typeof(DamascusPistol), name)
        {
            priority = Priority.Last,
        };
    }

    private static void RecolorClone(
        Item __0,
        GameObject __1,
        GameObject __result)
    {
        // When the clone call hands back its own source object, nothing was cloned, and recoloring
        // it would alter that source instead of a copy.
        if (!__0 || __0.ItemID != ItemId ||
            !__result || __result == __1)
        {
            return;
        }

        __result.name = VisualName;
        ApplyFinish(__result);
    }

    private static void RecolorEquipped(VisualSlot __instance, Item __0)
    {
        if (!__0 || __0.ItemID != ItemId)
        {
            return;
        }

        var visual = __instance.CurrentVisual;
        // Checks the item ID parsed from the visual's name as well, so a slot still showing
        // another item's visual is left unchanged.
        if (visual && visual.GetItemIDFromName() == ItemId)
        {
            ApplyFinish(visual.gameObject);
        }
    }

    private static void ApplyDamage(Item __0)
    {
        var weapon = __0 as ProjectileWeapon;
        if (!weapon || weapon.ItemID != ItemId)
        {
            return;
        }

        var stats = weapon.GetComponent<WeaponStats>();
        var donor = ResourcesPrefabManager.Instance.GetItemPrefab(5110100);
        var donorStats = donor ? donor.GetComponent<WeaponStats>() : null;
        // Skips scaling when the donor's stats are this weapon's own or its damage is not one
        // positive physical entry, since the ratio below assumes a single physical base.
        if (!stats || !donorStats || ReferenceEquals(stats, donorStats) ||
            donorStats.BaseDamage == null ||
            donorStats.BaseDamage.Count != 1 ||
            donorStats.BaseDamage[0].Type != DamageType.Types.Physical ||
            donorStats.BaseDamage.TotalDamage <= 0f ||
            donorStats.Attacks == null)
        {
            return;
        }

        float original = donorStats.BaseDamage.TotalDamage;
        var settings = DamascusCollection.Gear[ItemId];
        // Negative Damage means "donor plus bonus". Example: donor total 40, Damage -1,
        // PistolBonus 5 gives 45 / 40 = 1.125; Damage 50 gives 50 / 40 = 1.25.
        float multiplier = (settings.Damage < 0f ?
            original + settings.PistolBonus :
            settings.Damage) / original;
        // Clone copies only the array; each scaled entry gets a new AttackData, so the donor's
        // attack objects keep their values while skipped entries remain shared.
        var attacks = (WeaponStats.AttackData[])donorStats.Attacks.Clone();
        for (int i = 0; i < attacks.Length; i++)
        {
            var attack = attacks[i];
            if (attack?.Damage == null || attack.Damage.Count == 0 || attack.Damage[0] < 0f)
            {
                continue;
            }

            var damage = new List<float>(attack.Damage);
            damage[0] *= multiplier;
            attacks[i] = new WeaponStats.AttackData
            {
                Damage = damage,
                Knockback = attack.Knockback,
                StamCost = attack.StamCost,
                AttackSpeed = attack.AttackSpeed,
            };
        }

        stats.BaseDamage = donorStats.BaseDamage.Clone() * multiplier;
        stats.Attacks = attacks;
        settings.Apply(stats);
        // Called last so cached values are rebuilt from the stats and settings just applied.
        weapon.InitCachedInfos();
    }

    private static Texture2D LoadTexture(string resource, bool linear)
    {
        // The 2x2 size is a placeholder that LoadImage replaces; linear is true for surface and
        // normal data and false for the sRGB albedo.
        var texture = new Texture2D(
            2,
            2,
            TextureFormat.RGBA32,
            true,
            linear)
        {
            name = "DamascusPistol" + resource,
            anisoLevel = 4,
        };

        using (var stream = typeof(DamascusPistol).Assembly.GetManifestResourceStream(
            "DamascusPistol." + resource))
        using (var png = new MemoryStream())
        {
            stream.CopyTo(png);
            // Passing true marks the texture non-readable, which drops its CPU-side copy after
            // upload.
            if (!ImageConversion.LoadImage(texture, png.ToArray(), true))
            {
                throw new InvalidDataException("Could not decode " + resource);
            }
        }

        return texture;
    }

    private static bool IsTokuga(Merchant merchant)
    {
        return merchant
            && merchant.gameObject.scene.name == "Levant"
            && (merchant.HolderUID == (UID)"3Rx_R0XDLUmYaNWm66SVCQ" ||
                merchant.HolderUID == (UID)"EYhBqM653UGhDd5kcdMFXg");
    }

    private static void SetBuyPrice(
        Item __instance,
        Character __0,
        Merchant __1,
        bool __2,
        ref int __result)
    {
        // Keeps the game's price when the item is not this pistol, the merchant does not match, or
        // the buying character is its previous owner within the rebuy window with the flag false.
        if (__instance.ItemID != ItemId || !IsTokuga(__1) ||
            (!__2 && __0 &&
             EnvironmentConditions.GameTime < __instance.RebuyLimitTime &&
             __instance.PreviousOwnerUID == (string)__0.UID))
        {
            return;
        }
        __result = DamascusCollection.Gear[ItemId].Price;
    }

    private static void BeforeRestock(
        MerchantPouch __instance,
        double ___m_nextRefreshTime,
        out bool __state)
    {
        // Evaluated in the prefix, where the refresh time still holds its pre-refresh value, so
        // the postfix knows whether a real restock ran; non-master clients never add stock.
        __state = !PhotonNetwork.isNonMasterClientInRoom &&
            EnvironmentConditions.GameTime >= ___m_nextRefreshTime &&
            IsTokuga(__instance.Merchant);
    }

    private static void AfterRestock(MerchantPouch __instance, bool __state)
    {
        if (__state)
        {
            EnsureStock(__instance);
        }
    }

    /// <summary>
    /// Add the pistol once, immediately before the dealer's first stock is
    /// displayed. The game's between-stock rule controls every later restock.
    /// </summary>
    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        // Only the master client seeds, and only when the flag is true and a character is present.
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom || !IsTokuga(__instance))
        {
            return;
        }
        var pouch = __instance.MerchantPouch as MerchantPouch;
        var world = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !world)
        {
            return;
        }

        // World-host UID + merchant holder UID identifies the save while
        // the visiting character/party stays free to change.
        var key = (string)world.UID + ":" + (string)__instance.HolderUID;
        // The key is recorded only after stock is confirmed, so a failed attempt is retried on the
        // next visit, while a recorded key never seeds that merchant again.
        if (!seededSaves.Contains(key) && EnsureStock(pouch))
        {
            seededSaves.Add(key);
            // The whole set is rewritten each time, so the config value always mirrors
            // seededSaves.
            seeded.Value = string.Join(",", seededSaves);
        }
    }

    private static bool EnsureStock(MerchantPouch pouch)
    {
        // Items pending destruction do not count, so a pistol just sold or removed does not block
        // a new one.
        Predicate<Item> live = item => item && !item.IsPendingDestroy;
        if (pouch.GetItemsFromID(ItemId).Exists(live))
        {
            return true;
        }

        var item = ResourcesPrefabManager.Instance.GetItemPrefab(ItemId);
        if (!item)
        {
            // Returns false without dropping anything when the pistol prefab is not registered.
            return false;
        }

        new SL_ItemDrop
        {
            DroppedItemID = ItemId,
            MinQty = 1,
            MaxQty = 1,
        }.GenerateDrop(pouch.transform);
        // Re-checks rather than returning true, so the caller learns whether the drop actually
        // produced a live pistol in the pouch.
        return pouch.GetItemsFromID(ItemId).Exists(live);
    }

    private static int ApplyFinish(GameObject model)
    {
        int changed = 0;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials returns an array copy, so edits only take effect when assigned back
            // below.
            var materials = renderer.sharedMaterials;
            bool replaced = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var old = materials[i];
                if (!old || !old.HasProperty(MainTex) ||
                    !old.HasProperty(GenTex) || !old.HasProperty(NormTex))
                {
                    continue;
                }

                if (!pistolFinish.Matches(old))
                {
                    continue;
                }
                changed++;
                // A material already holding all three textures is counted but not rebuilt, so
                // repeated clone and equip calls do not keep creating new materials.
                if (old.GetTexture(MainTex) == pistolFinish.Albedo &&
                    old.GetTexture(GenTex) == pistolFinish.Surface &&
                    old.GetTexture(NormTex) == pistolFinish.Normal)
                {
                    continue;
                }

                var finish = new Material(old)
                {
                    name = Finish.MaterialName,
                };
                finish.SetTexture(MainTex, pistolFinish.Albedo);
                finish.SetTexture(GenTex, pistolFinish.Surface);
                finish.SetTexture(NormTex, pistolFinish.Normal);

                // Detail, specular color and emission keywords are turned off so only the three
                // new maps shape the surface.
                finish.DisableKeyword("_DETAIL");
                finish.DisableKeyword("_DETAIL_ALBEDO");
                finish.DisableKeyword("_DETAIL_TEXTURED");
                finish.DisableKeyword("_SPEC_COLOR");
                if (finish.HasProperty("_EmissionTex"))
                {
                    finish.SetTexture("_EmissionTex", Texture2D.blackTexture);
                    finish.DisableKeyword("_EMISSION");
                    finish.DisableKeyword("_EMISSION_TEXTURED");
                }
                finish.EnableKeyword("_NORMALMAP");
                finish.EnableKeyword("_SPECGLOSSMAP");
                finish.SetFloat("_SpecBoost", 0.015f);
                finish.SetFloat("_GlossMin", 0.035f);
                finish.SetFloat("_SmoothMin", 0.035f);
                materials[i] = finish;
                replaced = true;
            }

            if (replaced)
            {
                renderer.sharedMaterials = materials;
            }
        }

        return changed;
    }
}
