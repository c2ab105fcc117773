using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using KanagawaCaptain;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

// The plug-in's state is static, so the tests of this one class run one at a time. Each sets the
// game's catalog and then starts the plug-in as the example's loader does.
public class KanagawaCaptainPluginTests
{
    /// <summary>
    /// The Addressables stub keeps the first object made for each key, so every call returns the
    /// same Shader and Assert.Same can tell whether the plug-in used it.
    /// </summary>
    private static Shader GameShader => Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();

    /// <summary>
    /// The game starts first so the catalog already holds this test's bodies when the plug-in
    /// loads; once the catalog is available, ResourceAvailability runs any later CallWhenAvailable
    /// callback at once.
    /// </summary>
    private static void StartPlugin(string[] parts, params SkinDef[] skins)
    {
        Host.StartGame(parts, skins);
        Host.LoadPlugin();
    }

    [Fact]
    public void StartGivesEachBundleMaterialTheGameShader()
    {
        StartPlugin(Host.CaptainParts, new SkinDef());
        // The field is private and static, so it is read by reflection.
        var bundle = (AssetBundle)typeof(KanagawaCaptainPlugin).GetField("assetBundle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        using var archive = new ZipArchive(typeof(KanagawaCaptainPlugin).Assembly.GetManifestResourceStream("KanagawaCaptain.gallariakanagawacaptain"));
        // The bundle stub keeps each asset after its first load, so these are the same Material
        // objects the plug-in got from the bundle.
        var materials = archive.Entries.Where(entry => entry.FullName.EndsWith(".mat")).Select(entry => bundle.LoadAsset<Material>(entry.FullName)).ToList();
        Assert.Equal(7, materials.Count);
        Assert.All(materials, material => Assert.Same(GameShader, material.shader));
    }

    [Fact]
    public void LoadStringsSetsTheOutfitName()
    {
        StartPlugin(Host.CaptainParts, new SkinDef());
        // The stub's LoadStrings clears the table, so the name is present only if plug-in code
        // runs during or after that call.
        var language = new Language();
        language.LoadStrings();
        // A missing token comes back unchanged, so a failure shows the token instead of the name.
        Assert.Equal("Kanagawa Captain", language.GetLocalizedStringByToken("GALLARIA_SKIN_KANAGAWA_CAPTAIN_NAME"));
    }

    [Fact]
    public void AvailableCatalogGivesTheCaptainTheOutfit()
    {
        var existing = new SkinDef();
        StartPlugin(Host.CaptainParts, existing);
        var model = BodyCatalog.FindBodyPrefab("CaptainBody").GetComponent<ModelLocator>().modelTransform.gameObject;
        var skins = model.GetComponent<ModelSkinController>().skins;
        // Same, not Equal: the catalog and the controller must hold one array object.
        Assert.Same(skins, BodyCatalog.skins[0]);
        Assert.Equal(2, skins.Length);
        Assert.Same(existing, skins[0]);
        var skin = skins[1];
        Assert.Equal(("Kanagawa Captain", "GALLARIA_SKIN_KANAGAWA_CAPTAIN_NAME", "Kanagawa CaptainIcon"), (skin.name, skin.nameToken, skin.icon.name));
        Assert.Same(model, skin.rootObject);
        Assert.Equal(new[] { existing }, skin.baseSkins);
        Assert.Null(skin.unlockableDef);
        Assert.Empty(skin.gameObjectActivations);
        Assert.Empty(skin.meshReplacements);
        Assert.Empty(skin.minionSkinReplacements);
        Assert.Empty(skin.projectileGhostReplacements);
        // Order matters: the model has no Renderer of its own, so this is each part's renderer in
        // SetParent order, and the infos must follow it.
        Assert.Equal(model.GetComponentsInChildren<Renderer>(true), skin.rendererInfos.Select(info => info.renderer));
        Assert.All(skin.rendererInfos, info =>
        {
            // For example, the renderer on the CaptainHat part must get a material named
            // matCaptainHat.
            Assert.Equal("mat" + info.renderer.name, info.defaultMaterial.name);
            Assert.Same(GameShader, info.defaultMaterial.shader);
            Assert.Equal(ShadowCastingMode.On, info.defaultShadowCastingMode);
            Assert.False(info.ignoreOverlays);
        });
        // SkinDef's Awake runs again once the outfit is built, and fails on a SkinDef with no fields set.
        Assert.Throws<ArgumentNullException>(() => ScriptableObject.CreateInstance<SkinDef>());
    }

    [Theory]
    [InlineData(0, null, "Base Skins", "System.IndexOutOfRangeException")]
    [InlineData(1, "CaptainHat", "Renderer Infos", "System.InvalidOperationException")]
    public void FailingStepIsLoggedAndAddsNoOutfit(int existingOutfits, string missingPart, string field, string error)
    {
        // With no existing outfit, the base-skin step fails; with one outfit but no CaptainHat
        // part, the renderer step fails instead.
        var skins = Enumerable.Range(0, existingOutfits).Select(_ => new SkinDef()).ToArray();
        var console = Console.Out;
        var log = new StringWriter();
        // The logger stub writes to Console, so the output is captured here; finally restores the
        // console even if loading throws.
        Console.SetOut(log);
        try
        {
            StartPlugin(Host.CaptainParts.Where(part => part != missingPart).ToArray(), skins);
        }
        finally
        {
            Console.SetOut(console);
        }
        // The prefixes come from ManualLogSource, which tags each line with the level and the
        // plugin's Name.
        Assert.Contains("[Warning:KanagawaCaptain] Failed to add \"Kanagawa Captain\" skin to \"CaptainBody\"", log.ToString());
        Assert.Contains($"[Warning:KanagawaCaptain] Field causing issue: {field}", log.ToString());
        Assert.Contains($"[Error  :KanagawaCaptain] {error}", log.ToString());
        // The catalog still holds the test's own array, so no outfit was added.
        Assert.Same(skins, BodyCatalog.skins[0]);
    }
}
