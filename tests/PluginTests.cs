/*
 * Tests run the plugin inside a simulated game and check its items, minimap pins, pulse effect and
 * messages. Each test writes a config, loads the plugin, raises the vanilla-prefab event so items
 * register, and may place a player and creatures. It then steps frames and checks pins, scene
 * objects and captured console output. The order is fixed: the config file must exist before
 * loading, and prefabs become available only after the raise call.
 */
using System;
using System.IO;
using System.Linq;
using AbominationSensor;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public sealed class PluginTests
{
    /// <summary>
    /// Captures everything written to the console, so tests can check logged messages, sound lines
    /// and error text.
    /// </summary>
    private readonly StringWriter output = new StringWriter();

    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one and keeps
    /// engine state, registered items and output from leaking between tests.
    /// </summary>
    public PluginTests()
    {
        Engine.Reset();
        ItemManager.Instance.Items.Clear();
        Console.SetOut(output);
    }

    /// <summary>
    /// The config body goes under a [Sensor] section in a file named after Plugin.Guid, written
    /// before Program.Load so the plugin reads it when it loads.
    /// </summary>
    private static void Game(string config, params string[] plugins)
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/" + Plugin.Guid + ".cfg", "[Sensor]\n" + config);
        Program.Load(plugins);
        Program.Prefabs();
    }

    /// <summary>
    /// Each world string gives a name, three coordinates and a state, and Program.World turns them
    /// into entities around the returned player.
    /// </summary>
    private static Player Start(string config, params string[] world)
    {
        Game(config);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        return Program.World(world);
    }

    private static void Run(float seconds)
    {
        // The frame count is seconds divided by the frame step, rounded; with a 0.02 s step,
        // Run(1.02f) would run 51 frames.
        for (int frame = 0; frame < Math.Round(seconds / Time.deltaTime); frame++) Engine.Frame();
    }

    private static float[] PinsX()
    {
        return Minimap.instance.m_pins.Select(pin => pin.m_pos.x).ToArray();
    }

    private static string Recipe(CustomItem item)
    {
        // Builds "station level item amount ...", for example "piece_workbench 1 Guck 2 Coal 5"
        // for rubber.
        return item.ItemConfig.CraftingStation + " " + item.ItemConfig.MinStationLevel + string.Concat(item.ItemConfig.Requirements.Select(requirement => " " + requirement.Item + " " + requirement.Amount));
    }

    [Fact]
    public void ConfigValuesAreUsedAndKeptInRange()
    {
        // With ScanRadius 500 only the creature at x 120 is expected to get a pin, so the radius
        // actually used is smaller than the configured one; volume 0 must log no sound.
        Start("ScanRadius = 500\nRadarVolume = 0", "Abomination 120 0 0 sleeping", "Abomination 130 0 0 sleeping");
        Run(2.48f);
        Assert.Equal(new[] { 120f }, PinsX());
        // After 2.48 s the pulse line's first point lies between x 125 and 128, and 0.1 s later
        // the pulse object is gone.
        Assert.InRange(GameObject.Find("Sensor Pulse").GetComponent<LineRenderer>().GetPosition(0).x, 125, 128);
        Run(.1f);
        Assert.Null(GameObject.Find("Sensor Pulse"));
        Assert.DoesNotContain("Sound", output.ToString());
    }

    [Fact]
    public void RubberIsRegisteredWithItsRecipeIconAndRoll()
    {
        Start("");
        CustomItem rubber = ItemManager.Instance.Items["SC_Rubber"];
        ItemDrop.ItemData.SharedData shared = rubber.ItemDrop.m_itemData.m_shared;
        Assert.Same(rubber.ItemPrefab, ObjectDB.instance.GetItemPrefab("SC_Rubber"));
        Assert.Equal("piece_workbench 1 Guck 2 Coal 5", Recipe(rubber));
        // One tuple compares name, stack size, weight and icon width in a single assertion.
        Assert.Equal(("Rubber", 50, 0.5f, 64), (shared.m_name, shared.m_maxStackSize, shared.m_weight, shared.m_icons[0].texture.width));
        Transform attach = rubber.ItemPrefab.transform.Find("attach");
        Assert.NotNull(attach.Find("RubberRoll"));
        Assert.False(attach.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void NoRubberWhenSwampCapesIsLoaded()
    {
        // Loading with this plugin id must skip rubber while the sensor is still registered.
        Game("", "dalbenia.swampcapes");
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Null(ObjectDB.instance.GetItemPrefab("SC_Rubber"));
        Assert.NotNull(ObjectDB.instance.GetItemPrefab(Plugin.Sensor));
    }

    [Fact]
    public void SensorIsAUtilityItemWithItsRecipeAndStatusEffect()
    {
        Start("");
        CustomItem sensor = ItemManager.Instance.Items[Plugin.Sensor];
        ItemDrop.ItemData.SharedData shared = sensor.ItemDrop.m_itemData.m_shared;
        Assert.Equal("forge 1 SC_Rubber 10 Iron 10 TrophyAbomination 1", Recipe(sensor));
        Assert.Equal((ItemDrop.ItemData.ItemType.Utility, 1, 1, false, 1f, 64), (shared.m_itemType, shared.m_maxStackSize, shared.m_maxQuality, shared.m_useDurability, shared.m_weight, shared.m_icons[0].texture.width));
        Assert.Equal("AS_SensorEquipped", shared.m_equipStatusEffect.name);
        Assert.Contains(shared.m_equipStatusEffect, ObjectDB.instance.m_StatusEffects);
        GameObject wishbone = ObjectDB.instance.GetItemPrefab("Wishbone");
        // Wishbone must stay an unchanged Material with its single renderer enabled, so building
        // the sensor model leaves the source prefab alone.
        Assert.Equal(ItemDrop.ItemData.ItemType.Material, wishbone.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType);
        Assert.True(wishbone.GetComponentsInChildren<MeshRenderer>(true).Single().enabled);
    }

    [Fact]
    public void AFailedRegistrationThrows()
    {
        Game("");
        // A prefab already named SC_Rubber makes registration fail, and that failure must surface
        // as an exception.
        ObjectDB.instance.m_items.Add(new GameObject("SC_Rubber"));
        Assert.Throws<InvalidOperationException>(PrefabManager.RaiseVanillaPrefabsAvailable);
    }

    [Fact]
    public void SensorLooksLikeTheRelicModel()
    {
        Start("");
        Transform attach = ObjectDB.instance.GetItemPrefab(Plugin.Sensor).transform.Find("attach");
        MeshRenderer[] parts = attach.Find("RootBoundAbominationHeart").GetComponentsInChildren<MeshRenderer>(true);
        // Of the two heart renderers, only the first has emission turned on.
        Assert.Equal(new[] { true, false }, parts.Select(part => part.sharedMaterial.IsKeywordEnabled("_EMISSION")));
        Assert.False(attach.GetComponent<MeshRenderer>().enabled);
        Assert.DoesNotContain("failed", output.ToString());
    }

    [Fact]
    public void SensorKeepsItsOldLookWhenNoMaterialIsLoaded()
    {
        Game("");
        // With the Wishbone material cleared, the model build logs an error and the sensor keeps
        // one enabled renderer.
        ObjectDB.instance.GetItemPrefab("Wishbone").GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial = null;
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Contains("[Error:AbominationSensor] Sensor model failed", output.ToString());
        Assert.True(ObjectDB.instance.GetItemPrefab(Plugin.Sensor).GetComponentsInChildren<MeshRenderer>(true).Single().enabled);
    }

    [Fact]
    public void SleepingAbominationsInRangeOnTheLevelAreFound()
    {
        // Only sleeping abominations count: the awake one and the troll get no pin, and pins
        // follow the order of the world list.
        Start("", "Abomination 30 0 40 sleeping", "Abomination 20 400 0 sleeping", "Abomination 10 0 0 awake", "Troll 5 0 5 sleeping", "Abomination 70 1 72 sleeping");
        Run(.02f);
        Assert.Equal(new[] { 30f, 20f }, PinsX());
        // The message is logged before the beep, at volume 0.65.
        Assert.Contains("Message (Center): Abomination found\nSound AbominationSensorBeep at volume 0.65", output.ToString());
        Assert.NotNull(Minimap.instance.m_pins[0].m_icon);
    }

    [Fact]
    public void PinsFlashFadeAndWaitForTheCooldown()
    {
        Player player = Start("", "Abomination 10 0 0 sleeping");
        Run(1.02f);
        // A pin starts at full alpha, has faded to between 0.1 and 0.3 near 15 s, and is removed
        // just after that.
        Assert.Equal(1, Minimap.instance.m_pins[0].m_iconElement.color.a, 2);
        Run(13.9f);
        Assert.InRange(Minimap.instance.m_pins[0].m_iconElement.color.a, .1f, .3f);
        Run(.2f);
        Assert.Empty(PinsX());
        // No new pin appears until about 30 s after the first scan, and unequipping the sensor
        // removes pins on the next frame.
        Run(14.8f);
        Assert.Empty(PinsX());
        Run(.2f);
        Assert.Single(PinsX());
        player.GetInventory().GetAllItems()[0].m_equipped = false;
        Run(.02f);
        Assert.Empty(PinsX());
    }

    [Fact]
    public void PinsGoWhenAnotherPlayerTakesOverTheMinimapChangesOrThePlayerDies()
    {
        Player player = Start("", "Abomination 10 0 0 sleeping");
        Run(.02f);
        Player other = new GameObject("Other").AddComponent<Player>();
        other.transform.position = new Vector3(1000, 0, 0);
        other.GetInventory().GetAllItems().AddRange(player.GetInventory().GetAllItems());
        Player.m_localPlayer = other;
        // Switching the local player removes pins even after the new player moves back to the same
        // spot; the pin returns only after the next scan.
        Run(.02f);
        Assert.Empty(PinsX());
        other.transform.position = player.transform.position;
        Run(.02f);
        Assert.Empty(PinsX());
        Run(.5f);
        Minimap first = Minimap.instance;
        Assert.Single(first.m_pins);
        // A new Minimap instance clears the pins from the old one, and the player's death clears
        // them as well.
        new GameObject("Minimap").AddComponent<Minimap>();
        Run(.02f);
        Assert.Empty(first.m_pins);
        Player.m_localPlayer = player;
        Run(.02f);
        Assert.Single(PinsX());
        player.SetHealth(0);
        Run(.02f);
        Assert.Empty(PinsX());
    }

    [Fact]
    public void UnloadRemovesPinsAndPulse()
    {
        Start("", "Abomination 10 0 0 sleeping");
        Run(.5f);
        // Destroying this object unloads the plugin, which must remove both the pins and the
        // pulse.
        UnityEngine.Object.Destroy(GameObject.Find("BepInEx_Manager"));
        Assert.Empty(PinsX());
        Assert.Null(GameObject.Find("Sensor Pulse"));
    }
}
