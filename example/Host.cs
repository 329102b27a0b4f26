/*
 * Builds the game-side world that the plugin and the example run in. It points the settings folder
 * at a path before adding the plugin component, then registers donor prefabs with stats and
 * hand-made visual objects. Next it clones those donors under negative custom IDs and applies
 * SideLoader stat templates to the clones. Last, it makes a world-host player and merchants whose
 * pouches are filled from a drop table of donor IDs. Every item is registered with the
 * ResourcesPrefabManager singleton by ItemID, so CreateItems must run before Prefab, CloneVisuals
 * or CreateMerchant are used with these IDs.
 */
using System.Linq;
using BepInEx;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The hosts' part, shared by the start and the tests: BepInEx starts the plugin, the game has its
/// donor items, visuals and merchants, and SideLoader makes the six items from its templates.
/// </summary>
public static class Host
{
    public const int ArmorId = -847520, HelmetId = -847521, BootsId = -847522, ShieldId = -847531, SwordId = -847510, PistolId = -847530;
    public const int IronSwordId = 2000010, FlintlockId = 5110100, HeaterShieldId = 2300140, BlueSandArmorId = 3100250;
    public const string TokugaId = "3Rx_R0XDLUmYaNWm66SVCQ", TokugaNormalPriceId = "EYhBqM653UGhDd5kcdMFXg";
    /// <summary>
    /// The order matters: CreateItems treats indices 0 to 2 as armor, helmet and boots, matching
    /// its array of names.
    /// </summary>
    public static readonly int[] DamascusIds = { ArmorId, HelmetId, BootsId, ShieldId, SwordId, PistolId };
    /// <summary>
    /// The drop table of every merchant made by CreateMerchant, so a fresh pouch holds one copy of
    /// each of these three donors and no Blue Sand Armor.
    /// </summary>
    public static readonly int[] DonorIds = { IronSwordId, FlintlockId, HeaterShieldId };
    public static readonly Shader Shader = new Shader("Custom/Main Set", "_MainTex", "_GenTex", "_NormTex", "_EmissionTex");

    /// <summary>BepInEx's part: the settings folder, then the plugin added to its manager object.</summary>
    public static DamascusCollection StartPlugin(string configFolder)
    {
        // Must come before AddComponent: the plugin base constructor combines Paths.ConfigPath
        // with the plugin GUID to find its settings file, and Path.Combine throws on a null path.
        Paths.ConfigPath = configFolder;
        return new GameObject("BepInEx_Manager").AddComponent<DamascusCollection>();
    }

    /// <summary>
    /// Gives null for an ID that was never registered.
    /// </summary>
    public static Item Prefab(int itemID) => ResourcesPrefabManager.Instance.GetItemPrefab(itemID);

    /// <summary>The game's donors, then SideLoader's six items cloned from them and their templates applied.</summary>
    public static void CreateItems()
    {
        // The donor armor gets a plain EquipmentStats whose stats are all zero, so the armor
        // clones start from zero and take every stat from their template.
        var armor = Donor<Armor>(BlueSandArmorId, "Blue Sand Armor", 300);
        armor.gameObject.AddComponent<EquipmentStats>();
        armor.VisualPrefab = Visual("3100250_BlueSandArmor_v", "Body", "mat_cha_blueSandArmor_a", "mat_cha_leather").transform;
        armor.SpecialVisualPrefab = Visual("3100250_BlueSandArmor_e_v", "Body", "mat_cha_blueSandArmor_a").transform;
        var sword = Weapon(Donor<MeleeWeapon>(IronSwordId, "Iron Sword", 50), 25f, "2000010_IronSword_v", "SwordTest", "mat_itm_longsword_a");
        // Find succeeds because Visual named the child "SwordTest"; the mesh gives the sword
        // visual 24 vertices for Program to report.
        sword.VisualPrefab.Find("SwordTest").gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "IronSword", vertices = new Vector3[24] };
        // A 48 by 48 sprite pivoted at its centre at 100 pixels per unit; the Elegant Sword clone
        // is instantiated from this prefab, so it starts with the same icon.
        sword.ItemIcon = Sprite.Create(new Texture2D(48, 48, TextureFormat.RGBA32, false, false) { name = "IronSwordIcon" }, new Rect(0, 0, 48, 48), new Vector2(.5f, .5f), 100f);
        // The returned flintlock is not kept; Prefab(FlintlockId) gives the same registered object
        // later.
        Weapon(Donor<ProjectileWeapon>(FlintlockId, "Flintlock Pistol", 120), 40f, "5110100_FlintlockPistol_v", "Pistol", "mat_itm_atlasPistolA_1");
        var heater = Weapon(Donor<MeleeWeapon>(HeaterShieldId, "Heater Shield", 80), 20f, "2300140_HeaterShield_v", "Shield", "mat_itm_shieldTurk_a");
        // GetComponent<EquipmentStats> finds the WeaponStats that Weapon added, since WeaponStats
        // derives from it; the shield templates leave impact resistance unset, so the Damascus
        // Shield keeps this 12.
        heater.GetComponent<EquipmentStats>().ImpactResistance = 12f;

