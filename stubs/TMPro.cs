// Stand-in for TextMeshPro, the engine's text renderer, which is not rebuilt here. It holds only
// what the plug-in calls: font assets made from a font file, which keep the values they were made
// with, and text components whose redraw does nothing.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static,
        Dynamic
    }

    public class TMP_FontAsset : Object
    {
        public List<TMP_FontAsset> fallbackFontAssetTable;

        public string fontFilePath { get; private set; }

        public int faceIndex { get; private set; }

        public int samplingPointSize { get; private set; }

        public int atlasPadding { get; private set; }

        public GlyphRenderMode renderMode { get; private set; }

        public int atlasWidth { get; private set; }

        public int atlasHeight { get; private set; }

        public AtlasPopulationMode atlasPopulationMode { get; private set; }

        public bool enableMultiAtlasSupport { get; private set; }

        public static TMP_FontAsset CreateFontAsset(
            string fontFilePath,
            int faceIndex,
            int samplingPointSize,
            int atlasPadding,
            GlyphRenderMode renderMode,
            int atlasWidth,
            int atlasHeight)
        {
            return CreateFontAsset(
                fontFilePath,
                faceIndex,
                samplingPointSize,
                atlasPadding,
                renderMode,
                atlasWidth,
                atlasHeight,
                AtlasPopulationMode.Static,
                false);
        }

        private static TMP_FontAsset CreateFontAsset(
            string fontFilePath,
            int faceIndex,
            int samplingPointSize,
            int atlasPadding,
            GlyphRenderMode renderMode,
            int atlasWidth,
            int atlasHeight,
            AtlasPopulationMode atlasPopulationMode,
            bool enableMultiAtlasSupport)
        {
            // A missing file, or one whose first four bytes match neither OpenType signature,
            // gives null here. The real method hands the file to the font engine, which also reads
            // other formats such as TrueType collections.
            if (!StartsWithFontHeader(fontFilePath))
            {
                return null;
            }

            return new TMP_FontAsset
            {
                fontFilePath = fontFilePath,
                faceIndex = faceIndex,
                samplingPointSize = samplingPointSize,
                atlasPadding = atlasPadding,
                renderMode = renderMode,
                atlasWidth = atlasWidth,
                atlasHeight = atlasHeight,
                atlasPopulationMode = atlasPopulationMode,
                enableMultiAtlasSupport = enableMultiAtlasSupport
            };
        }

        // An OpenType file starts with "OTTO" (CFF outlines) or 00 01 00 00 (TrueType outlines).
        private static bool StartsWithFontHeader(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            byte[] header = new byte[4];

            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Read(header, 0, 4) != 4)
                {
                    return false;
                }
            }

            return
                (header[0] == 'O' && header[1] == 'T' && header[2] == 'T' && header[3] == 'O') ||
                (header[0] == 0 && header[1] == 1 && header[2] == 0 && header[3] == 0);
        }
    }

    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }

        // The renderer is not rebuilt, so a redraw does nothing here.
        public virtual void SetAllDirty()
        {
        }

        public virtual void ForceMeshUpdate(
            bool ignoreActiveState = false,
            bool forceTextReparsing = false)
        {
        }
    }
}
