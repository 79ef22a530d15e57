/*
 * Tests the font work on the game's inbuild bundle: a preview job writes atlas PNGs and a patched
 * bundle, --kopyaya writes a bundle whose fonts cover the translation, and FontPatcher.Patch is
 * run twice directly to see the atlas grow while old glyphs stay. CheckFont opens a written bundle
 * with AssetsTools.NET and, for each MonoBehaviour, follows its first atlas texture to check
 * sizes, inline storage and ink under each requested glyph. Two tests change process-wide state,
 * Updater.DataRoot or the FONTCONFIG_FILE variable, and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using RobRunTurkce;
using Xunit;

namespace RobRunCN.Tests
{
    public class FontTests
    {
        /// <summary>
        /// The preview job leaves its patched bundle at this fixed temp path, shared by every run
        /// on the machine.
        /// </summary>
        static readonly string PreviewBundle = Path.Combine(Path.GetTempPath(), "RobRunTurkceYama-onizleme", "inbuild_assets_all.bundle");

        [Fact]
        public void FontPreviewPrintsFontLinesAndWritesPngs()
        {
            using (var t = new TestGame())
            {
                string dir = Path.Combine(t.Root, "onizleme");
                var (code, output) = t.RunOnGame("--font-onizleme", dir);
                Assert.Equal(0, code);
                // Both fonts start with 95 glyphs; only the start of the line is checked, since
                // the added count depends on the translation.
                Assert.Contains("Main SDF：原有 95 个字形，新增 ", output);
                Assert.Contains("Title SDF：原有 95 个字形，新增 ", output);
                string[] pngs = Directory.GetFiles(dir, "*.png");
                Assert.Equal(2, pngs.Length);
                // Each atlas PNG must be taller than 256 pixels.
                foreach (string png in pngs)
                    using (var bmp = new Bitmap(png))
                        Assert.True(bmp.Height > 256);
            }
        }

        [Fact]
        public void CopyToWritesFontWithTheTranslationsGlyphs()
        {
            using (var t = new TestGame())
            {
                string dir = Path.Combine(t.Root, "kopya");
                var (code, output) = t.RunOnGame("--kopyaya", dir);
                Assert.Equal(0, code);
                // One atlas per font, and every character of the translation's charset must have a
                // glyph with ink.
                Assert.Equal(2, CheckFont(Path.Combine(dir, "inbuild_assets_all.bundle"), FontPatcher.Charset()).Count);
            }
        }

        [Fact]
        public void SecondRunOverPatchedFontComposesNothing()
        {
            using (var t = new TestGame())
            {
                string dir = Path.Combine(t.Root, "onizleme");
                Assert.Equal(0, t.RunOnGame("--font-onizleme", dir).Code);
                // Puts the preview's patched bundle in place of the game's, so the second preview
                // sees fonts that already hold every needed glyph.
                File.Copy(PreviewBundle, Path.Combine(t.BundleDir, "inbuild_assets_all.bundle"), true);
                Directory.Delete(dir, true);
                var (code, output) = t.RunOnGame("--font-onizleme", dir);
                Assert.Equal(0, code);
                Assert.Contains("Main SDF：原有 ", output);
                // The no-op message appears once per font, no line reports added glyphs, and no
                // preview folder is written.
                Assert.Equal(2, output.Split(new[] { "译文所需字形已齐全，未新增" }, StringSplitOptions.None).Length - 1);
                Assert.DoesNotContain("新增 ", output);
                Assert.False(Directory.Exists(dir));
            }
        }

        // The stand-in's atlases are streamed from the .resS entry; the patched bundle holds them
        // inline, so patching it again grows an inline atlas. Control characters get no glyph, an
        // ideographic space an empty one.
        [Fact]
        public void PatchGrowsStreamedThenInlineAtlasKeepingOldGlyphs()
        {
            using (var t = new TestGame())
            {
                string src = Path.Combine(t.BundleDir, "inbuild_assets_all.bundle");
                string once = Path.Combine(t.Root, "once.bundle"), twice = Path.Combine(t.Root, "twice.bundle");
                HashSet<char> charset = FontPatcher.Charset(), had = FontPatcher.FontChars(src);
                Assert.Equal(95, had.Count);
                // Composed counts glyphs added across both fonts, so it is twice the number of
                // charset characters missing from the 95: with 40 missing, 80.
                Assert.Equal(2 * charset.Count(c => !had.Contains(c)), FontPatcher.Patch(src, once, null).Composed);
                List<byte[]> before = CheckFont(once, charset);
                // Assert.Subset takes the superset first: every charset character must now be in
                // the font.
                Assert.Subset(FontPatcher.FontChars(once), charset);

                string old = Updater.DataRoot;
                Updater.DataRoot = Path.Combine(t.Root, "data");
                try
                {
                    Directory.CreateDirectory(Updater.DataRoot);
                    // A newer translation file in the redirected data folder, whose only text
                    // brings 龘, an ideographic space, 开 and the control characters newline and
                    // tab.
                    File.WriteAllText(Path.Combine(Updater.DataRoot, "ceviri.json"),
                        "{ \"surum\": \"99.0\", \"metinler\": [ { \"tablo\": \"UI\", \"anahtar\": \"menu.play\", " +
                        "\"ingilizce\": \"Play\", \"ceviri\": \"龘\\u3000开始\\n\\t\" } ] }", Encoding.UTF8);
                    var r = FontPatcher.Patch(once, twice, null);
                    // 开 is already present and the control characters get no glyph, so two glyphs
                    // are added per font, four in all.
                    Assert.Equal(4, r.Composed);
                    // Main SDF now starts from 95 plus what the first patch added.
                    Assert.Contains($"Main SDF：原有 {95 + charset.Count(c => !had.Contains(c))} 个字形，新增 2 个", r.Lines);
                    List<byte[]> after = CheckFont(twice, new[] { '龘', '\u3000', '开' });
                    // Each new atlas must begin with the old atlas's bytes, so earlier glyph
                    // pixels survive the growth.
                    for (int i = 0; i < 2; i++)
                        Assert.Equal(before[i], after[i].Take(before[i].Length));
                }
                finally { Updater.DataRoot = old; }
            }
        }

        [Fact]
        public void MissingChineseSystemFontFailsInChinese()
        {
            using (var t = new TestGame())
            {
                // Fontconfig with no font directories: no Chinese family is installed.
                string conf = Path.Combine(t.Root, "fonts.conf");
                // An empty fontconfig; the child process inherits the variable because its start
                // info copies this process's environment.
                File.WriteAllText(conf, "<?xml version=\"1.0\"?><fontconfig></fontconfig>");
                Environment.SetEnvironmentVariable("FONTCONFIG_FILE", conf);
                try
                {
                    var (code, output) = t.RunOnGame("--font-onizleme", Path.Combine(t.Root, "onizleme"));
                    Assert.Equal(1, code);
                    Assert.Contains("错误: 系统中未找到中文字体", output);
                }
                finally { Environment.SetEnvironmentVariable("FONTCONFIG_FILE", null); }
            }
        }

        /// <summary>
        /// Checks each font of the bundle: its atlas is inline and as large as the texture and font
        /// say, each of chars has a glyph whose rect lies inside the atlas with ink under it (an
        /// empty glyph only an advance). Returns the atlases.
        /// </summary>
        static List<byte[]> CheckFont(string bundle, IEnumerable<char> chars)
        {
            var atlases = new List<byte[]>();
            var am = new AssetsManager();
            // The try/finally unloads the files the manager opened, even when an assertion fails.
            try
            {
                // Only the first assets file in the bundle is inspected.
                AssetsFileInstance inst = am.LoadAssetsFileFromBundle(BundleIO.Open(am, bundle), 0);
                // Every MonoBehaviour in it is taken to be a font asset.
                foreach (AssetFileInfo info in inst.file.GetAssetsOfType(AssetClassID.MonoBehaviour))
                {
                    AssetTypeValueField font = am.GetBaseField(inst, info);
                    // Follows the font's first atlas texture by its path ID.
                    long texId = font["m_AtlasTextures.Array"].Children[0]["m_PathID"].AsLong;
                    AssetTypeValueField tex = am.GetBaseField(inst, inst.file.AssetInfos.First(i => i.PathId == texId));
                    int w = tex["m_Width"].AsInt, h = tex["m_Height"].AsInt;
                    byte[] atlas = tex["image data"].AsByteArray;
                    // One byte per pixel: a 512 by 1024 atlas must hold 524288 bytes, and a zero
                    // stream size means the pixels are inline rather than in a separate resource.
                    Assert.Equal(w * h, atlas.Length);
                    Assert.Equal(atlas.Length, tex["m_CompleteImageSize"].AsInt);
                    Assert.Equal(0u, tex["m_StreamData.size"].AsUInt);
                    Assert.Equal((w, h), (font["m_AtlasWidth"].AsInt, font["m_AtlasHeight"].AsInt));
                    // Glyphs are keyed by index so each character entry maps to its glyph; a
                    // duplicate index or character would throw here.
                    var glyphs = font["m_GlyphTable.Array"].Children.ToDictionary(g => g["m_Index"].AsUInt);
                    var byChar = font["m_CharacterTable.Array"].Children.ToDictionary(c => (char)c["m_Unicode"].AsUInt, c => glyphs[c["m_GlyphIndex"].AsUInt]);
                    foreach (char c in chars)
                    {
                        AssetTypeValueField g = byChar[c], r = g["m_GlyphRect"];
                        int x = r["m_X"].AsInt, y = r["m_Y"].AsInt, gw = r["m_Width"].AsInt, gh = r["m_Height"].AsInt;
                        Assert.True(x >= 0 && y >= 0 && x + gw <= w && y + gh <= h, "rect of " + c);
                        // A zero-width glyph holds no ink and only needs a positive advance;
                        // otherwise some byte in the rect must be nonzero, addressed row-major, so
                        // x 10, y 20 in a 512-wide atlas starts at 20*512+10 = 10250.
                        if (gw == 0) Assert.True(g["m_Metrics.m_HorizontalAdvance"].AsFloat > 0, "advance of " + c);
                        else Assert.True(Enumerable.Range(0, gh).Any(row => Enumerable.Range(0, gw).Any(col => atlas[(y + row) * w + x + col] > 0)), "ink of " + c);
                    }
                    atlases.Add(atlas);
                }
            }
            finally { am.UnloadAll(true); }
            return atlases;
        }
    }
}
