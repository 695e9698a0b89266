// Plays the host's part: lays the game's texts out, loads the plug-in as the mod loader does, runs a
// few frames and prints which fallbacks each text's font ended up with.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- GAME_FOLDER FONT_NAME...");
            return 2;
        }

        Application.dataPath = Path.Combine(Path.GetFullPath(args[0]), "Game_Data");

        TMP_Text[] texts =
            args
            .Skip(1)
            .Select(fontName => new TMP_Text { font = new TMP_FontAsset { name = fontName } })
            .ToArray();

        // The host creates the class marked [BepInPlugin], calls Awake once, then Update every frame.
        Type pluginType =
            typeof(Seifuku3CNRuntime).Assembly
            .GetTypes()
            .First(type => type.GetCustomAttribute<BepInPlugin>() != null);
        object plugin = Activator.CreateInstance(pluginType);
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;

        MethodInfo update = pluginType.GetMethod("Update", flags);

        pluginType.GetMethod("Awake", flags).Invoke(plugin, null);

        // Five frames half a second apart, so that the plug-in scans more than once.
        for (int frame = 0; frame < 5; frame++)
        {
            Time.unscaledTime = frame * 0.5f;
            update.Invoke(plugin, null);
        }

        foreach (TMP_Text text in texts)
        {
            TMP_FontAsset font = text.font;
            Console.WriteLine(
                font.name + ": " +
                (font.fallbackFontAssetTable == null
                    ? "no fallback"
                    : "fallback " + string.Join(", ", font.fallbackFontAssetTable.Select(fallback => fallback.name))));
        }

        return 0;
    }
}
