// The start: plays the BepInEx loader's and the game's part on the stand-ins in stubs/ and runs the plug-in on a world
// file, printing what the player sees and hears. dotnet run --project example -- <world file> [seconds] [loaded plug-in GUID ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AbominationSensor;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// args[0] is the world file, args[1] the run length in seconds (40 when absent), and each
    /// later argument the GUID of another loaded plug-in.
    /// </summary>
    public static void Main(string[] args)
    {
        // Load runs first, so the plug-in's constructor and Awake see Chainloader.PluginInfos
        // filled but no ObjectDB yet.
        GameObject loader = Load(args.Skip(2));
        Prefabs();
        // Raised only after Prefabs, so handlers that build CustomItems find their base prefabs in
        // ObjectDB.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        foreach (CustomItem item in ItemManager.Instance.Items.Values)
        {
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            ItemConfig config = item.ItemConfig;
            Console.WriteLine("Item " + item.ItemPrefab.name + " (" + shared.m_name + "): " + config.CraftingStation + " level " + config.MinStationLevel + " from " + string.Join(", ", config.Requirements.Select(requirement => requirement.Item + " x" + requirement.Amount)) + "; stack " + shared.m_maxStackSize + ", weight " + shared.m_weight + ", " + shared.m_itemType);
        }
        foreach (MeshFilter filter in ObjectDB.instance.GetItemPrefab(Plugin.Sensor).GetComponentsInChildren<MeshFilter>(true))
            Console.WriteLine("Sensor model part " + filter.gameObject.name + ": " + filter.sharedMesh.vertexCount + " vertices");
        Player player = World(File.ReadAllLines(args[0]));
        float seconds = args.Length > 1 ? Number(args[1]) : 40;
        // At the fixed 0.02 s step the default 40 s gives 2000 frames, and Time.time after frame n
        // is n × 0.02 s.
        for (int frame = 1; frame <= Math.Round(seconds / Time.deltaTime); frame++)
        {
            Engine.Frame();
            // Every 50th frame is one simulated second, so one state line prints per second.
            if (frame % 50 != 0) continue;
            string state = Time.time.ToString("F0") + " s: " + (Minimap.instance.m_pins.Count == 0 ? "no pins" : "pin alpha " + string.Join(", ", Minimap.instance.m_pins.Select(pin => pin.m_iconElement.color.a.ToString("F2"))));
            LineRenderer ring = GameObject.Find("Sensor Pulse")?.GetComponent<LineRenderer>();
            // The radius is the x offset of the ring's first point from the player; this part is
            // left out while no Sensor Pulse object exists.
            if (ring) state += "; ring radius " + (ring.GetPosition(0).x - player.transform.position.x).ToString("F1");
            Console.WriteLine(state);
        }
        // Removing the loader also removes the plug-in component and calls its OnDestroy, so the
        // last count shows what that left on the map.
        UnityEngine.Object.Destroy(loader);
        Console.WriteLine("Pins left on the map: " + Minimap.instance.m_pins.Count);
    }

    /// <summary>
    /// Registers Jotunn, the plug-in and any extra GUIDs in a cleared registry; a repeated GUID
    /// only overwrites its entry. AddComponent then builds the plug-in, binding its config and
    /// logger from its BepInPlugin attribute, and calls its Awake.
    /// </summary>
    public static GameObject Load(IEnumerable<string> plugins)
    {
        Chainloader.PluginInfos.Clear();
        foreach (string guid in new[] { Jotunn.Main.ModGuid, Plugin.Guid }.Concat(plugins)) Chainloader.PluginInfos[guid] = new PluginInfo();
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
        return loader;
    }

    /// <summary>
    /// Shaders are made first since Shader.Find sees only those already built; each item's display
    /// name is $item_ plus its lower-cased name, so Resin becomes $item_resin.
    /// </summary>
    public static void Prefabs()
    {
        new Shader("Sprites/Default", "_MainTex", "_Color");
        Shader shader = new Shader("Custom/Item", "_MainTex", "_Color", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Glossiness");
        ObjectDB objectDB = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach (string name in new[] { "Resin", "Wishbone", "Guck", "Coal", "Iron", "TrophyAbomination" })
        {
            GameObject prefab = new GameObject(name);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), Vector2.one * .5f) };
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
            objectDB.m_items.Add(prefab);
        }
    }

    public static Player World(IEnumerable<string> lines)
    {
        new GameObject("Minimap").AddComponent<Minimap>();
        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        // Clone is shallow, so m_equipped below changes only this copy while m_shared stays the
        // prefab's.
        ItemDrop.ItemData sensor = ObjectDB.instance.GetItemPrefab(Plugin.Sensor).GetComponent<ItemDrop>().m_itemData.Clone();
        sensor.m_equipped = true;
        player.GetInventory().GetAllItems().Add(sensor);
        foreach (string line in lines)
        {
            // Text after # is dropped and blank lines skipped; "Abomination 10 0 5 sleeping" puts
            // a sleeping creature at (10, 0, 5), any other fifth word leaves it awake, and fewer
            // than five words throws.
            string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            GameObject creature = new GameObject(words[0]);
            creature.transform.position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
            creature.AddComponent<Character>();
            creature.AddComponent<MonsterAI>().m_sleeping = words[4] == "sleeping";
            creature.AddComponent<ZNetView>().m_zdo = new ZDO { m_prefab = words[0].GetStableHashCode() };
        }
        return player;
    }

    private static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
