// Stand-in for the game's own classes, which can't be had here: only the members that the plugin
// and the example call. Items, their stats and visual pools, merchants with their pouches and
// prices work plainly; the methods that the plugin patches are never inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID;
    public string Name;
    /// <summary>The game's own price.</summary>
    public int Value;
    public bool IsPendingDestroy;
    public double RebuyLimitTime;
    public string PreviousOwnerUID;
    public Transform VisualPrefab, SpecialVisualPrefab;
    public Sprite ItemIcon;

    /// <summary>The game caches what its menus show; no menu is here.</summary>
    public void InitCachedInfos() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetBuyValue(Character player, Merchant merchant, bool ignoreRebuy) => Value;
}

public class Armor : Item { }

public class Weapon : Item
{
    public float GetBaseDamageOfType(DamageType.Types type) =>
        GetComponent<WeaponStats>().BaseDamage.Where(damage => damage.Type == type).Sum(damage => damage.Damage);
}

public class MeleeWeapon : Weapon { }

public class ProjectileWeapon : Weapon { }

public class EquipmentStats : MonoBehaviour
{
    public float RawWeight;
    public int MaxDurability;
    public float HeatProtection, ColdProtection, DamageProtection, BarrierProtection, ImpactResistance;
}

public class WeaponStats : EquipmentStats
{
    public DamageList BaseDamage;
    public AttackData[] Attacks;
    public float Impact, AttackSpeed;

    public class AttackData
    {
        public List<float> Damage;
        public float Knockback, StamCost, AttackSpeed;
    }
}

public class DamageType
{
    public enum Types { Physical, Ethereal }

    public DamageType(Types type, float damage)
    {
        Type = type;
        Damage = damage;
    }

    public Types Type;
    public float Damage;
}

public class DamageList : IEnumerable<DamageType>
{
    private readonly List<DamageType> damages = new List<DamageType>();

    public int Count => damages.Count;
    public DamageType this[int index] => damages[index];
    public float TotalDamage => damages.Sum(damage => damage.Damage);

    public void Add(DamageType damage) => damages.Add(damage);

    public DamageList Clone() => this * 1f;

    /// <summary>A new list with every damage scaled.</summary>
    public static DamageList operator *(DamageList list, float factor)
    {
        var result = new DamageList();
        foreach (var damage in list) result.Add(new DamageType(damage.Type, damage.Damage * factor));
        return result;
    }

    public IEnumerator<DamageType> GetEnumerator() => damages.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ItemVisual : MonoBehaviour
{
    public int ItemID;
    public bool IsSpecialVisual;

    /// <summary>The ID that begins the name, as in "-847520_Damascus_v"; -1 when there is none.</summary>
    public int GetItemIDFromName()
    {
        var match = Regex.Match(name, @"^-?\d+");
        return match.Success && int.TryParse(match.Value, out int id) ? id : -1;
    }
}

/// <summary>Makes item visuals and keeps those put back in a pool per item ID.</summary>
public class ItemManager
{
    public static readonly ItemManager Instance = new ItemManager();
    private readonly Dictionary<int, Stack<Transform>> visuals = new Dictionary<int, Stack<Transform>>();
    private readonly Dictionary<int, Stack<Transform>> specialVisuals = new Dictionary<int, Stack<Transform>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform InstantiateVisuals(Item item) => TakeVisual(visuals, item, item.VisualPrefab, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform InstantiateSpecialVisuals(Item item) => TakeVisual(specialVisuals, item, item.SpecialVisualPrefab, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Internal_PutBackVisual(int itemID, Transform visual) => PutBack(visuals, itemID, visual);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Internal_PutBackSpecialVisual(int itemID, Transform visual) => PutBack(specialVisuals, itemID, visual);

    /// <summary>A copy of the item's prefab, put into the container.</summary>
    public Item GenerateItem(int itemID, Transform container)
    {
        var item = Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(itemID).gameObject).GetComponent<Item>();
        item.transform.SetParent(container);
        return item;
    }

    /// <summary>A visual from the pool of the item's ID, else a new copy of the prefab.</summary>
    private static Transform TakeVisual(Dictionary<int, Stack<Transform>> pools, Item item, Transform prefab, bool special)
    {
        var visual = pools.TryGetValue(item.ItemID, out var pool) && pool.Count > 0 ? pool.Pop() : Object.Instantiate(prefab.gameObject).transform;
        var itemVisual = visual.GetComponent<ItemVisual>();
        itemVisual.ItemID = item.ItemID;
        itemVisual.IsSpecialVisual = special;
        return visual;
    }

    private static void PutBack(Dictionary<int, Stack<Transform>> pools, int itemID, Transform visual)
    {
        visual.SetParent(null);
        if (!pools.TryGetValue(itemID, out var pool)) pools.Add(itemID, pool = new Stack<Transform>());
        pool.Push(visual);
    }
}

public class VisualSlot : MonoBehaviour
{
    public ItemVisual CurrentVisual;

