// Stand-in for the game's own classes: a plain game world with the members that the plug-in, the example and the
// tests call. What reaches the player (centre messages, pins added to or removed from the minimap) shows on the console.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    private static readonly List<Character> characters = new List<Character>();
    private float health = 25;

    public static List<Character> GetAllCharacters()
    {
        return characters;
    }

    public bool IsDead()
    {
        return health <= 0;
    }

    public void SetHealth(float health)
    {
        this.health = health;
    }

    protected void Awake()
    {
        characters.Add(this);
    }

    protected void OnDestroy()
    {
        characters.Remove(this);
    }
}

public sealed class Player : Character
{
    public static Player m_localPlayer;
    private readonly Inventory inventory = new Inventory();

    /// <summary>
    /// This and IsTeleporting always give false here, unlike the game, where they follow the
    /// player's state.
    /// </summary>
    public bool InCutscene()
    {
        return false;
    }

    public bool IsTeleporting()
    {
        return false;
    }

    public Inventory GetInventory()
    {
        return inventory;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("Message (" + type + "): " + msg);
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return items;
    }
}

public static class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public sealed class MonsterAI : MonoBehaviour
{
    public bool m_sleeping;

    public bool IsSleeping()
    {
        return m_sleeping;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public sealed class ZDO
{
    public int m_prefab;

    public int GetPrefab()
    {
        return m_prefab;
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// This hash is not the game's, so values computed here differ from the game's prefab hashes.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char character in text) hash = (hash ^ character) * 16777619;
        return unchecked((int)hash);
    }
}

public sealed class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    public enum PinType
    {
        Icon3 = 3
    }

    public sealed class PinData
    {
        public Vector3 m_pos;
        public Sprite m_icon;
        public Image m_iconElement;
    }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// type, save and isChecked are ignored and m_icon is left unset here, while the game picks the
    /// pin's icon from its type.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        GameObject icon = new GameObject("Pin " + name);
        icon.transform.SetParent(transform, false);
        PinData pin = new PinData { m_pos = pos, m_iconElement = icon.AddComponent<Image>() };
        m_pins.Add(pin);
        Console.WriteLine("Pin added at " + pos);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (!m_pins.Remove(pin)) return;
        Destroy(pin.m_iconElement.gameObject);
        Console.WriteLine("Pin removed at " + pin.m_pos);
    }
}

public static class Heightmap
{
    /// <summary>
    /// Always reports height 0 and success here, while the game samples the terrain at the
    /// position.
    /// </summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0;
        return true;
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public enum ItemType
        {
            Material = 1,
            Utility = 18
        }

        public sealed class SharedData
        {
            public string m_name, m_description;
            public ItemType m_itemType;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1;
            public bool m_useDurability;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;

            internal SharedData Clone()
            {
                return (SharedData)MemberwiseClone();
            }
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name, m_tooltip;
    public Sprite m_icon;
    public float m_ttl;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }
}
