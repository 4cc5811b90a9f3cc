/*
 * Checks that the 004_ForgeDeMesCouilles plug-in, once items are registered, rewrites the
 * requirements of a recipe whose item has several quality levels and leaves a single-quality
 * recipe alone. The test puts two recipes and a null entry into ObjectDB, raises the registration
 * event twice, then reads the changed requirement fields, the upgrade item's chances and the
 * game's GetAmount results.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class ForgeDeMesCouillesTests
{
    /// <summary>
    /// Every test item starts with a 0.5 break chance and a 0.2 upgrade chance, so the later
    /// asserts on 0 and 1 show the plug-in overwrote them.
    /// </summary>
    static ItemDrop Item(string name, int maxQuality = 1)
    {
        ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new() { m_name = name, m_maxQuality = maxQuality, m_breakChance = 0.5f, m_upgradeChance = 0.2f };
        return drop;
    }

    [Fact]
    public void UpgradeRecipesCostHalfOnceAndAlwaysUpgrade()
    {
        Start.Plugin("004_ForgeDeMesCouilles");
        Piece.Requirement upgrade = new() { m_resItem = Item("Core"), m_amount = 5, m_amountPerLevel = 3, m_upgraderResource = true };
        Piece.Requirement wood = new() { m_resItem = Item("Wood"), m_amount = 10, m_amountPerLevel = 1 };
        Piece.Requirement plain = new() { m_resItem = Item("Stone"), m_amount = 7, m_amountPerLevel = 4 };
        Recipe sword = ScriptableObject.CreateInstance<Recipe>();
        sword.m_item = Item("Sword", maxQuality: 4);
        sword.m_resources = [upgrade, wood];
        Recipe wall = ScriptableObject.CreateInstance<Recipe>();
        wall.m_item = Item("Wall");
        wall.m_resources = [plain];
        // The null between the recipes checks that an empty recipe slot does not stop the
        // registration handler.
        Start.Spawn<ObjectDB>(db => db.m_recipes.AddRange([sword, null, wall]));

        ItemManager.RaiseItemsRegistered();
        // Base amounts are halved and rounded up: 5 becomes 3 (from 2.5) and wood's 10 becomes 5.
        // Wood's per-level 1 is kept, the upgrader's 3 reads 4, and the wall's stone keeps its 7.
        Assert.Equal(3, upgrade.m_amount);
        Assert.Equal(4, upgrade.m_amountPerLevel);
        Assert.Equal(5, wood.m_amount);
        Assert.Equal(1, wood.m_amountPerLevel);
        Assert.Equal(0f, upgrade.m_resItem.m_itemData.m_shared.m_breakChance);
        Assert.Equal(1f, upgrade.m_resItem.m_itemData.m_shared.m_upgradeChance);
        Assert.Equal(7, plain.m_amount);

        // Once only: a second registration halves nothing again.
        ItemManager.RaiseItemsRegistered();
        Assert.Equal(3, upgrade.m_amount);
        Assert.Equal(5, wood.m_amount);

        // plain.GetAmount(3) = 8 matches (3 − 1) × 4 per level, while level 1 returns the base 7.
        Assert.Equal(1, upgrade.GetAmount(3));
        Assert.Equal(2, upgrade.GetAmount(6));
        Assert.Equal(8, plain.GetAmount(3));
        Assert.Equal(7, plain.GetAmount(1));
    }
}
