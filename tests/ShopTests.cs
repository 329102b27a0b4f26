/*
 * Checks the prices and stock that the plugin gives the six items of Host.DamascusIds at merchants
 * built by Host.CreateMerchant from a scene name and a merchant ID. Each test sets the static
 * EnvironmentConditions.GameTime, and one sets the static PhotonNetwork.isNonMasterClientInRoom,
 * before acting, so the order of steps within a test matters. The "world" collection shares one
 * World with the other test classes, and xUnit runs a collection's tests one at a time, so this
 * static state is not raced. Stock is counted per item ID, and seeding is read back from the
 * settings file through World.Setting.
 */
using System;
using System.Linq;
using Xunit;

[Collection("world")]
public sealed class ShopTests
{
    /// <summary>
    /// Expected buy price for each ID of Host.DamascusIds, paired by index; 800 is the BuyPrice
    /// that World.Settings gives the Damascus Pistol.
    /// </summary>
    private static readonly int[] Prices = { 1000, 500, 500, 500, 1500, 800 };
    private readonly World world;

    public ShopTests(World world) => this.world = world;

    /// <summary>
    /// A fresh 32-hex-digit UID each call, so no seeding record or rebuy owner from another test
    /// can match it.
    /// </summary>
    private static Character NewSave() => Host.CreatePlayer("Save" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Counts in Host.DamascusIds order, so they compare directly with six-element arrays such as
    /// new int[6], which is six zeros.
    /// </summary>
    private static int[] Stock(Merchant merchant) => Host.DamascusIds.Select(id => Host.Stock(merchant, id)).ToArray();

    [Fact]
    public void TokugaSellsAtTheConfiguredPricesExceptARebuy()
    {
        var player = NewSave();
        var tokuga = Host.CreateMerchant("Levant", Host.TokugaId);
        var tokugaNormalPrice = Host.CreateMerchant("Levant", Host.TokugaNormalPriceId);
        // A merchant with another ID in the same scene, and Tokuga's ID in another scene, are the
        // controls: both must charge the game's item.Value.
        var elsewhere = Host.CreateMerchant("Levant", "OtherMerchant0000000000");
        var otherScene = Host.CreateMerchant("Berg", Host.TokugaId);
        // The clock sits between the two rebuy limits set below, 400 and 510, so one is still
        // ahead of it and the other has passed.
        EnvironmentConditions.GameTime = 500;
        for (int index = 0; index < Host.DamascusIds.Length; index++)
        {
            var item = ItemManager.Instance.GenerateItem(Host.DamascusIds[index], null);
            Assert.Equal(Prices[index], item.GetBuyValue(player, tokuga, false));
            Assert.Equal(Prices[index], item.GetBuyValue(player, tokugaNormalPrice, false));
            Assert.Equal(item.Value, item.GetBuyValue(player, elsewhere, false));
            Assert.Equal(item.Value, item.GetBuyValue(player, otherScene, false));

            // Sold here by this player: the game's price until the rebuy limit.
            item.PreviousOwnerUID = (string)player.UID;
            // 510 is after the game time of 500, so the seller pays item.Value; with true as the
            // last argument, or for another save, the configured price still holds.
            item.RebuyLimitTime = 510;
            Assert.Equal(item.Value, item.GetBuyValue(player, tokuga, false));
            Assert.Equal(Prices[index], item.GetBuyValue(player, tokuga, true));
            Assert.Equal(Prices[index], item.GetBuyValue(NewSave(), tokuga, false));
            // 400 is before 500, so the rebuy window has closed and the configured price comes
            // back.
            item.RebuyLimitTime = 400;
            Assert.Equal(Prices[index], item.GetBuyValue(player, tokuga, false));
        }
    }

    [Fact]
    public void ADueRefreshRestocksTokugaOnTheHostOnly()
    {
        EnvironmentConditions.GameTime = 1000;
        var tokuga = Host.CreateMerchant("Levant", Host.TokugaId);
        var elsewhere = Host.CreateMerchant("Levant", "OtherMerchant0000000000");
        Host.RefreshInventory(tokuga);
        Host.RefreshInventory(elsewhere);
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 1 }, Stock(tokuga));
        // A merchant with another ID in the same scene gets nothing from the refresh.
        Assert.Equal(new int[6], Stock(elsewhere));

        // Bought, then a refresh that is not yet due.
        tokuga.MerchantPouch.GetItemsFromID(Host.SwordId)[0].transform.SetParent(null);
        // GameTime has not moved, so this refresh is not due and the bought sword is not replaced.
        Host.RefreshInventory(tokuga);
        Assert.Equal(0, Host.Stock(tokuga, Host.SwordId));

        var client = Host.CreateMerchant("Levant", Host.TokugaNormalPriceId);
        // Makes this process a non-master client; finally restores host mode even when an assert
        // or call throws, so later tests in the collection still run as the host.
        PhotonNetwork.isNonMasterClientInRoom = true;
        try
        {
            Host.RefreshInventory(client);
            client.OnReceiveConfirmStartShopping(true, NewSave());
        }
        finally
        {
            PhotonNetwork.isNonMasterClientInRoom = false;
        }
        Assert.Equal(new int[6], Stock(client));
    }

    [Fact]
    public void FirstStockComesOncePerSaveAndIsRecorded()
    {
        var player = NewSave();
        var tokuga = Host.CreateMerchant("Levant", Host.TokugaId);
        // With false, no first stock is given.
        tokuga.OnReceiveConfirmStartShopping(false, player);
        Assert.Equal(new int[6], Stock(tokuga));

        tokuga.OnReceiveConfirmStartShopping(true, player);
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 1 }, Stock(tokuga));
        string save = (string)player.UID;
        // SeededStock holds comma-separated "save:scene:merchantID" entries, while the shield and
        // pistol records drop the scene.
        Assert.Contains(save + ":Levant:" + Host.TokugaId, world.Setting("Blacksmiths", "SeededStock").Split(','));
        Assert.Contains(save + ":" + Host.TokugaId, world.Setting("Shop State", "ShieldSeededSaves").Split(','));
        Assert.Contains(save + ":" + Host.TokugaId, world.Setting("Shop State", "PistolSeededSaves").Split(','));

        // Moving every item to the player empties the pouch, so the next start shows whether the
        // first stock comes again for the same save.
        foreach (int itemID in Host.DamascusIds) tokuga.MerchantPouch.GetItemsFromID(itemID)[0].transform.SetParent(player.transform);
        tokuga.OnReceiveConfirmStartShopping(true, player);
        Assert.Equal(new int[6], Stock(tokuga));
    }
}
