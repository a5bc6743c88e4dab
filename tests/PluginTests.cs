using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Fields;
using UnityEngine;
using Xunit;

// The plug-in's statics, its Harmony patches and the console are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomSkulls.Tests
{
    internal static class Host
    {
        // Loads the plug-in as the mod loader does, with these saved values, with the bundle moved away
        // or a line left out of it; returns what it logged.
        public static string Load(string saved = "", bool noBundle = false, string missingAsset = null)
        {
            // Removes the patches of any earlier Load first. Otherwise HasAnyPatches would stay
            // true in the missing-bundle test, and a second set of patches would be added on top
            // of the first.
            new Harmony("tests").UnpatchAll("yourname.customskulls");
            // Uses a new folder each time, so values that ChangeInMenu saved in an earlier test
            // can't seed this load.
            PluginConfigurator.folder = Directory.CreateTempSubdirectory().FullName;
            // The name matches guid + ".config". An empty string leaves no key=value pairs, so
            // every field takes its default; "rocket_character=Caine" parses to that enum value.
            File.WriteAllText(Path.Combine(PluginConfigurator.folder, "yourname.customskulls.config"), saved);
            string bundle = Path.Combine(AppContext.BaseDirectory, "customskull");
            string original = File.ReadAllText(bundle);
            // Drops every line equal to missingAsset, so LoadAsset for that name gives null. A
            // null missingAsset matches no line, but the file is still rewritten.
            File.WriteAllLines(bundle, original.Split('\n').Where(line => line != missingAsset));

            // Without the file, AssetBundle.LoadFromFile returns null.
            if (noBundle)
                File.Move(bundle, bundle + ".away");

            try
            {
                // AddComponent wakes the Plugin at once, so everything it logs while loading lands
                // in the captured text.
                return Log(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
            }
            finally
            {
                // Runs even if loading throws. The file is moved back first, then its unfiltered
                // text is written over it.
                if (noBundle)
                    File.Move(bundle + ".away", bundle);

                File.WriteAllText(bundle, original);
            }
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter around action, so the log holds logger lines and
        /// [Audio] lines alike.
        /// </summary>
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            action();
            Console.SetOut(console);
            return log.ToString();
        }

        /// <summary>
        /// Searches only the configurator made last, which is the one from the latest Load. Single
        /// throws if the guid is missing or appears twice, and headers have a null guid.
        /// </summary>
        public static T Field<T>(string guid) where T : ConfigField =>
            (T)PluginConfigurator.all.Last().rootPanel.fields.Single(field => field.guid == guid);

        public static GameObject Skull(ItemType type, bool inZone = true, bool identified = true)
        {
            GameObject skull = new GameObject("Skull");

            // The parent is set before the position, so (1, 2, 3) is a world value. The zone sits
            // at the origin, which makes it the local value too.
            if (inZone)
                skull.transform.parent = new GameObject("Zone").AddComponent<ItemPlaceZone>().transform;

            skull.transform.position = new Vector3(1f, 2f, 3f);
            skull.AddComponent<MeshRenderer>();
            skull.AddComponent<ModifyMaterial>();

            if (identified)
                skull.AddComponent<ItemIdentifier>().itemType = type;

            // Skull is added last, as in the game's prefab. The model already hangs under the
            // skull with no frame run, so the zone, renderer and identifier must exist when it
            // wakes.
            skull.AddComponent<Skull>();
            return skull;
        }

        public static GameObject Torch()
        {
            GameObject torch = new GameObject("Torch");
            torch.transform.position = new Vector3(4f, 1f, 0f);
            torch.AddComponent<MeshRenderer>();
            // The Flame child has its own renderer, so the look checks, which walk every renderer
            // below the item, must see it turned off as well.
            GameObject flame = new GameObject("Flame");
            flame.transform.parent = torch.transform;
            flame.AddComponent<MeshRenderer>();
            // Torch's Start runs on the next Engine.RunFrame, not here.
            torch.AddComponent<Torch>();
            return torch;
        }

        // A clone of a prefab flagged before the clone wakes, as the game spawns one.
        public static GameObject Grenade(bool rocket)
        {
            GameObject prefab = new GameObject("Grenade");
            prefab.AddComponent<MeshRenderer>();
            // The flag is set after AddComponent returns, so the prefab's own Grenade wakes
            // unflagged. Only the clone from Instantiate wakes with rocket copied in.
            prefab.AddComponent<Grenade>().rocket = rocket;
            return GameObject.Instantiate(prefab, null);
        }

        private static Transform[] Models(GameObject item) =>
            item.transform.GetComponentsInChildren<Transform>().Skip(1).Where(t => t.name.EndsWith("(Clone)")).ToArray();

        public static bool KeepsItsLook(GameObject item) =>
            Models(item).Length == 0 && item.transform.GetComponentsInChildren<Renderer>().All(r => r.enabled);

        // Its renderers are off and one model hangs under it, placed in world values (a rocket's local).
        public static void Wears(GameObject item, string model, Vector3 position, Quaternion rotation, float scale)
        {
            // Fails unless exactly one model clone hangs under the item.
            Transform clone = Assert.Single(Models(item));
            // A rocket's model is checked in local values, every other item's in world values.
            bool local = item.GetComponent<Grenade>() != null;
            Vector3 offset = (local ? clone.localPosition : clone.position) - position;
            Quaternion turn = local ? clone.localRotation : clone.rotation;

            Assert.DoesNotContain(item.transform.GetComponentsInChildren<Renderer>(), r => r.enabled);
            Assert.Equal(model + "(Clone)", clone.name);
            // A squared distance under 1e-6 means the model is within 0.001 of the expected spot.
            Assert.True(offset.x * offset.x + offset.y * offset.y + offset.z * offset.z < 1e-6f);
            // The absolute dot product of two unit quaternions is near 1 only for the same
            // rotation. Abs is there because q and -q turn alike.
            Assert.True(Math.Abs(rotation.x * turn.x + rotation.y * turn.y + rotation.z * turn.z + rotation.w * turn.w) > 0.9999f);
            // Only x is checked, to three decimals, on the assumption that the scale is uniform.
            Assert.Equal(scale, clone.localScale.x, 3);
        }
    }

    public class LoadTests
    {
        [Fact]
        public void Load_reads_the_bundle_builds_the_menu_and_patches_the_game()
        {
            string log = Host.Load();
            PluginConfigurator config = PluginConfigurator.all.Last();

            Assert.Contains("[Info   :UltraCircus] Custom Skulls loaded.", log);
            Assert.DoesNotContain("Error", log);
            // Three game methods are expected to be patched. The field list below holds two null
            // guids, one for each ConfigHeader.
            Assert.Equal(3, Harmony.GetAllPatchedMethods().Count());
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "icon.png"), config.iconPath);
            Assert.Equal(new[] { "disable_pickup_sound", null, "replace_blue_skull", "replace_red_skull", "replace_torch",
                "replace_rocket", null, "rocket_character" }, config.rootPanel.fields.Select(field => field.guid));
        }

        [Theory]
        [InlineData(true, null, "Could not load customskull bundle.")]
        [InlineData(false, "GameObject Kinger", "Could not find Pomni, Caine, Kinger, or Jax in the bundle.")]
        public void A_missing_bundle_or_model_patches_nothing(bool noBundle, string missingAsset, string error)
        {
            // Either a null bundle or a null Kinger asset must stop loading before any patch under
            // the plug-in's id is made.
            string log = Host.Load(noBundle: noBundle, missingAsset: missingAsset);

            Assert.Contains("[Error  :UltraCircus] " + error, log);
            Assert.False(Harmony.HasAnyPatches("yourname.customskulls"));
        }

        [Fact]
        public void Saved_values_seed_the_statics_and_menu_changes_update_them()
        {
            Func<object[]> statics = () => new object[] { Plugin.DisablePickupSound, Plugin.ReplaceBlueSkull,
                Plugin.ReplaceRedSkull, Plugin.ReplaceTorch, Plugin.ReplaceRocket, Plugin.RocketPrefabChoice };
            // Each value is the opposite of its field's default, so a match proves the saved file
            // and not the defaults seeded the statics.
            Host.Load("disable_pickup_sound=True\nreplace_blue_skull=False\nreplace_red_skull=False\n" +
                      "replace_torch=False\nreplace_rocket=False\nrocket_character=Caine");
            Assert.Equal(new object[] { true, false, false, false, false, RocketChoice.Caine }, statics());

            // ChangeInMenu saves the flipped value and fires onValueChange, and the statics are
            // expected to follow both kinds of field.
            foreach (BoolField field in PluginConfigurator.all.Last().rootPanel.fields.OfType<BoolField>())
                field.ChangeInMenu(!field.value);

            Host.Field<EnumField<RocketChoice>>("rocket_character").ChangeInMenu(RocketChoice.Kinger);
            Assert.Equal(new object[] { false, true, true, true, true, RocketChoice.Kinger }, statics());
        }
    }

    public class ModelTests
    {
        [Fact]
        public void Skulls_in_a_place_zone_wear_Pomni_and_Caine()
        {
            Host.Load();
            GameObject blue = null, red = null;
            // The skulls are built inside Log, so the hierarchy line their creation writes is
            // captured.
            string log = Host.Log(() => (blue, red) = (Host.Skull(ItemType.SkullBlue), Host.Skull(ItemType.SkullRed)));

            Assert.Contains("[UltraCircus] Skull hierarchy: Zone/Skull", log);
            // Pomni hangs 0.5 below the blue skull at (1, 2, 3). Caine is offset by (0.029, -0.06,
            // 0.3) from the red one, with a half turn about up on top of a -75 tilt.
            Host.Wears(blue, "Pomni", new Vector3(1f, 1.5f, 3f), Quaternion.Euler(-90f, 0f, 0f), 10f);
            Host.Wears(red, "Caine", new Vector3(1.029f, 1.94f, 3.3f),
                Quaternion.AngleAxis(180f, Vector3.up) * Quaternion.Euler(-75f, 0f, 0f), 22f);
        }

        /// <summary>
        /// Three cases that must each leave the model off: outside any ItemPlaceZone, with no
        /// ItemIdentifier, or with replace_blue_skull saved as False.
        /// </summary>
        [Theory]
        [InlineData(false, true, "")]
        [InlineData(true, false, "")]
        [InlineData(true, true, "replace_blue_skull=False")]
        public void Loose_unidentified_or_toggled_off_skulls_keep_their_look(bool inZone, bool identified, string saved)
        {
            Host.Load(saved);
            Assert.True(Host.KeepsItsLook(Host.Skull(ItemType.SkullBlue, inZone, identified)));
        }

        [Fact]
        public void A_torch_wears_Kinger_from_its_first_frame()
        {
            Host.Load();
            GameObject torch = Host.Torch();
            // One frame runs the torch's Start, after which Kinger hangs 0.42 below it at scale
            // 180.
            Engine.RunFrame();

            Host.Wears(torch, "Kinger", new Vector3(4f, 0.58f, 0f), Quaternion.Euler(180f, 90f, 0f), 180f);
        }

        /// <summary>
        /// Each row is the choice's extra turn, Euler(x, y, x), its local z and its scale. For Jax
        /// that is a half turn about y, z = 2 and scale 360; Kinger gets no extra turn, z = 0 and
        /// scale 720.
        /// </summary>
        [Theory]
        [InlineData(RocketChoice.Jax, 0f, 180f, 2f, 360f)]
        [InlineData(RocketChoice.Pomni, 0f, 0f, -0.7f, 198f)]
        [InlineData(RocketChoice.Caine, 180f, 0f, 2.7f, 495f)]
        [InlineData(RocketChoice.Kinger, 0f, 0f, 0f, 720f)]
        public void A_rocket_wears_the_chosen_character_one_frame_after_it_wakes(RocketChoice choice, float x, float y, float z, float scale)
        {
            Host.Load("rocket_character=" + choice);
            GameObject rocket = Host.Grenade(true);
            // Right after waking the rocket still has its own look; the model appears only after
            // the frame.
            Assert.True(Host.KeepsItsLook(rocket));
            Engine.RunFrame();

            Host.Wears(rocket, choice.ToString(), new Vector3(0f, 0.35f, z),
                Quaternion.Euler(90f, 90f, 270f) * Quaternion.Euler(x, y, x), scale);
        }

        [Fact]
        public void A_plain_grenade_keeps_its_look()
        {
            Host.Load();
            GameObject grenade = Host.Grenade(false);
            Engine.RunFrame();

            Assert.True(Host.KeepsItsLook(grenade));
        }
    }

    public class SoundTests
    {
        /// <summary>
        /// Gives 0 when no AudioSource was ever added.
        /// </summary>
        private static int Plays(GameObject item) => item.GetComponent<AudioSource>()?.timesPlayed ?? 0;

        private static void Frame(GameObject item, bool pickedUp)
        {
            // Pickup state is read during a frame, so the flag is set before RunFrame.
            item.GetComponent<ItemIdentifier>().pickedUp = pickedUp;
            Engine.RunFrame();
        }

        [Fact]
        public void A_pickup_plays_the_clip_once_from_one_2D_source()
        {
            Host.Load();
            GameObject skull = Host.Skull(ItemType.SkullBlue);
            Frame(skull, true);
            Frame(skull, true);
            // Two held frames give one play, so the sound follows the pickup itself and not each
            // frame of holding.
            Assert.Equal(1, Plays(skull));
            Frame(skull, false);
            Frame(skull, true);

            AudioSource source = Assert.Single(skull.transform.GetComponentsInChildren<AudioSource>());
            Assert.Equal(2, source.timesPlayed);
            Assert.Equal("brassthatgoeshard", source.clip.name);
            // A spatialBlend of 0 makes the source fully 2D, and playOnAwake off keeps it silent
            // when it is added.
            Assert.Equal(0f, source.spatialBlend);
            Assert.False(source.playOnAwake);
        }

        [Fact]
        public void Muted_in_the_menu_and_unmuted_while_held_it_waits_for_the_next_pickup()
        {
            Host.Load();
            GameObject skull = Host.Skull(ItemType.SkullRed);
            Host.Field<BoolField>("disable_pickup_sound").ChangeInMenu(true);
            Frame(skull, true);
            // Unmuting while the skull is still held must not count as a new pickup; only the
            // put-down and pick-up after it plays.
            Host.Field<BoolField>("disable_pickup_sound").ChangeInMenu(false);
            Frame(skull, true);
            Assert.Equal(0, Plays(skull));

            Frame(skull, false);
            Frame(skull, true);
            Assert.Equal(1, Plays(skull));
        }

        [Theory]
        [InlineData("disable_pickup_sound=True", null)]
        [InlineData("", "AudioClip brassthatgoeshard")]
        public void Muted_at_load_or_without_the_clip_items_get_no_sound_player(string saved, string missingAsset)
        {
            Host.Load(saved, missingAsset: missingAsset);
            GameObject skull = Host.Skull(ItemType.SkullBlue);

            // No sound player is attached, yet the model is still put on.
            Assert.Null(skull.GetComponent<PickupSoundPlayer>());
            Assert.False(Host.KeepsItsLook(skull));
        }

        [Fact]
        public void Without_an_ItemIdentifier_a_hand_above_it_counts_as_a_pickup()
        {
            Host.Load();
            GameObject torch = Host.Torch();
            Engine.RunFrame();
            Assert.Equal(0, Plays(torch));

            // The torch has no ItemIdentifier, so it counts as picked up only once it hangs under
            // an object named PlayerHand. The parent setter keeps its world position while doing
            // so.
            torch.transform.parent = new GameObject("PlayerHand").transform;
            Engine.RunFrame();
            Assert.Equal(1, Plays(torch));
        }
    }
}
