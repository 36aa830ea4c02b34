// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Configs, Jotunn.Entities, Jotunn.Managers): the parts that
// the plug-in calls. Items are cloned from the game's prefabs in ObjectDB and added to the game's items; each keeps its
// recipe (its ItemConfig) for the host to read back from ItemManager.Instance.Items.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public sealed class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public sealed class RequirementConfig
    {
        /// <summary>
        /// amountPerLevel and recover are dropped here, unlike Jotunn, which keeps them for the
        /// recipe.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; }
        public int Amount { get; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(basePrefabName));
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData data = ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            data.m_shared = data.m_shared.Clone();
            data.m_dropPrefab = ItemPrefab;
            data.m_shared.m_name = itemConfig.Name;
            data.m_shared.m_description = itemConfig.Description;
            ItemConfig = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public sealed class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here, unlike Jotunn, which uses it to fix the effect's
        /// references.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            // Items enter ObjectDB at once here; Jotunn keeps them and adds them whenever the
            // game's ObjectDB is set up.
            if (ObjectDB.instance.GetItemPrefab(customItem.ItemPrefab.name)) return false;
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            Items[customItem.ItemPrefab.name] = customItem;
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (ObjectDB.instance.m_StatusEffects.Exists(effect => effect.name == customStatusEffect.StatusEffect.name)) return false;
            ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            return true;
        }
    }
}
