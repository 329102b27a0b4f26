/*
 * Checks how the plugin dresses item visuals: the Damascus textures go onto cloned and
 * instantiated visuals, while the prefabs they come from keep their own materials. The armor case
 * goes through ItemManager's instantiate and put-back calls to show that pooling follows the
 * armor's ID, not the donor's. Shield and pistol are finished once when cloned and again when a
 * VisualSlot positions an equipped visual, but only on a visual named after the item's own ID. The
 * sword case checks that mesh, material and icon are replaced on the clone and left alone on the
 * donor.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("world")]
public sealed class VisualTests
{
    /// <summary>
    /// Every material of every renderer in the hierarchy, flattened in renderer order, so index 0
    /// is the first renderer's first slot.
    /// </summary>
    private static Material[] Materials(GameObject visual) =>
        visual.GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials).ToArray();

    /// <summary>
    /// The name of the first material's _MainTex, or null when that slot has no texture.
    /// </summary>
    private static string Albedo(GameObject visual) => World.Texture(Materials(visual)[0], "_MainTex")?.name;

    [Fact]
    public void ArmorVisualsGetTheFinishOnTheBlueSandSlotAndGoBackToTheirOwnPool()
    {
        var armor = Host.Prefab(Host.ArmorId);
        var visual = ItemManager.Instance.InstantiateVisuals(armor);
        Assert.Equal("-847520_Damascus_v", visual.name);
        var slots = Materials(visual.gameObject);
        // All three textures land on the first slot only.
        Assert.Equal(new[] { "DamascusArmorAlbedo", "DamascusArmorSurface", "DamascusArmorNormal" },
            new[] { "_MainTex", "_GenTex", "_NormTex" }.Select(property => World.Texture(slots[0], property).name));
        // The second slot keeps its leather material, with no albedo set.
        Assert.Equal("mat_cha_leather", slots[1].name);
        Assert.Null(World.Texture(slots[1], "_MainTex"));
        // The armor's own visual prefab stays unfinished; only the instantiated copy is dressed.
        Assert.Null(Albedo(armor.VisualPrefab.gameObject));
        Assert.Equal("-847520_Damascus_e_v", ItemManager.Instance.InstantiateSpecialVisuals(armor).name);

        // Put back under the donor's ID, it lands in the armor's pool, not the donor's.
        ItemManager.Instance.Internal_PutBackVisual(Host.BlueSandArmorId, visual);
        // The donor's pool must not hand back the visual returned under the donor's ID.
        Assert.NotSame(visual, ItemManager.Instance.InstantiateVisuals(Host.Prefab(Host.BlueSandArmorId)));
        Assert.Same(visual, ItemManager.Instance.InstantiateVisuals(armor));
    }

    [Theory]
    [InlineData(Host.ShieldId, Host.HeaterShieldId, "DamascusShieldAlbedo", "mat_itm_shieldTurk_a")]
    [InlineData(Host.PistolId, Host.FlintlockId, "DamascusPistolAlbedo", "mat_itm_atlasPistolA_1")]
    public void ShieldAndPistolAreFinishedOnCloneAndOnEquip(int itemID, int donorID, string albedo, string material)
    {
        Assert.Equal(albedo, Albedo(Host.CloneVisuals(itemID, donorID)));
        // The donor's prefab visual keeps no Damascus albedo after the clone.
        Assert.Null(Albedo(Host.Prefab(donorID).VisualPrefab.gameObject));

        // AddComponent also runs the slot's Awake.
        var slot = new GameObject("Slot").AddComponent<VisualSlot>();
        // Both visuals share the donor's material; only the one named after the item's ID should
        // be finished.
        var own = Host.Visual(itemID + "_Equipped_v", "Part", material);
        var other = Host.Visual(donorID + "_Equipped_v", "Part", material);
        // Both are positioned for the item's prefab, so the name alone decides which one is
        // finished.
        foreach (var visual in new[] { own, other })
        {
            slot.CurrentVisual = visual.GetComponent<ItemVisual>();
            slot.PositionVisuals(Host.Prefab(itemID));
        }
        Assert.Equal(albedo, Albedo(own));
        Assert.Null(Albedo(other));
    }

    [Fact]
    public void SwordGetsItsOwnMeshMaterialAndIcon()
    {
        // Find looks only at direct children of the cloned visual.
        var blade = Host.CloneVisuals(Host.SwordId, Host.IronSwordId).transform.Find("SwordTest");
        var mesh = blade.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal("Elegant Sword", mesh.name);
        Assert.Equal(3, mesh.vertexCount);
        Assert.Equal("ElegantAlbedo", Albedo(blade.gameObject));
        // The donor prefab keeps its IronSword mesh after the clone.
        Assert.Equal("IronSword", Host.Prefab(Host.IronSwordId).VisualPrefab.Find("SwordTest").GetComponent<MeshFilter>().sharedMesh.name);

        // The item and the donor each get their own icon.
        Assert.Equal("ElegantIcon", ResourcesPrefabManager.Instance.GetItemIcon(Host.Prefab(Host.SwordId)).texture.name);
        Assert.Equal("IronSwordIcon", ResourcesPrefabManager.Instance.GetItemIcon(Host.Prefab(Host.IronSwordId)).texture.name);
    }
}