        for (int piece = 0; piece < 3; piece++)
        {
            // The body piece gets full stats and helmet and boots half: the helmet, for example,
            // gets weight 4.5, heat and cold 3, protection 7, barrier 2 and impact resistance 6,
            // while durability stays 450 for every piece.
            float share = piece == 0 ? 1f : .5f;
            new SL_Armor
            {
                StatsHolder = new SL_EquipmentStats { RawWeight = 9 * share, MaxDurability = 450, Heat_Protection = 6 * share, Cold_Protection = 6 * share, Damage_Protection = 14 * share, BarrierProtection = 4 * share, Impact_Resistance = 12 * share }
            }.ApplyToItem(Custom(DamascusIds[piece], new[] { "Damascus Armor", "Damascus Helmet", "Damascus Boots" }[piece], 600, armor));
        }
        // One template for three items; ApplyToItem only reads it. It sets only weight and
        // durability, so damage, attacks and impact come from the cloned donor.
        var template = new SL_EquipmentStats { RawWeight = 5, MaxDurability = 300 };
        new SL_MeleeWeapon { StatsHolder = template }.ApplyToItem(Custom(ShieldId, "Damascus Shield", 250, heater));
        new SL_MeleeWeapon { StatsHolder = template }.ApplyToItem(Custom(SwordId, "Elegant Sword", 900, sword));
        new SL_ProjectileWeapon { StatsHolder = template }.ApplyToItem(Custom(PistolId, "Damascus Pistol", 400, Prefab(FlintlockId)));
    }

    /// <summary>SideLoader's part: clones the game's visual as the custom item's own.</summary>
    public static GameObject CloneVisuals(int itemID, int donorID) =>
        CustomItemVisuals.CloneAndSetVisuals(Prefab(itemID), Prefab(donorID).VisualPrefab.gameObject);

    /// <summary>A visual: an ItemVisual with one child whose renderer holds a material of each name.</summary>
    public static GameObject Visual(string name, string child, params string[] materials)
    {
        // The name begins with the donor's ID, which ItemVisual.GetItemIDFromName reads back
        // (3100250 here).
        var visual = new GameObject(name);
        visual.AddComponent<ItemVisual>();
        var part = new GameObject(child);
        part.transform.SetParent(visual.transform);
        // One material per name, in the given order, all on the shared Shader.
        part.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(material => new Material(Shader) { name = material }).ToArray();
        return visual;
    }

    public static Character CreatePlayer(string uid)
    {
        var player = new GameObject("Player").AddComponent<Character>();
        player.UID = (UID)uid;
        // Makes this player the character returned by GetWorldHostCharacter.
        CharacterManager.Instance.WorldHost = player;
        return player;
    }

    /// <summary>A merchant in the scene, with a pouch holding the stock its drop table gives.</summary>
    public static Merchant CreateMerchant(string scene, string holderUID)
    {
        SceneManager.LoadScene(scene);
        var merchant = new GameObject("Merchant").AddComponent<Merchant>();
        merchant.HolderUID = (UID)holderUID;
        merchant.MerchantPouch = new GameObject("MerchantPouch").AddComponent<MerchantPouch>();
        // The pouch links back to its merchant.
        merchant.MerchantPouch.Merchant = merchant;
        // The drop table sits on the merchant's own object, where RefreshInventory looks for it;
        // GenerateContents puts a copy of each donor prefab under the pouch.
        var dropable = merchant.gameObject.AddComponent<Dropable>();
        dropable.ItemIDs = DonorIds;
        dropable.GenerateContents(merchant.MerchantPouch.transform);
        return merchant;
    }

    /// <summary>
    /// Refreshes only when game time has reached the pouch's next refresh time. That time starts at
    /// zero, so the first call with a non-negative time always rebuilds the stock.
    /// </summary>
    public static void RefreshInventory(Merchant merchant) => merchant.MerchantPouch.RefreshInventory(merchant.GetComponent<Dropable>());

    /// <summary>
    /// Counts only items that are direct children of the pouch.
    /// </summary>
    public static int Stock(Merchant merchant, int itemID) => merchant.MerchantPouch.GetItemsFromID(itemID).Count;

    private static T Donor<T>(int itemID, string name, int value) where T : Item, new()
    {
        var item = new GameObject(name).AddComponent<T>();
        item.ItemID = itemID;
        item.Name = name;
        item.Value = value;
        // Registering an ID again replaces the earlier prefab.
        ResourcesPrefabManager.Instance.AddItemPrefab(item);
        return item;
    }

    /// <summary>Physical base damage, three attacks and the visual.</summary>
    private static Item Weapon(Item weapon, float damage, string visual, string child, string material)
    {
        var stats = weapon.gameObject.AddComponent<WeaponStats>();
        stats.BaseDamage = new DamageList { new DamageType(DamageType.Types.Physical, damage) };
        // Each attack scales damage, knockback and stamina by its share: the 25-damage sword gives
        // damage 25, 32.5 and 37.5, knockback 20, 26 and 30, and stamina cost 6, 7.8 and 9.
        stats.Attacks = new[] { 1f, 1.3f, 1.5f }.Select(share => new WeaponStats.AttackData
        {
            Damage = new System.Collections.Generic.List<float> { damage * share }, Knockback = 20 * share, StamCost = 6 * share, AttackSpeed = 1f
        }).ToArray();
        stats.Impact = 18f;
        stats.AttackSpeed = 1f;
        weapon.VisualPrefab = Visual(visual, child, material).transform;
        return weapon;
    }

    /// <summary>SideLoader's part: a clone of the donor under the new ID, registered as a prefab.</summary>
    private static Item Custom(int itemID, string name, int value, Item donor)
    {
        // The clone copies the donor's components and their values. Its visual and icon fields
        // still point at the donor's objects, since those are not part of the cloned hierarchy.
        var item = Object.Instantiate(donor.gameObject).GetComponent<Item>();
        // Sets both the GameObject name and the item's display name.
        item.name = item.Name = name;
        item.ItemID = itemID;
        item.Value = value;
        // The donor stays registered under its own ID next to the clone.
        ResourcesPrefabManager.Instance.AddItemPrefab(item);
        return item;
    }
}
