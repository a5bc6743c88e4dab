/*
 * Loads four character prefabs and a pickup clip from an asset bundle beside the DLL, then builds
 * a settings menu whose fields copy their values into static flags. Those flags are set once at
 * startup and again on every change. Harmony postfixes on skull, torch and grenade setup read the
 * flags and prefabs. Each postfix hides the game's own renderers and parents a character instance
 * in their place. PickupSoundPlayer polls each item every frame and plays the clip when the item
 * goes from not held to held. If the bundle or any prefab fails to load, Awake returns before the
 * menu is built or PatchAll runs, so nothing is replaced.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PluginConfig.API;
using PluginConfig.API.Fields;
using PluginConfig.API.Decorators;

namespace CustomSkulls
{
    [BepInPlugin("yourname.customskulls", "UltraCircus", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled once in Awake from the bundle. The patches only run after all four are confirmed
        /// non-null.
        /// </summary>
        internal static GameObject PomniPrefab;
        internal static GameObject CainePrefab;
        internal static GameObject KingerPrefab;
        internal static GameObject JaxPrefab;

        /// <summary>
        /// May stay null without stopping startup. In that case AddPickupSound returns at once and
        /// no sound is ever attached.
        /// </summary>
        internal static AudioClip PickupSound;
        internal static bool DisablePickupSound;

        /// <summary>
        /// These defaults only hold until Awake copies the stored menu values. The patches read
        /// these statics each time they run.
        /// </summary>
        internal static bool ReplaceBlueSkull = true;
        internal static bool ReplaceRedSkull = true;
        internal static bool ReplaceTorch = true;
        internal static bool ReplaceRocket = true;
        /// <summary>
        /// Read both by GetRocketPrefab and by the offset switch in AddRocketNextFrame, so the
        /// chosen model and its placement always match.
        /// </summary>
        internal static RocketChoice RocketPrefabChoice = RocketChoice.Jax;

        private static AssetBundle bundle;

        private void Awake()
        {
            // The bundle and icon are looked up in the folder that contains the plugin's DLL.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            bundle = AssetBundle.LoadFromFile(Path.Combine(directory, "customskull"));

            // Returning here skips the menu and PatchAll, so the game keeps its original visuals.
            if (bundle == null)
            {
                Logger.LogError("Could not load customskull bundle.");
                return;
            }

            PomniPrefab = bundle.LoadAsset<GameObject>("Pomni");
            CainePrefab = bundle.LoadAsset<GameObject>("Caine");
            KingerPrefab = bundle.LoadAsset<GameObject>("Kinger");
            JaxPrefab = bundle.LoadAsset<GameObject>("Jax");

            PickupSound = bundle.LoadAsset<AudioClip>("brassthatgoeshard");

            if (PomniPrefab == null || CainePrefab == null || KingerPrefab == null || JaxPrefab == null)
            {
                Logger.LogError("Could not find Pomni, Caine, Kinger, or Jax in the bundle.");
                return;
            }

            // A missing clip is only logged, and loading continues because the sound is optional.
            if (PickupSound == null)
            {
                Logger.LogError("Could not find brassthatgoeshard in the customskull bundle.");
            }

            PluginConfigurator config =
                PluginConfigurator.Create("UltraCircus", "yourname.customskulls");

            string iconPath = Path.Combine(directory, "icon.png");

            if (File.Exists(iconPath))
                config.SetIconWithURL(iconPath);
            else
                Logger.LogWarning("Could not find icon.png beside the plugin DLL.");

            // The string after the label is the key the value is stored under, and the last
            // argument is the default value.
            BoolField disablePickupSoundField =
                new BoolField(config.rootPanel, "Disable pickup sound", "disable_pickup_sound", false);

            // A header made of a line of box-drawing characters, used as a visual divider.
            new ConfigHeader(config.rootPanel, "────────────────────────", 24);

            BoolField replaceBlueSkullField =
                new BoolField(config.rootPanel, "Pomni instead of blue skulls", "replace_blue_skull", true);
            BoolField replaceRedSkullField =
                new BoolField(config.rootPanel, "Caine instead of red skulls", "replace_red_skull", true);
            BoolField replaceTorchField =
                new BoolField(config.rootPanel, "Kinger instead of torches", "replace_torch", true);
            BoolField replaceRocketField =
                new BoolField(config.rootPanel, "Jax instead of rockets", "replace_rocket", true);

            new ConfigHeader(config.rootPanel, "────────────────────────", 24);

            EnumField<RocketChoice> rocketField =
                new EnumField<RocketChoice>(config.rootPanel,
                                            "Replace rockets with",
                                            "rocket_character",
                                            RocketChoice.Jax);

            // Copying the current values here makes saved settings apply before any change event
            // fires. Otherwise the statics would keep their defaults until the user edits a field.
            DisablePickupSound = disablePickupSoundField.value;
            ReplaceBlueSkull = replaceBlueSkullField.value;
            ReplaceRedSkull = replaceRedSkullField.value;
            ReplaceTorch = replaceTorchField.value;
            ReplaceRocket = replaceRocketField.value;
            RocketPrefabChoice = rocketField.value;

            // These handlers keep the statics in sync for objects set up afterwards. Objects
            // already replaced are not reverted, because the patches only run during Awake or
            // Start. DisablePickupSound is the exception, since PickupSoundPlayer reads it every
            // frame.
            disablePickupSoundField.onValueChange +=
                (BoolField.BoolValueChangeEvent e) =>
                {
                    DisablePickupSound = e.value;
                };

            replaceBlueSkullField.onValueChange +=
                (BoolField.BoolValueChangeEvent e) =>
                {
                    ReplaceBlueSkull = e.value;
                };

            replaceRedSkullField.onValueChange +=
                (BoolField.BoolValueChangeEvent e) =>
                {
                    ReplaceRedSkull = e.value;
                };

            replaceTorchField.onValueChange +=
                (BoolField.BoolValueChangeEvent e) =>
                {
                    ReplaceTorch = e.value;
                };

            replaceRocketField.onValueChange +=
                (BoolField.BoolValueChangeEvent e) =>
                {
                    ReplaceRocket = e.value;
                };

            rocketField.onValueChange +=
                (EnumField<RocketChoice>.EnumValueChangeEvent e) =>
                {
                    RocketPrefabChoice = e.value;
                };

            // Scans this assembly for HarmonyPatch classes and applies them. This runs last, so
            // the prefabs and flags are already set when the first patched method fires.
            new Harmony("yourname.customskulls").PatchAll();

            Logger.LogInfo("Custom Skulls loaded.");
        }

        /// <summary>
        /// Maps the menu choice to a loaded prefab. Any value outside the four named cases falls
        /// back to Jax.
        /// </summary>
        private static GameObject GetRocketPrefab()
        {
            switch (RocketPrefabChoice)
            {
                case RocketChoice.Pomni:
                    return PomniPrefab;

                case RocketChoice.Caine:
                    return CainePrefab;

                case RocketChoice.Kinger:
                    return KingerPrefab;

                case RocketChoice.Jax:
                    return JaxPrefab;

                default:
                    return JaxPrefab;
            }
        }

        /// <summary>
        /// Reuses an existing PickupSoundPlayer so that repeated calls don't stack players. The
        /// ItemIdentifier passed on may be null, in which case the player falls back to its
        /// name-based check.
        /// </summary>
        private static void AddPickupSound(GameObject item, AudioClip clip)
        {
            if (item == null || clip == null)
                return;

            PickupSoundPlayer player =
                item.GetComponent<PickupSoundPlayer>();

            if (player == null)
                player = item.AddComponent<PickupSoundPlayer>();

            player.Configure(clip, item.GetComponent<ItemIdentifier>());
        }

        /// <summary>
        /// Postfix runs after Skull.Awake on every skull.
        /// </summary>
        [HarmonyPatch(typeof(Skull), "Awake")]
        private static class SkullPatch
        {
            private static void Postfix(Skull __instance)
            {
                ItemIdentifier itemIdentifier =
                    __instance.GetComponent<ItemIdentifier>();

                if (itemIdentifier == null)
                    return;

                // Only skulls with an ItemPlaceZone on themselves or an ancestor are replaced.
                // Skulls outside such a zone keep their look.
                if (__instance.GetComponentInParent<ItemPlaceZone>() == null)
                    return;

                if (itemIdentifier.itemType != ItemType.SkullBlue && itemIdentifier.itemType != ItemType.SkullRed)
                    return;

                // Print the full hierarchy path for every candidate skull.
                string skullPath = __instance.name;
                // Walks up to the root and prepends each parent's name. A skull under Altar under
                // Room logs "Room/Altar/Skull", even when replacement for its colour is turned
                // off.
                Transform debugParent = __instance.transform.parent;

                while (debugParent != null)
                {
                    skullPath = debugParent.name + "/" + skullPath;
                    debugParent = debugParent.parent;
                }

                Debug.LogWarning("[UltraCircus] Skull hierarchy: " + skullPath);

                if (itemIdentifier.itemType == ItemType.SkullBlue && !ReplaceBlueSkull)
                    return;

                if (itemIdentifier.itemType == ItemType.SkullRed && !ReplaceRedSkull)
                    return;

                GameObject prefab;

                if (itemIdentifier.itemType == ItemType.SkullBlue)
                    prefab = PomniPrefab;
                else if (itemIdentifier.itemType == ItemType.SkullRed)
                    prefab = CainePrefab;
                else
                    return;

                // The sound is attached before the reflection lookups, so a skull still gets the
                // sound even if a later return leaves it looking unchanged.
                if (!DisablePickupSound)
                    AddPickupSound(__instance.gameObject, PickupSound);

                // Reads the skull's field named mod by reflection, because it is not reachable
                // through a public member.
                ModifyMaterial mod =
                    Traverse.Create(__instance)
                            .Field("mod")
                            .GetValue<ModifyMaterial>();

                if (mod == null)
                    return;

                Traverse traverse = Traverse.Create(mod);

                // Invokes SetValues on the ModifyMaterial by name before its rend field is read
                // from the same object.
                traverse.Method("SetValues").GetValue();

                Renderer rend =
                    traverse.Field("rend").GetValue<Renderer>();

                if (rend == null)
                    return;

                // Hides the original mesh. The cosmetic is parented to the renderer's transform so
                // it moves with the skull.
                rend.enabled = false;

                GameObject cosmetic =
                    GameObject.Instantiate(prefab, rend.transform);

                // Starts at the renderer's origin. The later += steps work in world space, so up
                // and down are world axes, while forward and right follow the renderer.
                cosmetic.transform.localPosition = Vector3.zero;

                if (itemIdentifier.itemType == ItemType.SkullRed)
                {
                    // The net vertical shift is 0.3 - 0.36 = -0.06 world units, plus 0.3 along the
                    // renderer's forward and 0.029 along its right.
                    cosmetic.transform.position += Vector3.up * 0.3f;

                    cosmetic.transform.position += rend.transform.forward * 0.3f;
                    cosmetic.transform.position += rend.transform.right * 0.029f;
                    cosmetic.transform.position += Vector3.down * 0.36f;

                    cosmetic.transform.localRotation =
                        Quaternion.Euler(-75f, 0f, 0f);

                    // Multiplying on the left spins the already tilted model 180 degrees around
                    // the world vertical axis.
                    cosmetic.transform.rotation =
                        Quaternion.AngleAxis(180f, Vector3.up) *
                        cosmetic.transform.rotation;

                    // Local scale is relative to the renderer's transform: 22 for Caine, against
                    // 10 for Pomni below.
                    cosmetic.transform.localScale =
                        Vector3.one * 22f;
                }
                else
                {
                    cosmetic.transform.position += Vector3.down * 0.5f;

                    cosmetic.transform.localRotation =
                        Quaternion.Euler(-90f, 0f, 0f);

                    cosmetic.transform.localScale =
                        Vector3.one * 10f;
                }
            }
        }

        [HarmonyPatch(typeof(Torch), "Start")]
        private static class TorchPatch
        {
            private static void Postfix(Torch __instance)
            {
                // This flag is checked first, so with torches off a torch gets neither the model
                // nor the sound.
                if (!ReplaceTorch)
                    return;

                // Added before the renderer and prefab checks, so the sound is attached even if
                // the model swap returns early.
                if (!DisablePickupSound)
                    AddPickupSound(__instance.gameObject, PickupSound);

                MeshRenderer[] renderers =
                    __instance.GetComponentsInChildren<MeshRenderer>();

                if (renderers.Length == 0 || KingerPrefab == null)
                    return;

                // The renderers are collected before the prefab is instantiated, so the Kinger
                // model's own renderers stay visible.
                foreach (MeshRenderer renderer in renderers)
                    renderer.enabled = false;

                GameObject cosmetic =
                    GameObject.Instantiate(KingerPrefab, __instance.transform);

                cosmetic.transform.localPosition = Vector3.zero;

                cosmetic.transform.position +=
                    Vector3.down * 0.42f;

                // The fixed offset, rotation and scale of 180 are applied in that order relative
                // to the torch's transform.
                cosmetic.transform.localRotation =
                    Quaternion.Euler(180f, 90f, 0f);

                cosmetic.transform.localScale =
                    Vector3.one * 180f;
            }
        }

        [HarmonyPatch(typeof(Grenade), "Awake")]
        private static class RocketPatch
        {
            private static void Postfix(Grenade __instance)
            {
                // Only grenades flagged as rockets are affected.
                if (!ReplaceRocket || !__instance.rocket)
                    return;

                __instance.StartCoroutine(
                    AddRocketNextFrame(__instance)
                );
            }

            private static IEnumerator AddRocketNextFrame(Grenade grenade)
            {
                // Waits one frame before replacing. Afterwards the grenade, the setting and the
                // rocket flag are all checked again. Unity's == reports destroyed objects as null.
                yield return null;

                if (grenade == null || !ReplaceRocket || !grenade.rocket)
                    yield break;

                GameObject prefab =
                    GetRocketPrefab();

                if (prefab == null)
                    yield break;

                // Gathered before instantiating, so the character's renderers are not hidden with
                // the rocket's.
                MeshRenderer[] renderers =
                    grenade.GetComponentsInChildren<MeshRenderer>();

                if (renderers.Length == 0)
                    yield break;

                foreach (MeshRenderer renderer in renderers)
                    renderer.enabled = false;

                GameObject cosmetic =
                    GameObject.Instantiate(prefab, grenade.transform);

                // These neutral values stay in effect only if the choice matches none of the
                // cases.
                Vector3 extraPosition = Vector3.zero;
                Vector3 extraRotation = Vector3.zero;
                float extraScale = 1f;

                switch (RocketPrefabChoice)
                {
                    case RocketChoice.Pomni:
                        extraPosition = new Vector3(0f, 0f, -0.7f);
                        extraRotation = Vector3.zero;
                        extraScale = 0.22f;
                        break;

                    case RocketChoice.Caine:
                        extraPosition = new Vector3(0f, 0f, 2.7f);
                        extraRotation = new Vector3(180f, 0f, 180f);
                        extraScale = 0.55f;
                        break;

                    case RocketChoice.Kinger:
                        extraPosition = Vector3.zero;
                        extraRotation = Vector3.zero;
                        extraScale = 0.8f;
                        break;

                    case RocketChoice.Jax:
                        extraPosition = new Vector3(0f, 0f, 2f);
                        extraRotation = new Vector3(0f, 180f, 0f);
                        extraScale = 0.4f;
                        break;
                }

                // For Jax this gives position (0, 0.35, 2), a base rotation followed by 180
                // degrees about Y, and scale 900 × 0.4 = 360. The other scales are 198 for Pomni,
                // 495 for Caine and 720 for Kinger.
                cosmetic.transform.localPosition =
                    Vector3.up * 0.35f + extraPosition;

                // The extra rotation is on the right, so it turns the model about its own axes
                // after the shared base orientation.
                cosmetic.transform.localRotation =
                    Quaternion.Euler(90f, 90f, 270f) *
                    Quaternion.Euler(extraRotation);

                cosmetic.transform.localScale =
                    Vector3.one * (900f * extraScale);
            }
        }
    }

    /// <summary>
    /// Detects the frame an item becomes held and plays a clip once per pickup.
    /// </summary>
    public class PickupSoundPlayer : MonoBehaviour
    {
        private AudioClip clip;
        private ItemIdentifier itemIdentifier;
        private AudioSource source;
        /// <summary>
        /// Holds the previous frame's state and starts false, so an item already held on its first
        /// Update plays the sound.
        /// </summary>
        private bool wasPickedUp;

        public void Configure(AudioClip sound, ItemIdentifier identifier)
        {
            clip = sound;
            itemIdentifier = identifier;
        }

        private void Update()
        {
            // Uses the identifier's pickedUp flag when there is one; otherwise it falls back to
            // the name check on this object and its parents.
            bool pickedUp =
                itemIdentifier != null
                    ? itemIdentifier.pickedUp
                    : IsHeldByPlayer(transform);

            if (Plugin.DisablePickupSound)
            {
                // State is still tracked while muted, so turning the sound back on while holding
                // an item doesn't play it straight away.
                wasPickedUp = pickedUp;
                return;
            }

            if (pickedUp && !wasPickedUp)
                PlayPickupSound();

            wasPickedUp = pickedUp;
        }

        /// <summary>
        /// Checks this object first and then each parent up to the root. A lowercase substring
        /// match anywhere in a name counts as held.
        /// </summary>
        private bool IsHeldByPlayer(Transform current)
        {
            while (current != null)
            {
                string name = current.name.ToLowerInvariant();

                if (name.Contains("hand") ||
                    name.Contains("holder") ||
                    name.Contains("player") ||
                    name.Contains("arm"))
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        private void PlayPickupSound()
        {
            if (clip == null)
                return;

            // The AudioSource is created on first play and reused. A spatialBlend of 0 makes it
            // 2D, so its volume doesn't depend on distance.
            if (source == null)
            {
                source = gameObject.AddComponent<AudioSource>();
                source.spatialBlend = 0f;
                source.playOnAwake = false;
            }

            source.clip = clip;
            // Calling Play while the clip is already playing restarts it from the beginning.
            source.Play();
        }
    }
}
