/*
 * Adds a Chinese TextMeshPro font as a fallback to a fixed set of the game's font assets at
 * runtime. Awake builds that font from an OpenType file in a folder beside the game's data folder.
 * It picks a CreateFontAsset overload through reflection and fills the overload's arguments by
 * parameter type and name. Once cnFont exists, Update scans all loaded TMP_Text objects at most
 * once per second of unscaled time. The scan appends the fallback to each matching font's fallback
 * table once and forces each matching text to rebuild its mesh once. If font creation fails,
 * cnFont stays null and Update returns at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

[BepInPlugin("seifuku3.cn.runtime", "Seifuku3 Chinese Runtime", "1.1.0")]
public sealed class Seifuku3CNRuntime : BaseUnityPlugin
{
    /// <summary>
    /// Compared exactly against font.name in Update; texts whose font has any other name are
    /// skipped.
    /// </summary>
    private static readonly HashSet<string> TargetFonts =
        new HashSet<string>
        {
            "GenJyuuGothic-Monospace-Bold SDF",
            "SourceHanSansJP-Bold SDF",
            "GenShinGothic-P-Medium SDF"
        };

    /// <summary>
    /// Instance IDs of font assets whose fallback table has already been handled, so each asset is
    /// edited once while the plugin lives.
    /// </summary>
    private readonly HashSet<int> patchedFonts =
        new HashSet<int>();

    /// <summary>
    /// Instance IDs of texts rebuilt so far. An ID is added only after a refresh that did not
    /// throw, so a text that failed is tried again on the next scan.
    /// </summary>
    private readonly HashSet<int> refreshedTexts =
        new HashSet<int>();

    private TMP_FontAsset cnFont;
    /// <summary>
    /// Starts at 0, so the first Update after the font is created scans immediately.
    /// </summary>
    private float nextScan;

    private void Awake()
    {
        Logger.LogInfo(
            "Seifuku3 Chinese Runtime loaded");

        // Any exception from font creation is logged instead of thrown, which leaves cnFont null
        // and disables scanning.
        try
        {
            cnFont = CreateChineseFont();

            if (cnFont == null)
            {
                Logger.LogError(
                    "Unable to create Chinese font");

                return;
            }

            Logger.LogInfo(
                "Chinese fallback ready");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
        }
    }

    private TMP_FontAsset CreateChineseFont()
    {
        // Application.dataPath is the game's data folder; appending ".." and normalizing gives its
        // parent folder.
        string gameRoot =
            Path.GetFullPath(
                Path.Combine(
                    Application.dataPath,
                    ".."));

        string fontPath =
            Path.Combine(
                gameRoot,
                "CNTool_Data",
                "runtime",
                "SourceHanSansSC-Bold.otf");

        Logger.LogInfo(
            "Chinese font: " +
            fontPath);

        if (!File.Exists(fontPath))
        {
            Logger.LogError(
                "Font missing: " +
                fontPath);

            return null;
        }

        MethodInfo bestMethod = null;

        // Scans every static CreateFontAsset overload, public or not. It keeps those whose first
        // parameter is a string for the font path and whose parameters are all of a type the
        // argument loop below can supply.
        foreach (
            MethodInfo method
            in typeof(TMP_FontAsset).GetMethods(
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.Static
            )
        )
        {
            if (method.Name != "CreateFontAsset")
            {
                continue;
            }

            ParameterInfo[] parameters =
                method.GetParameters();

            if (parameters.Length == 0)
            {
                continue;
            }

            if (parameters[0].ParameterType !=
                typeof(string))
            {
                continue;
            }

            bool compatible = true;

            foreach (ParameterInfo parameter
                     in parameters)
            {
                Type type =
                    parameter.ParameterType;

                if (
                    type != typeof(string) &&
                    type != typeof(int) &&
                    type != typeof(bool) &&
                    type !=
                    typeof(
                        GlyphRenderMode
                    ) &&
                    type !=
                    typeof(
                        AtlasPopulationMode
                    )
                )
                {
                    compatible = false;
                    break;
                }
            }

            if (!compatible)
            {
                continue;
            }

            // The compatible overload with the most parameters wins, and on a tie the one found
            // first is kept. For example, with candidates of 1 and 7 parameters, the 7-parameter
            // one is chosen.
            if (bestMethod == null ||
                parameters.Length >
                bestMethod.GetParameters().Length)
            {
                bestMethod = method;
            }
        }

        if (bestMethod == null)
        {
            Logger.LogError(
                "Compatible path CreateFontAsset " +
                "overload not found");

            return null;
        }

        Logger.LogInfo(
            "CreateFontAsset: " +
            bestMethod.ToString());

        ParameterInfo[] pars =
            bestMethod.GetParameters();

        object[] args =
            new object[pars.Length];

        // Arguments are filled by parameter type, and int parameters are further chosen by their
        // lowercased name. Every string parameter receives the font path, not only the first.
        for (int i = 0;
             i < pars.Length;
             i++)
        {
            ParameterInfo p = pars[i];
            Type t = p.ParameterType;

            string name =
                (p.Name ?? "")
                .ToLowerInvariant();

            if (t == typeof(string))
            {
                args[i] = fontPath;
                continue;
            }

            if (t == typeof(int))
            {
                // The name checks run in order and the first match wins. For example, "faceIndex"
                // gets 0, "samplingPointSize" gets 48, "atlasPadding" gets 5, and "atlasWidth"
                // gets 2048. An int whose name matches none of these gets 0.
                if (name.Contains("face"))
                {
                    args[i] = 0;
                }
                else if (
                    name.Contains("sampling") ||
                    name.Contains("point")
                )
                {
                    args[i] = 48;
                }
                else if (
                    name.Contains("padding")
                )
                {
                    args[i] = 5;
                }
                else if (
                    name.Contains("width") ||
                    name.Contains("height")
                )
                {
                    args[i] = 2048;
                }
                else
                {
                    args[i] = 0;
                }
                continue;
            }

            if (
                t ==
                typeof(
                    GlyphRenderMode
                )
            )
            {
                args[i] =
                    GlyphRenderMode
                    .SDFAA;
                continue;
            }

            if (
                t ==
                typeof(
                    AtlasPopulationMode
                )
            )
            {
                args[i] =
                    AtlasPopulationMode
                    .Dynamic;
                continue;
            }

            if (t == typeof(bool))
            {
                // Every bool parameter is set to true, whatever its name.
                args[i] = true;
                continue;
            }

            Logger.LogError(
                "Unsupported parameter: " +
                t.FullName);

            return null;
        }

        // The method is static, so the target is null. The cast uses as, so a return value of
        // another type is also treated as null.
        TMP_FontAsset asset =
            bestMethod.Invoke(
                null,
                args
            ) as TMP_FontAsset;

        if (asset == null)
        {
            Logger.LogError(
                "CreateFontAsset returned null");

            return null;
        }

        asset.name =
            "Seifuku3 Chinese Fallback";

        Logger.LogInfo(
            "Chinese TMP font created");

        return asset;
    }

    private void Update()
    {
        if (cnFont == null)
        {
            return;
        }

        // Uses unscaled time, so the once-per-second scan keeps running when Time.timeScale is 0.
        if (Time.unscaledTime < nextScan)
        {
            return;
        }

        nextScan =
            Time.unscaledTime + 1.0f;

        // FindObjectsOfTypeAll also returns inactive objects and objects not in a scene, so text
        // in hidden UI is patched as well.
        TMP_Text[] texts =
            Resources
            .FindObjectsOfTypeAll<TMP_Text>();

        if (texts == null)
        {
            return;
        }

        foreach (TMP_Text text in texts)
        {
            if (text == null)
            {
                continue;
            }

            if (text.font == null)
            {
                continue;
            }

            TMP_FontAsset font =
                text.font;

            string fontName =
                font.name;

            if (!TargetFonts.Contains(
                    fontName))
            {
                continue;
            }

            // Fonts are tracked by instance ID because many texts share one asset; after the first
            // text, later texts with the same font skip straight to the refresh step.
            int fontId =
                font.GetInstanceID();

            if (
                !patchedFonts.Contains(
                    fontId
                )
            )
            {
                List<TMP_FontAsset> fallbacks =
                    font
                    .fallbackFontAssetTable;

                // A missing table is replaced by a new list assigned back to the font. The
                // Contains check below keeps cnFont from being added twice when the table already
                // holds it.
                if (fallbacks == null)
                {
                    fallbacks =
                        new List<
                            TMP_FontAsset
                        >();

                    font
                        .fallbackFontAssetTable =
                        fallbacks;
                }

                if (
                    !fallbacks.Contains(
                        cnFont
                    )
                )
                {
                    fallbacks.Add(
                        cnFont
                    );
                }

                // The font is marked as done even when cnFont was already present and nothing was
                // added.
                patchedFonts.Add(
                    fontId
                );

                Logger.LogInfo(
                    "Fallback attached: " +
                    fontName
                );
            }

            int textId =
                text.GetInstanceID();

            if (
                !refreshedTexts.Contains(
                    textId
                )
            )
            {
                try
                {
                    // SetAllDirty flags the text for rebuild, and ForceMeshUpdate(true, true)
                    // regenerates it right away even when inactive, reparsing the text. This way
                    // characters missing from the original font are looked up again in the new
                    // fallback.
                    text.SetAllDirty();
                    text.ForceMeshUpdate(
                        true,
                        true
                    );

                    refreshedTexts.Add(
                        textId
                    );
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(
                        "TMP refresh failed: " +
                        ex.Message
                    );
                }
            }
        }
    }
}
