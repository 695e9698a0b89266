using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using Xunit;

// The stand-ins keep static state (the object registry, the data path and the clock).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    private const string Target = "SourceHanSansJP-Bold SDF";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own random folder, which
    /// Dispose deletes with everything in it.
    /// </summary>
    private readonly string gameRoot =
        Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    private readonly Seifuku3CNRuntime plugin = new Seifuku3CNRuntime();

    public void Dispose()
    {
        Directory.Delete(gameRoot, true);
    }

    /// <summary>
    /// Does the host's part: lays out the game folder, with the font file when one is given,
    /// and calls Awake at time 0.
    /// </summary>
    private void Start(byte[] fontFile)
    {
        // The font goes in CNTool_Data/runtime, next to Game_Data. For example, with root R and
        // dataPath R/Game_Data, Job1 expects the fallback to read
        // R/CNTool_Data/runtime/SourceHanSansSC-Bold.otf.
        string runtime = Path.Combine(gameRoot, "CNTool_Data", "runtime");
        Directory.CreateDirectory(runtime);
        // A null array writes no file, so the plug-in finds nothing to load.
        if (fontFile != null)
        {
            File.WriteAllBytes(Path.Combine(runtime, "SourceHanSansSC-Bold.otf"), fontFile);
        }

        Application.dataPath = Path.Combine(gameRoot, "Game_Data");
        Time.unscaledTime = 0f;
        Call("Awake");
    }

    private void StartWithFont()
    {
        // The stub reads only the first four bytes, so "OTTO" plus padding is enough to pass as a
        // font file.
        Start(new byte[] { (byte)'O', (byte)'T', (byte)'T', (byte)'O', 0, 0 });
    }

    private void UpdateAt(float time)
    {
        Time.unscaledTime = time;
        Call("Update");
    }

    private void Call(string method)
    {
        typeof(Seifuku3CNRuntime)
            .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(plugin, null);
    }

    /// <summary>
    /// Making the text registers it, so only scans that run after this call can find it.
    /// </summary>
    private static RecordingText TextWith(string fontName)
    {
        return new RecordingText { font = new TMP_FontAsset { name = fontName } };
    }

    [Fact]
    public void Job1_BuildsDynamicFallbackFromTheGamesFontFile()
    {
        RecordingText text = TextWith(Target);
        StartWithFont();
        UpdateAt(0f);

        TMP_FontAsset fallback = Assert.Single(text.font.fallbackFontAssetTable);
        Assert.Equal("Seifuku3 Chinese Fallback", fallback.name);
        Assert.Equal(
            Path.Combine(gameRoot, "CNTool_Data", "runtime", "SourceHanSansSC-Bold.otf"),
            fallback.fontFilePath);
        Assert.Equal(AtlasPopulationMode.Dynamic, fallback.atlasPopulationMode);
        Assert.True(fallback.enableMultiAtlasSupport);
        // The six values are compared as one array, so a mismatch shows all of them together.
        Assert.Equal(
            new object[] { 0, 48, 5, 2048, 2048, GlyphRenderMode.SDFAA },
            new object[]
            {
                fallback.faceIndex, fallback.samplingPointSize, fallback.atlasPadding,
                fallback.atlasWidth, fallback.atlasHeight, fallback.renderMode
            });
    }

    [Fact]
    public void Job2_AttachesToTargetFontsOnlyAndRedrawsEachTextOnce()
    {
        RecordingText[] targets =
        {
            TextWith("GenJyuuGothic-Monospace-Bold SDF"),
            TextWith(Target),
            TextWith("GenShinGothic-P-Medium SDF")
        };
        RecordingText other = TextWith("Arial SDF");
        // The lowercase copy of the target name must stay untouched, so name matching is
        // case-sensitive.
        RecordingText otherCase = TextWith("sourcehansansjp-bold sdf");
        StartWithFont();

        // These three scans are each at least a second apart, so all of them run. Each target
        // still ends with exactly one fallback and one pair of redraw calls, so a text that was
        // already handled is not redrawn.
        UpdateAt(0f);
        UpdateAt(1f);
        UpdateAt(2.5f);

        foreach (RecordingText text in targets)
        {
            Assert.Equal("Seifuku3 Chinese Fallback", Assert.Single(text.font.fallbackFontAssetTable).name);
            Assert.Equal(new[] { "SetAllDirty", "ForceMeshUpdate(True, True)" }, text.Calls);
        }
        foreach (RecordingText text in new[] { other, otherCase })
        {
            Assert.Null(text.font.fallbackFontAssetTable);
            Assert.Empty(text.Calls);
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData(new byte[] { (byte)'w', (byte)'O', (byte)'F', (byte)'F' })]
    public void NoUsableFontFile_LeavesEveryFontAlone(byte[] fontFile)
    {
        RecordingText text = TextWith(Target);
        Start(fontFile);
        UpdateAt(0f);

        Assert.Null(text.font.fallbackFontAssetTable);
        Assert.Empty(text.Calls);
    }

    /// <summary>
    /// Trace: a scan runs at 0, then 0.9 is under a second later, so `late` is not found; at 1.0
    /// the gap reaches one second and it is.
    /// </summary>
    [Fact]
    public void ScansAtMostOncePerSecond()
    {
        StartWithFont();
        UpdateAt(0f);
        RecordingText late = TextWith(Target);

        UpdateAt(0.9f);
        Assert.Null(late.font.fallbackFontAssetTable);

        UpdateAt(1f);
        Assert.Single(late.font.fallbackFontAssetTable);
    }

    /// <summary>
    /// Two texts share one font, yet the fallback is added only once, and after the entry that was
    /// already there.
    /// </summary>
    [Fact]
    public void SharedFontGetsFallbackOnceAfterExistingOnes()
    {
        TMP_FontAsset existing = new TMP_FontAsset { name = "Existing" };
        TMP_FontAsset font = new TMP_FontAsset { name = Target };
        font.fallbackFontAssetTable = new List<TMP_FontAsset> { existing };
        new RecordingText { font = font };
        new RecordingText { font = font };
        StartWithFont();

        UpdateAt(0f);

        Assert.Equal(2, font.fallbackFontAssetTable.Count);
        Assert.Same(existing, font.fallbackFontAssetTable[0]);
        Assert.Equal("Seifuku3 Chinese Fallback", font.fallbackFontAssetTable[1].name);
    }

    /// <summary>
    /// The first ForceMeshUpdate throws at 0, the redraw is repeated at 1 and succeeds, and the
    /// scan at 2 adds no calls, which leaves four entries.
    /// </summary>
    [Fact]
    public void FailedRedrawIsRetriedOnNextScan()
    {
        RecordingText text = TextWith(Target);
        text.FailuresLeft = 1;
        StartWithFont();

        UpdateAt(0f);
        UpdateAt(1f);
        UpdateAt(2f);

        Assert.Equal(
            new[] { "SetAllDirty", "ForceMeshUpdate(True, True)", "SetAllDirty", "ForceMeshUpdate(True, True)" },
            text.Calls);
    }

    /// <summary>
    /// A text whose redraw calls are recorded, and whose ForceMeshUpdate can be made to throw.
    /// </summary>
    private sealed class RecordingText : TMP_Text
    {
        public readonly List<string> Calls = new List<string>();

        public int FailuresLeft;

        public override void SetAllDirty()
        {
            Calls.Add("SetAllDirty");
        }

        public override void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Calls.Add("ForceMeshUpdate(" + ignoreActiveState + ", " + forceTextReparsing + ")");
            // The call is recorded before any throw, so failed attempts still appear. With the
            // post-decrement, a value of 1 makes only the first call throw.
            if (FailuresLeft-- > 0)
            {
                throw new InvalidOperationException("mesh");
            }
        }
    }
}
