// The start: plays the hosts' part for the plugin and prints what came of each job.
// dotnet run --project example -- <config folder>
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        // The first argument is the settings folder; without one, a folder named "config" under
        // the working directory is used.
        var plugin = Host.StartPlugin(args.Length > 0 ? args[0] : "config");
        Console.WriteLine("Settings file: " + Path.GetFullPath(plugin.Config.ConfigFilePath));

        Console.WriteLine("\n== Stats (jobs 2-5) ==");
        Host.CreateItems();
        // Prints the six custom items and then the three donors; Blue Sand Armor is not printed.
        foreach (int itemID in Host.DamascusIds.Concat(Host.DonorIds)) PrintStats(Host.Prefab(itemID));

        Console.WriteLine("\n== Visuals (jobs 6-8) ==");
        var armor = Host.Prefab(Host.ArmorId);
        var visual = ItemManager.Instance.InstantiateVisuals(armor);
        PrintVisual("Armor visual", visual.gameObject);
        PrintVisual("Armor special visual", ItemManager.Instance.InstantiateSpecialVisuals(armor).gameObject);
        // The visual is put back under the donor's ID, while the next InstantiateVisuals call asks
        // for the armor's own ID. The comparison therefore prints True only if a visual pooled
        // under 3100250 comes out again for item -847520.
        ItemManager.Instance.Internal_PutBackVisual(Host.BlueSandArmorId, visual);
        Console.WriteLine("Put back under " + Host.BlueSandArmorId + "; the next armor visual is the same one, from pool " + Host.ArmorId + ": " +
            (ItemManager.Instance.InstantiateVisuals(armor) == visual));
        var slot = new GameObject("Slot").AddComponent<VisualSlot>();
        // Each custom item gets a clone of its donor's visual, which becomes its VisualPrefab. The
        // clone is printed before and after PositionVisuals parents it to the slot, so any change
        // made on equipping shows.
        foreach (var (itemID, donorID) in new[] { (Host.ShieldId, Host.HeaterShieldId), (Host.PistolId, Host.FlintlockId), (Host.SwordId, Host.IronSwordId) })
        {
            var clone = Host.CloneVisuals(itemID, donorID);
            PrintVisual("Cloned", clone);
            slot.CurrentVisual = clone.GetComponent<ItemVisual>();
            slot.PositionVisuals(Host.Prefab(itemID));
            PrintVisual("Equipped", clone);
        }
        // Reads the Elegant Sword's visual after the loop replaced it with a clone of the Iron
        // Sword visual. That clone includes the SwordTest child and its mesh.
        var mesh = Host.Prefab(Host.SwordId).VisualPrefab.Find("SwordTest").GetComponent<MeshFilter>().sharedMesh;
        Console.WriteLine("SwordTest mesh: " + mesh.name + ", " + mesh.vertexCount + " vertices");
        foreach (int itemID in new[] { Host.SwordId, Host.IronSwordId })
        {
            // The Elegant Sword and the Iron Sword share one sprite reference unless something
            // changes the icon lookup.
            var icon = ResourcesPrefabManager.Instance.GetItemIcon(Host.Prefab(itemID));
            Console.WriteLine(Host.Prefab(itemID).Name + " icon: " + icon.name + " " + icon.rect.width + "x" + icon.rect.height);
        }

        Console.WriteLine("\n== Tokuga's shop (jobs 9-11) ==");
        // Game time is in hours; it is set so the refresh below can be timed from a known start.
        EnvironmentConditions.GameTime = 100;
        var player = Host.CreatePlayer("SaveOneHost");
        var tokuga = Host.CreateMerchant("Levant", Host.TokugaId);
        var elsewhere = Host.CreateMerchant("Berg", "BergBlacksmith00000000");
        tokuga.OnReceiveConfirmStartShopping(true, player);
        foreach (Transform stock in tokuga.MerchantPouch.transform)
        {
            var item = stock.GetComponent<Item>();
            // The same item and player are priced at both merchants, so any difference between the
            // two prices comes from the merchant alone.
            Console.WriteLine(item.Name + " (" + item.ItemID + "): " + item.GetBuyValue(player, tokuga, false) + " silver at Tokuga, " +
                item.GetBuyValue(player, elsewhere, false) + " at the other merchant");
        }
        var bought = tokuga.MerchantPouch.GetItemsFromID(Host.SwordId).FirstOrDefault();
        // An empty result gives null, which tests false as a Unity object.
        if (!bought) Console.WriteLine("No Elegant Sword in stock: this save got its first stock in an earlier run");
        else
        {
            // Buying is imitated by moving the item under the player, which removes it from the
            // pouch's children and so from Stock.
            bought.transform.SetParent(player.transform);
            tokuga.OnReceiveConfirmStartShopping(true, player);
            Console.WriteLine("Bought the Elegant Sword and shopped again: " + Host.Stock(tokuga, Host.SwordId) + " in stock");
        }
        // Game time becomes 300 hours, which is past the 168 hours set by the last refresh of each
        // pouch, so both stocks are rebuilt.
        EnvironmentConditions.GameTime += 200;
        Host.RefreshInventory(tokuga);
        Host.RefreshInventory(elsewhere);
        Console.WriteLine("After the refresh, Tokuga has " + string.Join(", ", Host.DamascusIds.Select(id => Host.Prefab(id).Name + " " + Host.Stock(tokuga, id))) +
            "; the other merchant " + Host.DamascusIds.Sum(id => Host.Stock(elsewhere, id)) + " of them");
        // Throws ArgumentOutOfRangeException if Tokuga has no Elegant Sword after the refresh.
        var sold = tokuga.MerchantPouch.GetItemsFromID(Host.SwordId)[0];
        sold.PreviousOwnerUID = (string)player.UID;
        // The rebuy window ends 24 hours after the current time of 300, at 324.
        sold.RebuyLimitTime = EnvironmentConditions.GameTime + 24;
        Console.WriteLine("An Elegant Sword that the player sold here: rebuy price " + sold.GetBuyValue(player, tokuga, false) + " silver");
        Console.WriteLine("Seeded saves in the settings file: " +
            string.Join("; ", File.ReadAllLines(plugin.Config.ConfigFilePath).Where(line => line.Contains("Seeded"))));
    }

    private static void PrintStats(Item item)
    {
        // For weapons this finds WeaponStats, which the is check below uses to add damage and
        // attacks. An item without stats would throw here.
        var stats = item.GetComponent<EquipmentStats>();
        string line = item.Name + " (" + item.ItemID + "): weight " + stats.RawWeight + ", durability " + stats.MaxDurability + ", hot " + stats.HeatProtection +
            ", cold " + stats.ColdProtection + ", protection " + stats.DamageProtection + ", barrier " + stats.BarrierProtection + ", impact resistance " + stats.ImpactResistance;
        if (stats is WeaponStats weapon)
            line += "; damage " + string.Join(" + ", weapon.BaseDamage.Select(damage => damage.Damage + " " + damage.Type)) +
                "; attacks " + string.Join(" | ", weapon.Attacks.Select(attack => string.Join("/", attack.Damage)));
        Console.WriteLine(line);
    }

    private static void PrintVisual(string what, GameObject visual)
    {
        Console.WriteLine(what + " " + visual.name + ":");
        // The true argument also includes renderers on inactive children.
        foreach (var material in visual.GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials))
            Console.WriteLine("  " + material.name + ": " + string.Join(", ", new[] { "_MainTex", "_GenTex", "_NormTex" }
                .Select(property => property + " " + (material.GetTexture(Shader.PropertyToID(property))?.name ?? "none"))));
    }
}
