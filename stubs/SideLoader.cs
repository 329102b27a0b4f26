// Stand-in for SideLoader, the mod that makes custom items from templates, which can't be had
// here: only the members that the plugin and the example call. Templates set the item's stats,
// drops land in their container, visuals are cloned; the methods that the plugin patches are
// never inlined.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SideLoader
{
    public class SL_EquipmentStats
    {
        public float? RawWeight;
        public int? MaxDurability;
        public float? Heat_Protection, Cold_Protection, Damage_Protection, BarrierProtection, Impact_Resistance;

        /// <summary>Sets every stat that is not null.</summary>
        public void ApplyToItem(EquipmentStats stats)
        {
            stats.RawWeight = RawWeight ?? stats.RawWeight;
            stats.MaxDurability = MaxDurability ?? stats.MaxDurability;
            stats.HeatProtection = Heat_Protection ?? stats.HeatProtection;
            stats.ColdProtection = Cold_Protection ?? stats.ColdProtection;
            stats.DamageProtection = Damage_Protection ?? stats.DamageProtection;
            stats.BarrierProtection = BarrierProtection ?? stats.BarrierProtection;
            stats.ImpactResistance = Impact_Resistance ?? stats.ImpactResistance;
        }
    }

    /// <summary>An item template: applied to the item that SideLoader made from it.</summary>
    public abstract class SL_Item
    {
        public SL_EquipmentStats StatsHolder;

        public virtual void ApplyToItem(Item item) => StatsHolder?.ApplyToItem(item.GetComponent<EquipmentStats>());
    }

    public class SL_Armor : SL_Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyToItem(Item item) => base.ApplyToItem(item);
    }

    public class SL_MeleeWeapon : SL_Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyToItem(Item item) => base.ApplyToItem(item);
    }

    public class SL_ProjectileWeapon : SL_Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyToItem(Item item) => base.ApplyToItem(item);
    }

    public class SL_ItemDrop
    {
        private static readonly Random Random = new Random();
        public int DroppedItemID, MinQty, MaxQty;

        /// <summary>Between MinQty and MaxQty copies of the item's prefab, put into the container.</summary>
        public void GenerateDrop(Transform container)
        {
            for (int count = Random.Next(MinQty, MaxQty + 1); count > 0; count--)
                ItemManager.Instance.GenerateItem(DroppedItemID, container);
        }
    }

    public static class CustomItemVisuals
    {
        /// <summary>Clones the visual and makes the clone the item's visual prefab.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CloneAndSetVisuals(Item item, GameObject origVisuals)
        {
            var clone = UnityEngine.Object.Instantiate(origVisuals);
            item.VisualPrefab = clone.transform;
            return clone;
        }
    }
}
