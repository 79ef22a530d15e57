/*
 * Adds missing translation characters to the font assets in an asset bundle and writes the patched
 * bundle to a new path. Charset collects the characters of the active translation. Fonts finds
 * each MonoBehaviour that has a character table. Patch compares each font's table with that set.
 * AddGlyphs has Render draw the missing characters with an installed Chinese family, packs them in
 * new rows above the existing one-byte-per-pixel atlas, and appends glyph, character and used-rect
 * entries. The edited font and texture are queued with SetNewData and saved together once all
 * fonts are done. FontChars reuses Fonts to report the characters that every font shares.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace RobRunTurkce
{
    /// <summary>
    /// Adds the glyphs the Chinese translation needs to the game's TextMeshPro fonts: renders them
    /// with a Chinese font of the system (plain alpha coverage), stacks them in new rows on top of
    /// each font's Alpha8 atlas and adds them to the font's glyph and character tables.
    /// </summary>
    public static class FontPatcher
    {
        /// <summary>
        /// Per-call report from Patch: Lines holds one summary line per font, plus a preview path
        /// when one was written, and Composed is the total number of glyphs added across all fonts.
        /// </summary>
        public sealed class FontResult
        {
            public readonly List<string> Lines = new List<string>();
            public int Composed;
        }

        // Windows' Chinese fonts first, then the Linux one that .ci/run installs.
        private static readonly string[] CjkFamilies = { "Microsoft YaHei", "SimHei", "SimSun", "WenQuanYi Micro Hei" };

        /// <summary>
        /// One rendered character; X and Y are its atlas position, filled in by AddGlyphs, and a
        /// character without ink keeps W and H at zero with Pixels left null, carrying only its
        /// advance.
        /// </summary>
        private sealed class Rendered
        {
            public char C;
            public int X, Y, W, H;
            public float BearingX, BearingY, Advance;
            public byte[] Pixels;   // W x H coverage, rows top-down
        }

        /// <summary>
        /// Reads the bundle at src and writes the result to dst; a null previewDir skips the PNG
        /// previews. The bundle is saved even when no font needed new glyphs, and exceptions
        /// propagate after the manager is unloaded.
        /// </summary>
        public static FontResult Patch(string src, string dst, string previewDir)
        {
            var result = new FontResult();
            HashSet<char> needed = Charset();
            var am = new AssetsManager();
            try
            {
                BundleFileInstance bun = BundleIO.Open(am, src);
                // The same assets index is passed to BundleIO.Save at the end, so the edited
                // assets file goes back into the same bundle entry.
                int dirIndex = StringTablePatcher.AssetsIndex(bun);
                AssetsFileInstance inst = am.LoadAssetsFileFromBundle(bun, dirIndex, false);
                // Looked up lazily and at most once per call, so a bundle whose fonts already hold
                // every character never needs a Chinese system font; FindCjkFamily throws when
                // none is installed.
                FontFamily cjk = null;
                foreach (var (info, font) in Fonts(am, inst))
                {
                    string name = font["m_Name"].AsString;
                    int had = font["m_GlyphTable.Array"].Children.Count;
                    var have = new HashSet<char>(font["m_CharacterTable.Array"].Children.Select(c => (char)c["m_Unicode"].AsUInt));
                    // Sorting by code point makes the atlas layout and the new glyph indices
                    // follow character order and stay stable from run to run.
                    List<char> missing = needed.Where(c => !have.Contains(c)).OrderBy(c => c).ToList();
                    if (missing.Count == 0)
                    {
                        result.Lines.Add($"{name}：原有 {had} 个字形，译文所需字形已齐全，未新增");
                        continue;
                    }
                    if (cjk == null) cjk = FindCjkFamily();
                    // Edits the font and its atlas texture in place and queues both for writing;
                    // nothing reaches disk until Save below.
                    string preview = AddGlyphs(am, bun, inst, info, font, missing, cjk, previewDir);
                    result.Lines.Add($"{name}：原有 {had} 个字形，新增 {missing.Count} 个");
                    if (preview != null) result.Lines.Add("  预览图: " + preview);
                    result.Composed += missing.Count;
                }
                BundleIO.Save(bun, inst, dirIndex, dst);
            }
            finally
            {
                // Runs on success and on failure, so the bundle and its assets file are released
                // even if a font cannot be patched.
                am.UnloadAll(true);
            }
            return result;
        }

        /// <summary>
        /// The distinct characters of the active translation's texts. Control characters (line
        /// breaks, tabs) are left out: TextMeshPro lays them out without a glyph. Spaces stay in:
        /// the font holds the ASCII space, and another space (such as U+3000) gets an empty glyph
        /// that carries its width.
        /// </summary>
        public static HashSet<char> Charset()
        {
            // Duplicates collapse in the set, and a null Text counts as empty.
            var set = new HashSet<char>();
            foreach (Translations.Entry e in Translations.LoadActive().Entries)
                foreach (char c in e.Text ?? "")
                    if (!char.IsControl(c)) set.Add(c);
            return set;
        }

        /// <summary>The characters every font asset in the font bundle already has.</summary>
        public static HashSet<char> FontChars(string bundlePath)
        {
            // Stays null until the first font is seen; each later font narrows it by intersection,
            // so fonts {A,B,C} and {B,C,D} give {B,C}, and a bundle with no fonts gives an empty
            // set.
            HashSet<char> all = null;
            var am = new AssetsManager();
            try
            {
                BundleFileInstance bun = BundleIO.Open(am, bundlePath);
                int dirIndex = StringTablePatcher.AssetsIndex(bun);
                AssetsFileInstance inst = am.LoadAssetsFileFromBundle(bun, dirIndex, false);
                foreach (var (info, font) in Fonts(am, inst))
                {
                    var chars = font["m_CharacterTable.Array"].Children.Select(c => (char)c["m_Unicode"].AsUInt);
                    if (all == null) all = new HashSet<char>(chars);
                    else all.IntersectWith(chars);
                }
            }
            finally
            {
                am.UnloadAll(true);
            }
            return all ?? new HashSet<char>();
        }

        // The font assets: MonoBehaviours with a character table.
        private static IEnumerable<(AssetFileInfo, AssetTypeValueField)> Fonts(AssetsManager am, AssetsFileInstance inst)
        {
            // A MonoBehaviour counts as a font only when its base field has an m_CharacterTable;
            // for any other script that field is a dummy.
            foreach (AssetFileInfo info in inst.file.GetAssetsOfType(AssetClassID.MonoBehaviour))
            {
                AssetTypeValueField field = am.GetBaseField(inst, info);
                if (!field["m_CharacterTable"].IsDummy) yield return (info, field);
            }
        }

        /// <summary>
        /// Tries the names in CjkFamilies order, ignoring case, and returns the first installed
        /// one.
        /// </summary>
        private static FontFamily FindCjkFamily()
        {
            using (var installed = new InstalledFontCollection())
                foreach (string name in CjkFamilies)
                {
                    FontFamily family = installed.Families.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (family != null) return family;
                }
            throw new InvalidOperationException("系统中未找到中文字体（微软雅黑、黑体、宋体或文泉驿微米黑），无法生成中文字形。");
        }

        // Renders the missing characters, adds rows on top of the atlas for them (rows are stored
        // bottom-up, so the existing rows and glyph rects stay where they are) and adds them to the
        // font's tables. Returns the preview file written, or null.
        private static string AddGlyphs(AssetsManager am, BundleFileInstance bun, AssetsFileInstance inst, AssetFileInfo fontInfo,
                                        AssetTypeValueField font, List<char> missing, FontFamily family, string previewDir)
        {
            // Only the first atlas texture is read and grown, which is why every new glyph is
            // given atlas index 0 below.
            long texId = font["m_AtlasTextures.Array"].Children[0]["m_PathID"].AsLong;
            // First throws if the texture is not an asset of this same file.
            AssetFileInfo texInfo = inst.file.AssetInfos.First(i => i.PathId == texId);
            AssetTypeValueField tex = am.GetBaseField(inst, texInfo);
            int width = tex["m_Width"].AsInt, height = tex["m_Height"].AsInt;
            string streamPath = tex["m_StreamData.path"].AsString;
            // The pixels are either inline in "image data" or in a stream resource of the bundle,
            // located by path, offset and size.
            byte[] old = string.IsNullOrEmpty(streamPath)
                ? tex["image data"].AsByteArray
                : BundleIO.ReadStreamData(bun, streamPath, (long)tex["m_StreamData.offset"].AsULong, (int)tex["m_StreamData.size"].AsUInt);

            // Every glyph gets this many empty pixels on each side of its rect inside the atlas.
            int padding = font["m_AtlasPadding"].AsInt;
            // The face's point size is used as a pixel size, so new glyphs come out at the scale
            // of the existing ones.
            List<Rendered> glyphs = Render(family, font["m_FaceInfo.m_PointSize"].AsInt, missing);

            // Shelves from the old top edge upwards; a glyph without ink gets no rect.
            int x = 0, shelfY = height, shelfH = 0;
            // Atlas Y grows upwards from the old height. For example, with width 1024, height 1024
            // and padding 5, a 40x45 glyph takes a 50x55 slot, sits at X=5, Y=1029, and moves x to
            // 50. A slot that would cross the right edge opens a new shelf at shelfY + shelfH.
            foreach (Rendered g in glyphs.Where(g => g.W > 0))
            {
                int bw = g.W + 2 * padding, bh = g.H + 2 * padding;
                if (x + bw > width)
                {
                    shelfY += shelfH;
                    x = 0;
                    shelfH = 0;
                }
                g.X = x + padding;
                g.Y = shelfY + padding;
                x += bw;
                shelfH = Math.Max(shelfH, bh);
            }
            // With no inked glyph, shelfH stays 0 and the atlas keeps its old height.
            int newHeight = shelfY + shelfH;
            byte[] atlas = new byte[width * newHeight];
            // The old image fills the first rows of the new buffer; with rows stored bottom-up,
            // those rows stay where the existing glyph rects point.
            Buffer.BlockCopy(old, 0, atlas, 0, old.Length);
            // Render stores rows top-down while the atlas runs bottom-up, so source row r lands on
            // atlas row g.Y + g.H - 1 - r and the glyph's top row gets its highest Y. Glyphs with
            // H = 0 copy nothing.
            foreach (Rendered g in glyphs)
                for (int r = 0; r < g.H; r++)
                    Buffer.BlockCopy(g.Pixels, r * g.W, atlas, (g.Y + g.H - 1 - r) * width + g.X, g.W);

            AssetTypeValueField glyphTable = font["m_GlyphTable.Array"], charTable = font["m_CharacterTable.Array"];
            AssetTypeValueField usedRects = font["m_UsedGlyphRects.Array"];
            // New indices continue after the largest existing one: a table whose highest m_Index
            // is 312 gets 313, 314 and so on, in the sorted order of missing.
            uint index = glyphTable.Children.Max(e => e["m_Index"].AsUInt) + 1;
            foreach (Rendered g in glyphs)
            {
                // The template gives every field of an element its default value; any field not
                // set below keeps that default.
                AssetTypeValueField e = ValueBuilder.DefaultValueFieldFromArrayTemplate(glyphTable);
                e["m_Index"].AsUInt = index;
                e["m_Metrics.m_Width"].AsFloat = g.W;
                e["m_Metrics.m_Height"].AsFloat = g.H;
                e["m_Metrics.m_HorizontalBearingX"].AsFloat = g.BearingX;
                e["m_Metrics.m_HorizontalBearingY"].AsFloat = g.BearingY;
                e["m_Metrics.m_HorizontalAdvance"].AsFloat = g.Advance;
                SetRect(e["m_GlyphRect"], g.X, g.Y, g.W, g.H);
                e["m_Scale"].AsFloat = 1f;
                e["m_AtlasIndex"].AsInt = 0;
                glyphTable.Children.Add(e);

                AssetTypeValueField c = ValueBuilder.DefaultValueFieldFromArrayTemplate(charTable);
                c["m_ElementType"].AsInt = 1;
                c["m_Unicode"].AsUInt = g.C;
                c["m_GlyphIndex"].AsUInt = index;
                c["m_Scale"].AsFloat = 1f;
                charTable.Children.Add(c);

                // Only inked glyphs take atlas space, so only they record a used rect, which is
                // the padded slot reserved during shelf packing.
                if (g.W > 0)
                {
                    AssetTypeValueField u = ValueBuilder.DefaultValueFieldFromArrayTemplate(usedRects);
                    SetRect(u, g.X - padding, g.Y - padding, g.W + 2 * padding, g.H + 2 * padding);
                    usedRects.Children.Add(u);
                }
                index++;
            }
            font["m_AtlasWidth"].AsInt = width;
            font["m_AtlasHeight"].AsInt = newHeight;
            // Queues the edited font MonoBehaviour to replace its old data when the bundle is
            // saved.
            fontInfo.SetNewData(font);

            // The atlas moves into the texture itself: Save rewrites only the assets file entry.
            tex["m_Height"].AsInt = newHeight;
            // One byte per pixel, so the image size is width * newHeight bytes.
            tex["m_CompleteImageSize"].AsInt = atlas.Length;
            tex["image data"].AsByteArray = atlas;
            // The stream fields are cleared so the texture reads the inline data set just above
            // instead of the old external resource.
            tex["m_StreamData.offset"].AsULong = 0;
            tex["m_StreamData.size"].AsUInt = 0;
            tex["m_StreamData.path"].AsString = "";
            texInfo.SetNewData(tex);

            if (previewDir == null) return null;
            Directory.CreateDirectory(previewDir);
            // One PNG per font, named after the font; a file already there is overwritten.
            string file = Path.Combine(previewDir, font["m_Name"].AsString + ".png");
            WritePreview(atlas, width, newHeight, file);
            return file;
        }

        private static void SetRect(AssetTypeValueField rect, int x, int y, int w, int h)
        {
            rect["m_X"].AsInt = x;
            rect["m_Y"].AsInt = y;
            rect["m_Width"].AsInt = w;
            rect["m_Height"].AsInt = h;
        }

        // Each character drawn white on black at the font's point size (in pixels), cropped to its
        // ink; bearings count from the pen position on the baseline.
        private static List<Rendered> Render(FontFamily family, int size, List<char> chars)
        {
            var list = new List<Rendered>();
            // Ascent in pixels; e.g. a cell ascent of 1900 on a 2048 em at size 32 gives about
            // 29.7. The baseline then sits at origin + ascent in the bitmap.
            float ascent = family.GetCellAscent(FontStyle.Regular) * size / (float)family.GetEmHeight(FontStyle.Regular);
            int cell = size * 2, origin = size / 2;
            var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            // Without this flag the typographic format measures a space as zero width, and space
            // characters would get no advance.
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            var pixels = new int[cell * cell];
            using (var font = new Font(family, size, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var bmp = new Bitmap(cell, cell, PixelFormat.Format32bppArgb))
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                gr.TextRenderingHint = TextRenderingHint.AntiAlias;
                foreach (char c in chars)
                {
                    gr.Clear(Color.Black);
                    gr.DrawString(c.ToString(), font, Brushes.White, origin, origin, format);
                    gr.Flush();
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, cell, cell), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    bmp.UnlockBits(data);

                    // Bounding box of all non-zero coverage; right stays -1 when nothing was
                    // drawn.
                    int left = cell, top = cell, right = -1, bottom = -1;
                    for (int py = 0; py < cell; py++)
                        for (int px = 0; px < cell; px++)
                            if ((pixels[py * cell + px] & 0xFF) > 0)
                            {
                                left = Math.Min(left, px); right = Math.Max(right, px);
                                top = Math.Min(top, py); bottom = Math.Max(bottom, py);
                            }
                    // The advance is measured for every character, including ones without ink, so
                    // spaces still carry their width.
                    var g = new Rendered { C = c, Advance = gr.MeasureString(c.ToString(), font, PointF.Empty, format).Width };
                    list.Add(g);
                    // An empty bounding box leaves W, H and Pixels unset, and AddGlyphs gives the
                    // glyph no rect.
                    if (right < 0) continue;
                    g.W = right - left + 1;
                    g.H = bottom - top + 1;
                    g.BearingX = left - origin;
                    // Distance from the baseline up to the top inked row: with origin 16, ascent
                    // 29.7 and top 20, this gives 25.7.
                    g.BearingY = origin + ascent - top;
                    g.Pixels = new byte[g.W * g.H];
                    for (int r = 0; r < g.H; r++)
                        for (int col = 0; col < g.W; col++)
                            g.Pixels[r * g.W + col] = (byte)(pixels[(top + r) * cell + left + col] & 0xFF);
                }
            }
            return list;
        }

        // The whole atlas, upright (top row first), dark glyphs on white.
        private static void WritePreview(byte[] atlas, int width, int height, string file)
        {
            // Flips the bottom-up atlas upright and inverts coverage (v = 255 - coverage), so full
            // coverage shows as black on an opaque white background.
            var argb = new int[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int v = 255 - atlas[(height - 1 - y) * width + x];
                    argb[y * width + x] = unchecked((int)0xFF000000) | v << 16 | v << 8 | v;
                }
            using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(argb, 0, data.Scan0, argb.Length);
                bmp.UnlockBits(data);
                bmp.Save(file, ImageFormat.Png);
            }
        }
    }
}
