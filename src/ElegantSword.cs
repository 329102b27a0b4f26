/*
 * Replaces the mesh, material, icon and damage of the custom sword -847510 through Harmony
 * postfixes registered in Initialize. Initialize loads an embedded mesh, three textures and an
 * icon sprite that the patches reuse. The clone and equip patches swap the "SwordTest" child's
 * mesh and material for the loaded mesh and one shared material, which is built from the first
 * matching longsword material. The damage patch scales the Iron Sword's (2000010) base and
 * per-attack damage to the DamascusCollection value and adds ethereal damage. Initialize must run
 * first, because every patch reads its static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

internal static class ElegantSword {
    private const int ItemId = -847510;
    private const int IronSwordId = 2000010;
    private static Mesh sword;
    private static ManualLogSource log;
    private static Texture2D albedo, surface, normal;
    /// <summary>
    /// Built on the first successful Apply and then shared by every sword model.
    /// </summary>
    private static Material finish;
    private static Sprite icon;

    internal static void Initialize(ConfigFile config, ManualLogSource logger) {
        log = logger;
        sword = ReadMesh();
        albedo = ReadTexture("ElegantAlbedo", false, true);
        surface = ReadTexture("ElegantSurface", true, true);
        normal = ReadTexture("ElegantNormal", true, true);
        // The icon is loaded in sRGB without mipmaps and turned into a sprite with a centred pivot
        // at 100 pixels per unit.
        Texture2D iconTexture = ReadTexture("ElegantIcon", false, false);
        icon = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height),
            new Vector2(.5f, .5f), 100f);
        var harmony = new Harmony("ralnelin.elegantsword");
        Type visuals = AccessTools.TypeByName("SideLoader.CustomItemVisuals");
        harmony.Patch(AccessTools.Method(visuals, "CloneAndSetVisuals"),
            postfix: Hook("AfterClone"));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals",
            new[] { typeof(Item) }), postfix: Hook("AfterEquip"));
        harmony.Patch(AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemIcon",
            new[] { typeof(Item) }), postfix: Hook("UseIcon"));
        harmony.Patch(AccessTools.Method(typeof(SL_MeleeWeapon), "ApplyToItem", new[] { typeof(Item) }),
            postfix: Hook("ApplyBladeDamage"));
        logger.LogInfo("Elegant Sword mesh and icon ready (" + ItemId + ").");
    }

    private static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(ElegantSword), name) { priority = Priority.Last }; }
    private static void AfterClone(Item __0, GameObject __1, GameObject __result) {
        if (!__0 || __0.ItemID != ItemId || !__result || __result == __1) return;
        __result.name = ItemId + "_ElegantSword_v"; Apply(__result);
    }

    private static void AfterEquip(VisualSlot __instance, Item __0) {
        if (!__0 || __0.ItemID != ItemId) return;
        ItemVisual current = __instance.CurrentVisual;
        if (current && current.GetItemIDFromName() == ItemId) Apply(current.gameObject);
    }

    private static void UseIcon(Item __0, ref Sprite __result) {
        if (__0 && __0.ItemID == ItemId) __result = icon;
    }

    private static void Apply(GameObject model) {
        // Returns early once the mesh is already swapped. The material is built only from a source
        // whose name begins with "mat_itm_longsword" (case-insensitive); otherwise nothing
        // changes, and finish stays null so a later model can try again.
        Transform blade = model.transform.Find("SwordTest");
        if (!blade) { log.LogWarning("Elegant Sword: donor SwordTest mesh not found on " + model.name); return; }
        MeshFilter filter = blade.GetComponent<MeshFilter>();
        MeshRenderer renderer = blade.GetComponent<MeshRenderer>();
        if (!filter || !renderer || filter.sharedMesh == sword) return;
        if (!finish) {
            Material source = renderer.sharedMaterial;
            if (!source || !source.name.StartsWith("mat_itm_longsword", StringComparison.OrdinalIgnoreCase)) return;
            finish = new Material(source) { name = "Elegant Damascus, brass and mahogany" };
            finish.SetTexture("_MainTex", albedo);
            finish.SetTexture("_GenTex", surface);
            finish.SetTexture("_NormTex", normal);
            foreach (string keyword in new[] { "_DETAIL", "_DETAIL_ALBEDO", "_DETAIL_MASK", "_DETAIL_MULX2",
                "_DETAIL_TEXTURED", "_SPEC_COLOR" }) finish.DisableKeyword(keyword);
            finish.EnableKeyword("_NORMALMAP"); finish.EnableKeyword("_SPECGLOSSMAP");
            finish.SetFloat("_SpecBoost", 0.015f); finish.SetFloat("_GlossMin", 0.035f);
            // Unlike the other floats, _SmoothMin is set only when the shader has that property.
            if (finish.HasProperty("_SmoothMin")) finish.SetFloat("_SmoothMin", 0.035f);
        }
        // The rotation is assigned rather than added to, so repeated calls do not accumulate it.
        blade.localRotation = Quaternion.Euler(0f, -90f, 0f);
        filter.sharedMesh = sword;
        // All material slots are replaced by one material, which matches the single submesh that
        // ReadMesh creates.
        renderer.sharedMaterials = new[] { finish };
        log.LogInfo("Elegant Sword custom visual bound: " + model.name + "; " + sword.vertexCount +
            " vertices; private Damascus material.");
    }

    /// <summary>
    /// anisoLevel is 4 when mipmaps are enabled and 1 otherwise. The resource name is
    /// "ElegantSword." followed by name.
    /// </summary>
    private static Texture2D ReadTexture(string name, bool linear, bool mipmaps) {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear) {
            name = name, anisoLevel = mipmaps ? 4 : 1,
        };
        using (Stream stream = typeof(ElegantSword).Assembly.GetManifestResourceStream(
            "ElegantSword." + name)) using (MemoryStream memory = new MemoryStream()) {
            stream.CopyTo(memory);
            if (!texture.LoadImage(memory.ToArray(), true)) throw new InvalidDataException(
                "Could not load " + name);
        }
        return texture;
    }

    /// <summary>
    /// The layout is an Int32 count followed by count records of eight floats each (position 3,
    /// normal 3, uv 2), which is 32 bytes per record; count 3 therefore requires a stream of
    /// exactly 100 bytes. count must be a positive multiple of 3 no greater than 65535. Indices run
    /// 0, 1, 2 and so on, so every three records form their own triangle with no shared vertices.
    /// Tangents are recalculated after normals and uv have been set.
    /// </summary>
    private static Mesh ReadMesh() {
        using (BinaryReader reader = new BinaryReader(typeof(ElegantSword).Assembly
            .GetManifestResourceStream("ElegantSword.ElegantMesh"))) {
            int count = reader.ReadInt32();
            if (count <= 0 || count > 65535 || count % 3 != 0 || reader.BaseStream.Length != 4 + 32 * count)
                throw new InvalidDataException("Unexpected Elegant Sword mesh layout.");
            Vector3[] vertices = new Vector3[count], normals = new Vector3[count];
            Vector2[] uv = new Vector2[count]; int[] triangles = new int[count];
            for (int i = 0; i < count; i++) {
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle()); triangles[i] = i;
            }
            Mesh mesh = new Mesh { name = "Elegant Sword", vertices = vertices, normals = normals, uv = uv };
            mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); mesh.RecalculateTangents(); return mesh;
        }
    }

    /// <summary>
    /// The scale is gear.Damage divided by the Iron Sword's total base damage. For example, a total
    /// of 20 and gear.Damage of 30 give a scale of 1.5: the base list is cloned, multiplied by 1.5,
    /// and then gets gear.Ethereal added as ethereal damage.
    /// </summary>
    private static void ApplyBladeDamage(Item __0) {
        Weapon weapon = __0 as Weapon;
        if (!weapon || weapon.ItemID != ItemId) return;
        WeaponStats stats = weapon.GetComponent<WeaponStats>();
        Item ironPrefab = ResourcesPrefabManager.Instance.GetItemPrefab(IronSwordId);
        WeaponStats ironStats = ironPrefab ? ironPrefab.GetComponent<WeaponStats>() : null;
        // Requiring TotalDamage above zero keeps the division below from dividing by zero.
        if (!stats || !ironStats || ironStats.BaseDamage == null || ironStats.BaseDamage.TotalDamage <= 0f ||
            ironStats.Attacks == null) { log.LogWarning("Could not find the Iron Sword damage data for Elegant Sword."); return; }
        float ironPhysical = ironStats.BaseDamage.TotalDamage;
        var gear = DamascusCollection.Gear[ItemId];
        float scale = gear.Damage / ironPhysical;
        DamageList blade = ironStats.BaseDamage.Clone() * scale;
        blade.Add(new DamageType(DamageType.Types.Ethereal, gear.Ethereal));
        stats.BaseDamage = blade;
        // Cloning the array is shallow, so the loop builds a new AttackData and a new list for
        // each entry, and the donor's attacks are not modified.
        WeaponStats.AttackData[] attacks = (WeaponStats.AttackData[])ironStats.Attacks.Clone();
        for (int a = 0; a < attacks.Length; a++) {
            WeaponStats.AttackData attack = attacks[a];
            if (attack == null || attack.Damage == null || attack.Damage.Count == 0) continue;
            var damage = new List<float>(attack.Damage);
            // Non-negative entries are scaled, and negative entries are kept unchanged.
            for (int i = 0; i < damage.Count; i++) if (damage[i] >= 0f) damage[i] = damage[i] * scale;
            float basePhysical = attack.Damage[0];
            // The appended ethereal entry follows the first entry's share of the donor total. For
            // example, a first entry of 26, an Ethereal value of 10 and a donor total of 20 give
            // 13, while a negative first entry is copied as it is.
            damage.Add(basePhysical < 0f ? basePhysical : gear.Ethereal * basePhysical / ironPhysical);
            attacks[a] = new WeaponStats.AttackData {
                Damage = damage, Knockback = attack.Knockback,
                StamCost = attack.StamCost, AttackSpeed = attack.AttackSpeed,
            };
        }
        stats.Attacks = attacks;
        // gear.Apply runs after the damage values are written, and InitCachedInfos refreshes the
        // cached values last.
        gear.Apply(stats);
        weapon.InitCachedInfos();
        log.LogInfo("Elegant Sword native attack entries: " + attacks.Length + "; donor arrays unchanged: " +
            !ReferenceEquals(stats.Attacks, ironStats.Attacks));
        log.LogInfo("Elegant Sword base damage: " +
            weapon.GetBaseDamageOfType(DamageType.Types.Physical) + " physical + " +
            weapon.GetBaseDamageOfType(DamageType.Types.Ethereal) + " ethereal. Impact: " +
            stats.Impact + ". Attack speed: " + stats.AttackSpeed + ".");
    }
}