    /// <summary>Puts the current visual on the slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionVisuals(Item item) => CurrentVisual.transform.SetParent(transform);
}

public struct UID
{
    private readonly string value;

    private UID(string value) => this.value = value;

    public static explicit operator UID(string value) => new UID(value);
    public static explicit operator string(UID uid) => uid.value;
    public static bool operator ==(UID left, UID right) => left.value == right.value;
    public static bool operator !=(UID left, UID right) => !(left == right);
    public override bool Equals(object other) => other is UID uid && uid == this;
    public override int GetHashCode() => value?.GetHashCode() ?? 0;
}

public class Character : MonoBehaviour
{
    public UID UID;
}

public class CharacterManager
{
    public static readonly CharacterManager Instance = new CharacterManager();
    /// <summary>The character whose world this is: the player, offline.</summary>
    public Character WorldHost;

    public Character GetWorldHostCharacter() => WorldHost;
}

public class Merchant : MonoBehaviour
{
    public UID HolderUID;
    public MerchantPouch MerchantPouch;

    /// <summary>The shop opens for the character; the game's menu is not here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveConfirmStartShopping(bool confirmed, Character character) { }
}

/// <summary>A merchant's stock: the items are the children of its transform.</summary>
public class MerchantPouch : MonoBehaviour
{
    private const double RefreshHours = 168;
    public Merchant Merchant;
    private double m_nextRefreshTime;

    public List<Item> GetItemsFromID(int itemID) =>
        transform.Cast<Transform>().Select(child => child.GetComponent<Item>()).Where(item => item && item.ItemID == itemID).ToList();

    /// <summary>When due, the stock is made anew from the drop table and the next refresh set ahead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInventory(Dropable dropable)
    {
        if (EnvironmentConditions.GameTime < m_nextRefreshTime) return;
        foreach (Transform stock in transform) stock.SetParent(null);
        dropable.GenerateContents(transform);
        m_nextRefreshTime = EnvironmentConditions.GameTime + RefreshHours;
    }
}

/// <summary>A drop table: one copy of each of its items.</summary>
public class Dropable : MonoBehaviour
{
    public int[] ItemIDs = new int[0];

    public void GenerateContents(Transform container)
    {
        foreach (int itemID in ItemIDs) ItemManager.Instance.GenerateItem(itemID, container);
    }
}

public class ResourcesPrefabManager
{
    public static readonly ResourcesPrefabManager Instance = new ResourcesPrefabManager();
    private readonly Dictionary<int, Item> prefabs = new Dictionary<int, Item>();

    public void AddItemPrefab(Item prefab) => prefabs[prefab.ItemID] = prefab;

    public Item GetItemPrefab(int itemID) => prefabs.TryGetValue(itemID, out var prefab) ? prefab : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetItemIcon(Item item) => item.ItemIcon;
}

public static class EnvironmentConditions
{
    /// <summary>In hours.</summary>
    public static double GameTime;
}

public static class PhotonNetwork
{
    public static bool isNonMasterClientInRoom;
}
