/*
 * Registers a utility item that, while equipped, repeatedly looks for sleeping Abomination
 * creatures near the local player and flags them on the minimap. Awake binds four range-limited
 * settings and defers the rest until vanilla prefabs exist. Register then creates the Rubber
 * ingredient when the optional plugin is absent, the sensor item and its equip status effect, and
 * the shared dot sprite and beep. LateUpdate runs every frame: it follows the local player,
 * throttles Scan to every half second and to the cooldown after a hit, and pulses the pins Scan
 * placed. Scan, LateUpdate and ClearPins share the pin list, the minimap those pins belong to and
 * the timing fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace AbominationSensor
{
    /// <summary>
    /// Jotunn is required. The second plugin is optional, and Register checks at runtime whether it
    /// is loaded before defining its own SC_Rubber item.
    /// </summary>
    [BepInPlugin(Guid, "AbominationSensor", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("dalbenia.swampcapes", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dalbenia.abominationsensor";
        public const string Sensor = "AS_AbominationSensor";

        /// <summary>
        /// Config entries bound in Awake. They are read through Valid on every use, so edits while
        /// the game runs take effect on the next scan.
        /// </summary>
        private ConfigEntry<float> radius, cooldown, duration, volume;
        /// <summary>
        /// Pins added by the last successful scan. They are always removed together through
        /// ClearPins, against the minimap stored in pinMap.
        /// </summary>
        private readonly List<Minimap.PinData> pins = new List<Minimap.PinData>();
        private float nextCheck;
        private Minimap pinMap;
        private Player scanPlayer;
        /// <summary>
        /// nextUse is the earliest time after a hit when scanning resumes, expires is when the
        /// current pins vanish, and markerStarted is the phase origin of their blinking.
        /// </summary>
        private float nextUse, expires, markerStarted;
        private Sprite dot;
        private AudioClip ping;
        private Material pulseMaterial;

        private void Awake()
        {
            radius = Setting("ScanRadius", 100f, 1f, 128f, "Horizontal scan radius in metres (maximum 128). Only dormant creatures currently loaded by your client can be detected. Raising this does not extend game loading or spawning distance.");
            cooldown = Setting("DetectionCooldownSeconds", 30f, 1f, 300f, "Delay between automatic detection pulses while equipped. Replaces the old manual-use CooldownSeconds setting.");
            duration = Setting("MarkerSeconds", 15f, 1f, 300f, "How long flashing scan-result markers remain.");
            volume = Setting("RadarVolume", 0.65f, 0f, 1f, "Radar sound volume; 0 mutes it.");
            // Prefab registration must wait for this event, because the cloned items ("Resin",
            // "Wishbone") and the recipe ingredients are vanilla prefabs.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private ConfigEntry<float> Setting(string key, float value, float min, float max, string description)
        {
            // All settings share the "Sensor" section, and the range becomes an
            // AcceptableValueRange attached to the entry.
            return Config.Bind("Sensor", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        private static float Valid(ConfigEntry<float> entry, float fallback)
        {
            // Only NaN and infinities are replaced by the fallback. Range clamping is left to the
            // AcceptableValueRange bound in Setting.
            return !float.IsNaN(entry.Value) && !float.IsInfinity(entry.Value) ? entry.Value : fallback;
        }

        /// <summary>
        /// Unsubscribes first so the registration runs only once, even if the event fires again.
        /// Items are registered before their visuals are applied. A failure in Appearance is logged
        /// and leaves the item usable with the cloned look, while a failed AddItem or
        /// AddStatusEffect throws.
        /// </summary>
        private void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // When the optional plugin is present it is left to supply SC_Rubber, which the sensor
            // recipe then references by name.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("dalbenia.swampcapes"))
            {
                CustomItem rubber = new CustomItem("SC_Rubber", "Resin", new ItemConfig
                {
                    Name = "Rubber",
                    Description = "A waterproof roll of black rubber, cured from guck and coal.",
                    CraftingStation = "piece_workbench",
                    MinStationLevel = 1,
                    Requirements = new[]
                    {
                        new RequirementConfig("Guck", 2, 0, true),
                        new RequirementConfig("Coal", 5, 0, true)
                    }
                });
                rubber.ItemDrop.m_itemData.m_shared.m_maxStackSize = 50;
                rubber.ItemDrop.m_itemData.m_shared.m_weight = 0.5f;
                // Unlike Appearance.LoadTexture, this path does not check for a missing resource
                // or a failed decode.
                using (Stream s = GetType().Assembly.GetManifestResourceStream("AbominationSensor.RubberIcon.png"))
                using (MemoryStream copy = new MemoryStream())
                {
                    s.CopyTo(copy);
                    Texture2D texture = new Texture2D(2, 2);
                    ImageConversion.LoadImage(texture, copy.ToArray());
                    rubber.ItemDrop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * .5f) };
                }
                if (!ItemManager.Instance.AddItem(rubber)) throw new InvalidOperationException("Rubber registration failed.");
                try { Appearance.RubberRoll(rubber.ItemPrefab); }
                catch (Exception exception) { Logger.LogError("Rubber appearance failed; the item remains registered. " + exception); }
            }
            // The sensor is cloned from "Wishbone", and the fields below turn it into a single,
            // non-wearing utility item. Any equip and set effects inherited from the clone are
            // dropped.
            CustomItem item = new CustomItem(Sensor, "Wishbone", new ItemConfig
            {
                Name = "Abomination Sensor",
                Description = "Built from the dying heart of an Abomination, it senses the vibrations of their roots and points you the way",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("SC_Rubber", 10, 0, true),
                    new RequirementConfig("Iron", 10, 0, true),
                    new RequirementConfig("TrophyAbomination", 1, 0, true)
                }
            });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_weight = 1;
            // If the embedded icon fails, m_icons keeps whatever the clone already had, and the
            // status effect below reuses that first icon.
            try { shared.m_icons = new[] { MakeIcon(false) }; }
            catch (Exception exception) { Logger.LogError("Sensor artwork failed; keeping the fallback icon. " + exception); }
            StatusEffect equipped = ScriptableObject.CreateInstance<StatusEffect>();
            equipped.name = "AS_SensorEquipped";
            equipped.m_name = "Abomination Sensor";
            equipped.m_icon = shared.m_icons[0];
            equipped.m_tooltip = "Monitoring for dormant Abominations.";
            // A ttl of 0 keeps the effect for as long as the item stays equipped.
            equipped.m_ttl = 0;
            // The effect is registered before it is attached, so the item is only added once its
            // equip effect exists in the manager.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(equipped, false))) throw new InvalidOperationException("Sensor equipment status registration failed.");
            shared.m_equipStatusEffect = equipped;
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Sensor registration failed.");
            try { Appearance.SensorRelic(item.ItemPrefab); }
            catch (Exception exception) { Logger.LogError("Sensor model failed; the item and recipe remain registered with the fallback appearance. " + exception); }
            dot = MakeIcon(true);
            ping = MakePing();
            Logger.LogInfo("Abomination Sensor registered with Rubber, Iron and Abomination Trophy forge recipe.");
        }

        /// <summary>
        /// With small false, the embedded sensor icon is loaded. With small true, a 64x64 red dot
        /// is drawn procedurally for the minimap pins.
        /// </summary>
        private static Sprite MakeIcon(bool small)
        {
            if (!small)
            {
                Texture2D source = Appearance.LoadTexture("SensorIcon.png");
                return Sprite.Create(source, new Rect(0, 0, source.width, source.height), Vector2.one * .5f);
            }
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to -1..1, so pixel (0, 0) lands at about (-0.98,
                    // -0.98).
                    Vector2 p = new Vector2((x + .5f - 32) / 32, (y + .5f - 32) / 32);
                    float angle = Mathf.Atan2(p.y, p.x);
                    // The rim sits near radius 0.68 with a slight wobble of up to 0.02. Alpha is 1
                    // inside radius 0.40 and falls smoothly to 0 at the rim. At a distance of 0.54
                    // the clamped value is 0.5, and SmoothStep also returns 0.5 there.
                    float edge = .68f + .012f * Mathf.Sin(angle * 3 + .6f) + .008f * Mathf.Sin(angle * 5 - 1.2f);
                    float alpha = Mathf.SmoothStep(0, 1, Mathf.Clamp01((edge - p.magnitude) / .28f));
                    texture.SetPixel(x, y, new Color(1, .04f, .02f, alpha));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), Vector2.one * .5f);
        }

        /// <summary>
        /// Builds a mono 22050 Hz beep of 3969 samples, which is 0.18 seconds. The tone is 1150 Hz
        /// with a 12% third harmonic, peaking at about 0.45 times the envelope.
        /// </summary>
        private static AudioClip MakePing()
        {
            float[] samples = new float[2205 + 1764];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / 22050f;
                // The envelope rises over the first 8 ms and falls to 0 over the last 18 ms (from
                // 0.162 s to 0.18 s), so the clip starts and ends silent.
                float envelope = Mathf.Min(Mathf.Clamp01(t / .008f), Mathf.Clamp01((.18f - t) / .018f));
                float phase = 2 * Mathf.PI * 1150 * t;
                float wave = Mathf.Sin(phase) + .12f * Mathf.Sin(phase * 3);
                samples[i] = .45f * wave * envelope;
            }
            AudioClip clip = AudioClip.Create("AbominationSensorBeep", samples.Length, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Marks every loaded, living, sleeping creature whose network prefab hash matches
        /// "Abomination" within the horizontal radius. When nothing is found it returns before
        /// touching the cooldown or the existing pins, so LateUpdate scans again after half a
        /// second.
        /// </summary>
        private void Scan(Player player)
        {
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting()) return;
            List<Vector3> found = new List<Vector3>();
            Vector3 origin = player.transform.position;
            float range = Valid(radius, 100f);
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!character || character.IsDead()) continue;
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (!ai || !ai.IsSleeping()) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                if (!view || view.GetZDO() == null || view.GetZDO().GetPrefab() != "Abomination".GetStableHashCode()) continue;
                Vector3 horizontal = character.transform.position - origin;
                horizontal.y = 0;
                // Height is ignored and squared lengths are compared. With range 100, a creature
                // 60 m east and 80 m north gives 3600 + 6400 = 10000, which is still included.
                if (horizontal.sqrMagnitude <= range * range) found.Add(character.transform.position);
            }
            if (found.Count == 0) return;
            // A hit replaces the previous pins and starts the cooldown, the marker lifetime and
            // the blink phase from now.
            ClearPins();
            nextUse = Time.time + Valid(cooldown, 30f);
            expires = Time.time + Valid(duration, 15f);
            markerStarted = Time.time;
            // The minimap that receives the pins is stored, so ClearPins later removes them from
            // that same instance.
            pinMap = Minimap.instance;
            foreach (Vector3 position in found)
            {
                if (!pinMap) break;
                // Pins are added as unsaved, unchecked Icon3 pins with no label, and LateUpdate
                // keeps forcing their sprite to the dot.
                var pin = pinMap.AddPin(position, Minimap.PinType.Icon3, "", false, false);
                pin.m_icon = dot;
                pins.Add(pin);
            }
            player.Message(MessageHud.MessageType.Center, "Abomination found");
            StartCoroutine(Pulse(player, range));
            if (ping && Valid(volume, .65f) > 0)
            {
                // Each beep gets a short-lived, non-positional AudioSource, and its object is
                // destroyed after 2 seconds, well past the clip's length.
                GameObject radar = new GameObject("Abomination Sensor Radar");
                AudioSource source = radar.AddComponent<AudioSource>();
                source.clip = ping;
                source.volume = Valid(volume, .65f);
                source.spatialBlend = 0;
                source.bypassReverbZones = true;
                source.bypassEffects = true;
                source.dopplerLevel = 0;
                if (AudioListener.pause) source.ignoreListenerPause = false;
                source.Play();
                UnityEngine.Object.Destroy(radar, 2);
            }
        }

        /// <summary>
        /// Draws a green ring around the player that grows from 1 m to the scan range over 2.5
        /// seconds while fading out. At elapsed 1.25 s the radius is 50.5 m for range 100, with
        /// alpha 0.5.
        /// </summary>
        private IEnumerator Pulse(Player player, float range)
        {
            // The material is created once from the first particle material on the player, or from
            // the Sprites/Default shader, then cached and reused by later pulses.
            if (!pulseMaterial)
            {
                foreach (ParticleSystemRenderer renderer in player.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (renderer.sharedMaterial)
                    {
                        pulseMaterial = new Material(renderer.sharedMaterial);
                        break;
                    }
                }
                if (!pulseMaterial)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader) pulseMaterial = new Material(shader);
                }
            }
            if (pulseMaterial && pulseMaterial.HasProperty("_MainTex")) pulseMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (!pulseMaterial)
            {
                Logger.LogWarning("No pulse material available.");
                yield break;
            }
            GameObject go = new GameObject("Sensor Pulse");
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = pulseMaterial;
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = 128;
            line.widthMultiplier = .25f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            try
            {
                // The loop also ends when the player object is destroyed, and the finally block
                // then removes the line object.
                for (float elapsed = 0; elapsed < 2.5f && player; elapsed += Time.deltaTime)
                {
                    float t = elapsed / 2.5f;
                    Color color = new Color(.2f, 1, .45f, 1 - t);
                    line.startColor = line.endColor = color;
                    Vector3 center = player.transform.position + Vector3.up * .3f;
                    for (int i = 0; i < 128; i++)
                    {
                        float angle = i * Mathf.PI * 2 / 128f;
                        Vector3 point = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * Mathf.Lerp(1, range, t);
                        // Each of the 128 points is lifted to at least 0.2 m above the terrain
                        // height there, so the ring is not hidden by hills.
                        if (Heightmap.GetHeight(point, out float height)) point.y = Mathf.Max(point.y, height + .2f);
                        line.SetPosition(i, point);
                    }
                    yield return null;
                }
            }
            finally
            {
                if (go) UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Runs every frame. Pins are cleared whenever the player changes, dies or unequips the
        /// sensor, and a new player starts with both timers at zero so it scans immediately.
        /// </summary>
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (player != scanPlayer)
            {
                ClearPins();
                scanPlayer = player;
                nextUse = 0;
                nextCheck = 0;
            }
            if (!player || player.IsDead() || !Equipped(player))
            {
                ClearPins();
                return;
            }
            // Pins are dropped when they expire or when the minimap they were added to is gone or
            // has been replaced.
            if (pins.Count > 0 && (!pinMap || pinMap != Minimap.instance || Time.time >= expires)) ClearPins();
            if (Time.time >= nextCheck && Time.time >= nextUse)
            {
                nextCheck = Time.time + .5f;
                Scan(player);
            }
            // The first factor, (1 - cos(πΔ)) / 2, blinks from 0 to 1 and back every 2 seconds,
            // reaching 1 at Δ = 1. The second factor fades the pins over their last 0.5 seconds,
            // so 0.3 seconds before expiry it is 0.6.
            float alpha = (1 - Mathf.Cos((Time.time - markerStarted) * Mathf.PI)) * .5f * Mathf.Clamp01((expires - Time.time) / .5f);
            foreach (Minimap.PinData pin in pins)
            {
                // Pins without a UI element are skipped, and the sprite and colour are reapplied
                // every frame to those that have one.
                if (!pin.m_iconElement) continue;
                pin.m_iconElement.sprite = dot;
                pin.m_iconElement.color = new Color(1, 1, 1, alpha);
            }
        }

        /// <summary>
        /// Matches by the drop prefab's name, so any equipped inventory item whose prefab is named
        /// Sensor counts.
        /// </summary>
        private static bool Equipped(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped && item.m_dropPrefab && item.m_dropPrefab.name == Sensor) return true;
            return false;
        }

        private void ClearPins()
        {
            // Removal is attempted only while the recorded minimap still exists. The list and the
            // map reference are always reset, so later calls are harmless.
            if (pinMap) foreach (var pin in pins) pinMap.RemovePin(pin);
            pins.Clear();
            pinMap = null;
        }

        /// <summary>
        /// Undoes everything this component owns: the event subscription, the pins, running pulses,
        /// the generated beep clip and the cached pulse material.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            ClearPins();
            StopAllCoroutines();
            if (ping) UnityEngine.Object.Destroy(ping);
            if (pulseMaterial) UnityEngine.Object.Destroy(pulseMaterial);
        }
    }
}
