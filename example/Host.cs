// The start: plays the plug-in loader and the game around the plug-in, in their order, and prints the captain's outfits.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;

public static class Host
{
    public static readonly string[] CaptainParts = { "Captain", "CaptainChestArmor", "CaptainCoat", "CaptainGunArm", "CaptainHat", "CaptainHead", "CaptainUndercoat" };

    public static void Main(string[] args)
    {
        LoadPlugin();
        var english = StartGame(args.Length > 0 ? args : CaptainParts, new SkinDef { name = "skinCaptainDefault", nameToken = "CAPTAIN_DEFAULT_SKIN_NAME" });
        foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("CaptainBody"))])
        {
            Console.WriteLine($"Outfit {skin.name}: \"{english.GetLocalizedStringByToken(skin.nameToken)}\", icon {skin.icon?.name}, base {string.Join(", ", skin.baseSkins?.Select(baseSkin => baseSkin.name) ?? Array.Empty<string>())}");
            foreach (var info in skin.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
            {
                Console.WriteLine($"  {info.renderer.name}: {info.defaultMaterial?.name} with shader {info.defaultMaterial?.shader?.name}, shadows {info.defaultShadowCastingMode}");
            }
        }
    }

    /// <summary>As the loader: finds the plug-in by its attribute, adds it to a GameObject and calls its Start.</summary>
    public static void LoadPlugin()
    {
        var pluginType = Assembly.Load("KanagawaCaptain").GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
        var attribute = pluginType.GetCustomAttribute<BepInPlugin>();
        Console.WriteLine($"Loading [{attribute.Name} {attribute.Version}]");
        var plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
        pluginType.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    /// <summary>As the game: builds the captain with a renderer for each part, sets the body catalog and loads the English strings.</summary>
    public static Language StartGame(string[] parts, params SkinDef[] skins)
    {
        var model = new GameObject("mdlCaptain");
        foreach (var part in parts)
        {
            var child = new GameObject(part);
            child.AddComponent<Renderer>();
            child.transform.SetParent(model.transform);
        }
        model.AddComponent<ModelSkinController>().skins = skins;
        var body = new GameObject("CaptainBody");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        BodyCatalog.SetBodyPrefabs(new[] { body });
        var english = new Language();
        english.LoadStrings();
        return english;
    }
}
