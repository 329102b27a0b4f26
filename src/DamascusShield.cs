/*
 * Restyles and rebalances the custom shield item -847531 through Harmony patches registered in
 * Initialize. The visual patches replace matching materials on cloned and equipped models with
 * copies that use embedded albedo and surface textures. The stats patch rebuilds impact resistance
 * and the other gear values from prefab 2300140 plus the DamascusCollection entry. The merchant
 * patches set the buy price and keep one unit in stock at two specific merchants in the "Levant"
 * scene, and a config entry records which host and merchant pairs have already been seeded.
 * Initialize must run before any patch fires, because the patches read shieldFinish, seeded and
 * seededSaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

internal static class DamascusShield {
    private const string PluginId = "local.welvera.damascusshield";
    private const int ItemId = -847531;
    private const string VisualName = "-847531_DamascusShield_v";
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    /// <summary>
    /// Created in Initialize. Its field initializers decode both embedded textures, so a missing or
    /// undecodable resource fails there rather than during rendering.
    /// </summary>
    private static Finish shieldFinish;

    private sealed class Finish {
        public const string MaterialName = "DamascusShieldSteel";

        /// <summary>
        /// A material matches if it is already a replacement (named MaterialName) or its name
        /// begins with "mat_itm_shieldTurk". This lets ApplyFinish also recognise models it has
        /// already processed.
        /// </summary>
        public bool Matches(Material material) {
            return material.name == MaterialName ||
                material.name.StartsWith("mat_itm_shieldTurk", StringComparison.Ordinal);
        }

        /// <summary>
        /// Albedo is decoded with sRGB sampling and Surface with linear sampling, as set by
        /// LoadTexture's second argument.
        /// </summary>
        public readonly Texture2D Albedo = LoadTexture("Albedo", false);
        public readonly Texture2D Surface = LoadTexture("Surface", true);
    }
    private static ConfigEntry<string> seeded;
    /// <summary>
    /// Holds "hostUID:merchantUID" keys. seeded stores them as one comma-separated string, and
    /// splitting with RemoveEmptyEntries turns an empty stored value into an empty set.
    /// </summary>
    private static HashSet<string> seededSaves;

    internal static void Initialize(ConfigFile config, ManualLogSource logger) {
        shieldFinish = new Finish();
        seeded = config.Bind("Shop State", "ShieldSeededSaves", "",
            "Saves that received initial Damascus Shield shop stock.");
        seededSaves = new HashSet<string>(
            seeded.Value.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries));

        Harmony harmony = new Harmony(PluginId);
        // The SideLoader type and its CloneAndSetVisuals method are found by name through
        // reflection, and the postfix receives the source item, the source object and the returned
        // clone.
        Type visuals = AccessTools.TypeByName("SideLoader.CustomItemVisuals");
        MethodInfo clone = AccessTools.Method(visuals, "CloneAndSetVisuals");
        harmony.Patch(clone, postfix: Patch("RecolorClone"));
        harmony.Patch(AccessTools.Method(typeof(SL_MeleeWeapon), "ApplyToItem",
            new[] { typeof(Item) }), postfix: Patch("ApplyImpactResistance"));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals",
            new[] { typeof(Item) }), postfix: Patch("RecolorEquipped"));
        harmony.Patch(AccessTools.Method(typeof(Item), "GetBuyValue",
            new[] { typeof(Character), typeof(Merchant), typeof(bool) }), postfix: Patch("SetBuyPrice"));
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), "RefreshInventory",
            new[] { typeof(Dropable) }),
            prefix: Patch("BeforeRestock"), postfix: Patch("AfterRestock"));
        harmony.Patch(AccessTools.Method(typeof(Merchant), "OnReceiveConfirmStartShopping",
            new[] { typeof(bool), typeof(Character) }),
            prefix: Patch("SeedExistingStock"));
    }

    /// <summary>
    /// Priority.Last orders these patches after other patches on the same methods, so the prices,
    /// stats and materials written here are applied last.
    /// </summary>
    private static HarmonyMethod Patch(string name) {
        return new HarmonyMethod(typeof(DamascusShield), name) { priority = Priority.Last };
    }

    private static void RecolorClone(Item __0, GameObject __1, GameObject __result) {
        // Ignores other items and failed clones. It also skips the case where the result is the
        // input object itself, so only a fresh copy is renamed and recoloured.
        if (!__0 || __0.ItemID != ItemId || !__result || __result == __1) return;
        __result.name = VisualName;
        ApplyFinish(__result);
    }

    private static void RecolorEquipped(VisualSlot __instance, Item __0) {
        if (!__0 || __0.ItemID != ItemId) return;
        ItemVisual visual = __instance.CurrentVisual;
        // The slot's current visual must also report this item's ID, so a visual belonging to
        // another item is not repainted.
        if (visual && visual.GetItemIDFromName() == ItemId) ApplyFinish(visual.gameObject);
    }

    /// <summary>
    /// Runs after SideLoader applies a melee template to an item. For this shield, impact
    /// resistance becomes prefab 2300140's value plus ShieldResistanceBonus; for example, 10 plus a
    /// bonus of 5 gives 15. After that, gear.Apply and SetShieldDamage write the remaining values,
    /// and InitCachedInfos refreshes the item's cached values last.
    /// </summary>
    private static void ApplyImpactResistance(Item __0) {
        if (!__0 || __0.ItemID != ItemId) return;
        EquipmentStats target = __0.GetComponent<EquipmentStats>();
        Item heater = ResourcesPrefabManager.Instance.GetItemPrefab(2300140);
        EquipmentStats source = heater ? heater.GetComponent<EquipmentStats>() : null;
        // The ReferenceEquals check stops the stats from being written onto the donor prefab's own
        // component.
        if (!target || !source || ReferenceEquals(target, source)) return;
        new SL_EquipmentStats {
            Impact_Resistance = source.ImpactResistance + DamascusCollection.Gear[ItemId].ShieldResistanceBonus,
        }.ApplyToItem(target);
        var gear = DamascusCollection.Gear[ItemId];
        gear.Apply(target);
        GearSettings.SetShieldDamage(__0, heater, gear.Damage);
        __0.InitCachedInfos();
    }

    /// <summary>
    /// True only for a merchant in the scene named "Levant" whose HolderUID equals one of the two
    /// fixed UIDs.
    /// </summary>
    private static bool IsTokuga(Merchant merchant) {
        return merchant && merchant.gameObject.scene.name == "Levant" &&
            (merchant.HolderUID == (UID)"3Rx_R0XDLUmYaNWm66SVCQ" ||
             merchant.HolderUID == (UID)"EYhBqM653UGhDd5kcdMFXg");
    }

    private static void SetBuyPrice(Item __instance, Character __0, Merchant __1, bool __2,
        ref int __result) {
        if (__instance.ItemID != ItemId || !IsTokuga(__1)) return;
        // If __2 is false and the customer previously owned this item, the game's buyback price is
        // kept until RebuyLimitTime. Every other purchase gets the fixed collection price.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime &&
            __instance.PreviousOwnerUID == (string)__0.UID) return;
        __result = DamascusCollection.Gear[ItemId].Price;
    }

    /// <summary>
    /// Evaluates whether a restock is due against m_nextRefreshTime as it stands before the
    /// original method runs. It requires a master or offline client and the right merchant, and
    /// Harmony passes the result to AfterRestock through __state.
    /// </summary>
    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out bool __state) {
        __state = !PhotonNetwork.isNonMasterClientInRoom &&
            EnvironmentConditions.GameTime >= ___m_nextRefreshTime && IsTokuga(__instance.Merchant);
    }

    private static void AfterRestock(MerchantPouch __instance, bool __state) {
        if (__state) EnsureStock(__instance);
    }

    /// <summary>
    /// When shopping is confirmed (__0 true with a character present), stock is ensured once per
    /// "hostUID:merchantUID" key. The key is recorded only after EnsureStock returns true, so a
    /// failed attempt is retried on the next visit.
    /// </summary>
    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1) {
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom || !IsTokuga(__instance)) return;
        MerchantPouch pouch = __instance.MerchantPouch as MerchantPouch;
        Character host = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !host) return;
        string key = (string)host.UID + ":" + (string)__instance.HolderUID;
        if (seededSaves.Contains(key) || !EnsureStock(pouch)) return;
        seededSaves.Add(key);
        // Rewrites the whole set into the config entry each time a key is added.
        seeded.Value = string.Join(",", seededSaves);
    }

    /// <summary>
    /// Returns true at once if the pouch already holds a copy that is not pending destruction.
    /// Otherwise, if the prefab exists, it generates a single drop under the pouch and checks
    /// again. It returns false when the prefab is absent or no live copy appears.
    /// </summary>
    private static bool EnsureStock(MerchantPouch pouch) {
        bool stocked = pouch.GetItemsFromID(ItemId).Exists(item =>
            item && !item.IsPendingDestroy);
        if (stocked || !ResourcesPrefabManager.Instance.GetItemPrefab(ItemId)) return stocked;
        new SL_ItemDrop { DroppedItemID = ItemId, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return pouch.GetItemsFromID(ItemId).Exists(item => item && !item.IsPendingDestroy);
    }

    /// <summary>
    /// Starts from a 2x2 placeholder that LoadImage resizes to the decoded image, with mipmaps
    /// enabled. Passing true to LoadImage marks the texture non-readable, which frees its CPU-side
    /// copy after upload. The resource name is "DamascusShield." followed by the resource argument.
    /// </summary>
    private static Texture2D LoadTexture(string resource, bool linear) {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) {
            name = "DamascusShield" + resource,
            anisoLevel = 4,
        };
        using (var stream = typeof(DamascusShield).Assembly.GetManifestResourceStream(
            "DamascusShield." + resource))
        using (var bytes = new MemoryStream()) {
            stream.CopyTo(bytes);
            if (!texture.LoadImage(bytes.ToArray(), true)) throw new InvalidDataException(
                "Could not decode " + resource);
        }
        return texture;
    }

    /// <summary>
    /// Walks every renderer, including inactive ones. A material is handled only if it has all
    /// three texture properties and passes Matches. The return value counts every matched material,
    /// including those already finished. A material whose textures are already Albedo and Surface
    /// is skipped, so repeated calls do not keep allocating new materials.
    /// </summary>
    private static int ApplyFinish(GameObject model) {
        int matched = 0;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++) {
                Material source = materials[i];
                if (!source || !source.HasProperty(MainTex) || !source.HasProperty(GenTex) ||
                    !source.HasProperty(NormTex)) continue;
                if (!shieldFinish.Matches(source)) continue;
                matched++;
                if (source.GetTexture(MainTex) == shieldFinish.Albedo &&
                    source.GetTexture(GenTex) == shieldFinish.Surface) continue;
                Material replacement = new Material(source) {
                    name = Finish.MaterialName,
                };
                replacement.SetTexture(MainTex, shieldFinish.Albedo);
                replacement.SetTexture(GenTex, shieldFinish.Surface);
                // Disabling these keywords stops the copied material from using detail-map or
                // flat-specular shader variants on top of the new textures.
                replacement.DisableKeyword("_DETAIL");
                replacement.DisableKeyword("_DETAIL_ALBEDO");
                replacement.DisableKeyword("_DETAIL_TEXTURED");
                replacement.DisableKeyword("_SPEC_COLOR");
                // Emission is blanked with a black texture and switched off only when the shader
                // has an _EmissionTex property.
                if (replacement.HasProperty("_EmissionTex")) {
                    replacement.SetTexture("_EmissionTex", Texture2D.blackTexture);
                    replacement.DisableKeyword("_EMISSION");
                    replacement.DisableKeyword("_EMISSION_TEXTURED");
                }
                // _NormTex is not reassigned, so the copy keeps the source material's normal
                // texture.
                replacement.EnableKeyword("_NORMALMAP");
                replacement.EnableKeyword("_SPECGLOSSMAP");
                replacement.SetFloat("_SpecBoost", 0.015f);
                replacement.SetFloat("_GlossMin", 0.035f);
                replacement.SetFloat("_SmoothMin", 0.035f);
                materials[i] = replacement;
                changed = true;
            }
            // The sharedMaterials getter returns a copy of the array, so edits take effect only
            // when the array is assigned back.
            if (changed) renderer.sharedMaterials = materials;
        }
        return matched;
    }
}
