/*
 * Adds one extra skin to the Captain body when the mod loads. Start stores the plugin instance,
 * loads an asset bundle embedded in the assembly, hooks Language.LoadStrings so the skin's name
 * token resolves, swaps the game's standard shader into the bundle's materials, and defers skin
 * building until the body catalog is available. BodyCatalogInit swaps SkinDef.Awake for a no-op
 * while AddCaptainBodyKanagawaCaptainSkin builds a SkinDef from bundle materials and the model's
 * renderers. It then appends the skin to the model's skin controller and writes the grown array
 * back to the catalog. Each field step runs through TryCatchThrow, so a failure is logged with the
 * name of the step that broke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using BepInEx;
using MonoMod.RuntimeDetour.HookGen;
using BepInEx.Logging;
using UnityEngine.Rendering;

namespace KanagawaCaptain
{
    /// <summary>
    /// BepInEx identifies the plugin by the first string, so changing it makes the loader treat
    /// this as a different plugin.
    /// </summary>
    [BepInPlugin("com.gallaria.KanagawaCaptain", "KanagawaCaptain", "1.1.1")]
    public class KanagawaCaptainPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Start runs, which is why InstanceLogger uses a null-conditional and yields
        /// null before then.
        /// </summary>
        internal static KanagawaCaptainPlugin Instance { get; private set; }
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Filled once in Start and read later by both the shader swap and skin building, so both
        /// assume Start has already run.
        /// </summary>
        private static AssetBundle assetBundle;
        private static readonly List<Material> materialsWithRoRShader = new();

        private void Start()
        {
            // Set first so that InstanceLogger works for everything that runs afterwards,
            // including the deferred catalog callback.
            Instance = this;

            // AssetBundle Support
            using Stream assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("KanagawaCaptain.gallariakanagawacaptain");
            // The bundle must be loaded before ReplaceShaders below and before the catalog
            // callback, since both read materials and sprites from it.
            assetBundle = AssetBundle.LoadFromStream(assetStream);

            // BodyCatalog init
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Needed for localized skin names
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)),
                         (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Shaders
            ReplaceShaders();
        }

        /// <summary>
        /// The seven material paths are the same ones the skin's renderer infos load later, so the
        /// skin renders with the game's shader in place of the bundle's own.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/Captain/matCaptain.mat", "Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainChestArmor/matCaptainChestArmor.mat", "Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainCoat/matCaptainCoat.mat", "Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainGunArm/matCaptainGunArm.mat", "Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainHat/matCaptainHat.mat", "Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainHead/matCaptainHead.mat", "Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainUndercoat/matCaptainUndercoat.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the addressable shader is loaded, so every material
            // in the loop gets a ready shader.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var materialPath in materialPaths)
            {
                // LoadAsset returns null for a path missing from the bundle, so every listed path
                // must exist or the next line throws and stops Start.
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                // Keeps a reference to each material whose shader was swapped.
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Registered as a hook on Language.LoadStrings, so it runs each time any language loads
        /// its strings.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original runs first so the language's own strings are in place before this token
            // is added; the name is set in English for every language.
            orig.Invoke(self);
            self.SetStringByToken("GALLARIA_SKIN_KANAGAWA_CAPTAIN_NAME", "Kanagawa Captain");
        }

        /// <summary>
        /// Used as a hook on SkinDef.Awake; because it never invokes orig, the original Awake is
        /// skipped for any SkinDef created while the hook is active.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        private static void BodyCatalogInit()
        {
            // Awake is non-public, so it has to be found by reflection with NonPublic and Instance
            // flags.
            var awakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // CreateInstance runs Awake immediately, before any skin fields are set; the no-op
            // hook keeps that Awake from running on the half-built skin, and it is removed again
            // right after.
            HookEndpointManager.Add(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AddCaptainBodyKanagawaCaptainSkin();

            // Remove SkinDef dummy method
            HookEndpointManager.Remove(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        private static void AddCaptainBodyKanagawaCaptainSkin()
        {
            const string bodyName = "CaptainBody";
            const string skinName = "Kanagawa Captain";

            try
            {
                // Runs only after the body catalog is available, so the prefab lookup by name can
                // succeed.
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                var model = modelLocator.modelTransform.gameObject;
                var skinController = model.GetComponent<ModelSkinController>();

                // Created while the Awake hook is active, so its Awake does nothing.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Passing true includes inactive children, so renderers on disabled parts can
                // still be matched by name.
                var renderers = model.GetComponentsInChildren<Renderer>(true);

                // Each TryCatchThrow wraps a failure in an exception whose message is the step
                // label, which the catch at the end logs as the field causing the issue.
                TryCatchThrow("Icon", () => // Kanagawa Captain
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\KanagawaCaptain\\Icons\\Kanagawa CaptainIcon.png");
                });

                skin.name = skinName;
                skin.nameToken = "GALLARIA_SKIN_KANAGAWA_CAPTAIN_NAME";
                skin.rootObject = model;

                // Uses the controller's first skin as the base; an empty skins array throws here
                // and is reported as Base Skins.
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = new SkinDef[]
                    {
                        skinController.skins[0]
                    };
                });

                TryCatchThrow("Unlockable Name", () =>
                {
                    // With no unlockable the skin has no unlock requirement attached.
                    skin.unlockableDef = null;
                });

                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });

                // Each renderer is matched by exact name with First, which throws if no renderer
                // has that name; a missing CaptainHat, for example, is logged as Field causing
                // issue: Renderer Infos.
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new() // Captain
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/Captain/matCaptain.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "Captain"),
                        },
                        new() // CaptainChestArmor
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainChestArmor/matCaptainChestArmor.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CaptainChestArmor"),
                        },
                        new() // CaptainCoat
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainCoat/matCaptainCoat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CaptainCoat"),
                        },
                        new() // CaptainGunArm
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainGunArm/matCaptainGunArm.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CaptainGunArm"),
                        },
                        new() // CaptainHat
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainHat/matCaptainHat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CaptainHat"),
                        },
                        new() // CaptainHead
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainHead/matCaptainHead.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CaptainHead"),
                        },
                        new() // CaptainUndercoat
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/skinCaptainDefault/CaptainUndercoat/matCaptainUndercoat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CaptainUndercoat"),
                        },
                    };
                });

                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
                });

                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });

                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                // Add skin to skinController skins
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Array.Resize allocates a new array one longer and copies the old entries; with 3
                // skins the new skin lands at index 3.
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Replace old with new
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                // Reached when any step fails; e.Message holds the step label from TryCatchThrow
                // and InnerException holds the actual error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
        }

        /// <summary>
        /// Turns any exception from the action into one carrying only the label as message and the
        /// original as inner exception, so the outer catch can report both.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                // A null action is skipped rather than throwing.
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new Exception(message, e);
            }
        }
    }
}
