using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinBins.Interop;
using WinBins.Models;
using WinBins.Views;
using Brushes = System.Drawing.Brushes;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace WinBins.Services
{
    /// <summary>
    /// Draws the bins' composite icons (taskbar button, bin_&lt;id&gt;.ico, manager rows, DWM
    /// preview card) and the items' own icons. Every member runs on the dispatcher thread except
    /// the favicon download, which touches no cache and only writes its own PNG.
    /// </summary>
    public sealed class IconService : IDisposable
    {
        // Sizes written into bin_<id>.ico; the shell picks the one it needs for shortcuts, jump
        // lists and the relaunch icon.
        private static readonly int[] IcoSizes = { 16, 24, 32, 48, 64, 256 };
        // Pixel size of the images handed to WPF: the windows show them at 22 to 28 DIPs, so 64
        // stays sharp at 200 % scaling.
        private const int ImageSourceSize = 64;
        // The taskbar scales the big icon down for the button, so it is drawn at twice the 32 px
        // small icon the host asks for.
        private const int BigIconSize = 64;

        private static readonly HashSet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp"
        };

        // The glyphs the manager's add menu shows for these tiles, so a tile keeps the look of the
        // entry that added it.
        private static readonly Dictionary<string, string> SystemActionGlyphs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "recyclebin", "\uE74D" }, { "snip", "\uE7A6" }, { "taskmgr", "\uE9D9" }, { "settings", "\uE713" },
            { "mute", "\uE74F" }, { "playpause", "\uE768" }, { "nexttrack", "\uE893" }, { "prevtrack", "\uE892" },
            { "soundsettings", "\uE767" }, { "toggletheme", "\uE793" }, { "clearclipboard", "\uE77F" }, { "lock", "\uE72E" },
            { "sleep", "\uE708" }, { "restart", "\uE777" }, { "shutdown", "\uE7E8" }, { "powershell", "\uE756" }
        };

        private static readonly Regex LinkTagRegex = new Regex(@"<link\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LinkAttributeRegex = new Regex(
            @"\b(rel|href|sizes)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly ConfigService _configService;
        /// <summary>
        /// Item icons as GDI+ bitmaps, keyed by source and pixel size, reused by every mosaic and
        /// image drawn, so a refresh of the manager's rows only copies pixels. TrimGdiBitmapCache
        /// disposes them once the UI work has settled.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _gdiBitmapCache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        public IconService(ConfigService configService)
        {
            _configService = configService;
        }

        /// <summary>
        /// The item's custom icon when it has one, else the shell icon of its target, else the
        /// glyph of its kind. Null only when drawing fails.
        /// </summary>
        public ImageSource? GetItemImageSource(BinItem item)
        {
            if (item == null) return null;
            try
            {
                return ConvertBitmapToBitmapSource(GetItemBitmap(item, ImageSourceSize));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Preview of a stored icon choice: an image file itself at index 0, otherwise the icon at
        /// that index inside an .ico, .exe or .dll. Null when it cannot be read.
        /// </summary>
        public ImageSource? GetPathImageSource(string path, int iconIndex)
        {
            using (Bitmap bitmap = LoadIconFile(path, iconIndex, ImageSourceSize))
            {
                return bitmap == null ? null : ConvertBitmapToBitmapSource(bitmap);
            }
        }

        /// <summary>
        /// The bin's composite icon, the same artwork as its taskbar button.
        /// </summary>
        public ImageSource CreateBinImageSource(BinGroup bin)
        {
            using (Bitmap bitmap = RenderBinBitmap(bin, ImageSourceSize))
            {
                return ConvertBitmapToBitmapSource(bitmap);
            }
        }

        /// <summary>
        /// Copies the pixels, with alpha, into a frozen BitmapSource, so the GDI+ bitmap may be
        /// disposed right after the call.
        /// </summary>
        public static BitmapSource ConvertBitmapToBitmapSource(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                BitmapSource source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null,
                    data.Scan0, data.Stride * bitmap.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Changes exactly when the taskbar artwork changes: with IconRevision, which every icon
        /// edit raises, and with the icon settings. The name is left out, so a rename only retitles
        /// the host window. The accent counts only where it is drawn, with the backplate or the
        /// monogram, so changing it elsewhere rebuilds nothing.
        /// </summary>
        public static string ComputeIconSignature(BinGroup bin)
        {
            bool accentShows = bin.ShowMosaicBackplate || bin.IconMode == BinIconMode.BadgeMonogram;
            return string.Join("|", bin.IconRevision, (int)bin.IconMode, bin.ShowMosaicBackplate,
                accentShows ? (bin.AccentColorHex ?? string.Empty).Trim().ToUpperInvariant() : string.Empty,
                bin.BadgeText, bin.CustomIconPath, bin.CustomIconIndex);
        }

        /// <summary>
        /// Path of IconsFolder\bin_&lt;id&gt;_&lt;hash of the icon signature&gt;.ico, written with every
        /// size in IcoSizes when missing. Explorer caches icons by path, so a changed icon gets a
        /// new file, which the shortcuts and pins are then pointed at; the bin's older files stay,
        /// since an exported shortcut or a jump list may still point at them. A failed write still
        /// returns the path.
        /// </summary>
        public string EnsureBinIcoFile(BinGroup bin)
        {
            string iconsFolder = _configService.IconsFolder;
            string icoPath = Path.Combine(iconsFolder, "bin_" + bin.Id + "_" + ComputeIconSignature(bin).GetHashCode().ToString("x8") + ".ico");
            if (File.Exists(icoPath))
                return icoPath;

            try
            {
                Directory.CreateDirectory(iconsFolder);
                File.WriteAllBytes(icoPath, BuildIcoFile(bin));
            }
            catch { }
            return icoPath;
        }

        /// <summary>
        /// New HICON for ICON_BIG; the caller owns it and frees it with DestroyIcon.
        /// </summary>
        public IntPtr CreateBinIconHandle(BinGroup bin)
        {
            return CreateBinSmallIconHandle(bin, BigIconSize);
        }

        /// <summary>
        /// New size x size HICON; the caller owns it and frees it with DestroyIcon. IntPtr.Zero
        /// when drawing fails.
        /// </summary>
        public IntPtr CreateBinSmallIconHandle(BinGroup bin, int size)
        {
            try
            {
                using (Bitmap bitmap = RenderBinBitmap(bin, Math.Max(16, size)))
                {
                    return bitmap.GetHicon();
                }
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The card DWM shows as the button's thumbnail and live preview: the bin icon, name, item
        /// count and the first item icons. It is designed at 240 x 140 and scaled to the largest
        /// size within maxWidth x maxHeight, since DWM refuses a bigger bitmap. It runs inside the
        /// host's WndProc, so a failed draw still returns the plain card.
        /// </summary>
        public Bitmap CreateDwmPreviewCardBitmap(BinGroup bin, int maxWidth, int maxHeight)
        {
            float scale = Math.Max(0.01f, Math.Min(maxWidth / 240f, maxHeight / 140f));
            var card = new Bitmap(Math.Max(1, (int)(240 * scale)), Math.Max(1, (int)(140 * scale)), PixelFormat.Format32bppArgb);
            try
            {
                bool light = FluentTheme.IsLightThemeActive;
                using (Graphics g = CreateGraphics(card))
                using (var textBrush = new SolidBrush(light ? Color.FromArgb(0x1A, 0x1A, 0x1A) : Color.White))
                using (var mutedBrush = new SolidBrush(light ? Color.FromArgb(0x6E, 0x6E, 0x6E) : Color.FromArgb(0xC5, 0xC5, 0xC5)))
                using (var nameFont = new Font("Segoe UI Semibold", 15f, GraphicsUnit.Pixel))
                using (var metaFont = new Font("Segoe UI", 11.5f, GraphicsUnit.Pixel))
                using (var format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
                {
                    g.Clear(light ? Color.FromArgb(0xF3, 0xF3, 0xF3) : Color.FromArgb(0x20, 0x20, 0x20));
                    g.ScaleTransform(scale, scale);
                    using (Bitmap binIcon = RenderBinBitmap(bin, Math.Max(16, (int)Math.Ceiling(56 * scale))))
                    {
                        g.DrawImage(binIcon, 16, 16, 56, 56);
                    }
                    g.DrawString(bin.Name ?? string.Empty, nameFont, textBrush, new RectangleF(84, 22, 142, 22), format);
                    int count = bin.Items?.Count ?? 0;
                    g.DrawString(count == 1 ? "1 item" : count + " items", metaFont, mutedBrush, new RectangleF(84, 46, 142, 18), format);

                    int iconSource = IconSourceSize((int)Math.Ceiling(28 * scale));
                    for (int i = 0; i < Math.Min(6, count); i++)
                    {
                        g.DrawImage(GetItemBitmap(bin.Items[i], iconSource), 16 + i * 36, 92, 28, 28);
                    }
                }
            }
            catch { }
            return card;
        }

        /// <summary>
        /// Downloads the favicon of the item's own site on a worker thread, saves it as a PNG in
        /// IconsFolder (so backups carry it) and then calls onSaved with its path, on that worker
        /// thread. The item is not changed here; on failure onSaved is not called.
        /// </summary>
        public void TryFetchWebsiteFaviconAsync(BinItem item, Action<string> onSaved)
        {
            if (item == null || onSaved == null || !BinItem.IsWebUrl(item.TargetPath)) return;

            // Both are read here, on the caller's thread, so the worker never reads the item or
            // the config while the UI edits them.
            var pageUri = new Uri(item.TargetPath.Trim());
            string iconsFolder = _configService.IconsFolder;
            Task.Run(() =>
            {
                try
                {
                    string savedPath = DownloadFavicon(pageUri, iconsFolder);
                    if (savedPath != null)
                        onSaved(savedPath);
                }
                catch { }
            });
        }

        public void TrimGdiBitmapCache()
        {
            foreach (Bitmap bitmap in _gdiBitmapCache.Values)
            {
                bitmap.Dispose();
            }
            _gdiBitmapCache.Clear();
        }

        public void Dispose()
        {
            TrimGdiBitmapCache();
        }

        private byte[] BuildIcoFile(BinGroup bin)
        {
            // Every entry is stored as PNG, which the shell reads at any size since Windows Vista.
            var images = new List<byte[]>();
            foreach (int size in IcoSizes)
            {
                using (Bitmap bitmap = RenderBinBitmap(bin, size))
                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    images.Add(png.ToArray());
                }
            }

            using (var file = new MemoryStream())
            using (var writer = new BinaryWriter(file))
            {
                // ICONDIR: reserved, type 1 (icon), entry count; then one 16-byte ICONDIRENTRY per
                // image, with 0 standing for 256 in the width and height bytes.
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)images.Count);
                int offset = 6 + 16 * images.Count;
                for (int i = 0; i < images.Count; i++)
                {
                    byte side = (byte)(IcoSizes[i] >= 256 ? 0 : IcoSizes[i]);
                    writer.Write(side);
                    writer.Write(side);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((short)1);
                    writer.Write((short)32);
                    writer.Write(images[i].Length);
                    writer.Write(offset);
                    offset += images[i].Length;
                }
                foreach (byte[] image in images)
                {
                    writer.Write(image);
                }
                writer.Flush();
                return file.ToArray();
            }
        }

        /// <summary>
        /// The bin's artwork at size x size in its IconMode. The 2x2 mosaic is Win32Interop's,
        /// which draws the app's logo tiles where items are missing, so a bin without items, in
        /// any grid mode, shows the logo; an unreadable custom icon falls back to it as well. The
        /// other grid modes stand on the same backplate.
        /// </summary>
        private Bitmap RenderBinBitmap(BinGroup bin, int size)
        {
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = CreateGraphics(bitmap))
            {
                if (bin.IconMode == BinIconMode.CustomIcon)
                {
                    using (Bitmap custom = LoadIconFile(bin.CustomIconPath, bin.CustomIconIndex, size))
                    {
                        if (custom != null)
                        {
                            g.DrawImage(custom, 0, 0, size, size);
                            return bitmap;
                        }
                    }
                }

                Color accent = ResolveAccentColor(bin.AccentColorHex);
                if (bin.IconMode == BinIconMode.BadgeMonogram)
                {
                    DrawMonogram(g, bin.BadgeText, accent, size);
                    return bitmap;
                }

                List<BinItem> items = bin.Items ?? new List<BinItem>();
                if (items.Count == 0 || (bin.IconMode != BinIconMode.Grid3x3 && bin.IconMode != BinIconMode.FannedStack))
                {
                    int source = IconSourceSize((int)Math.Ceiling(size * 0.45f));
                    Image[] tiles = items.Take(4).Select(item => (Image)GetItemBitmap(item, source)).ToArray();
                    using (Bitmap mosaic = Win32Interop.CreateGroupMosaicBitmap(tiles, bin.ShowMosaicBackplate, accent))
                    {
                        g.DrawImage(mosaic, 0, 0, size, size);
                    }
                    return bitmap;
                }

                // The same insets as the 2x2 mosaic, so switching modes keeps the icon's extent.
                float inset = size * (bin.ShowMosaicBackplate ? 0.16f : 0.04f);
                var bounds = new RectangleF(inset, inset, size - 2f * inset, size - 2f * inset);
                if (bin.ShowMosaicBackplate)
                {
                    Win32Interop.DrawMosaicBackplate(g, size, accent);
                }
                if (bin.IconMode == BinIconMode.FannedStack)
                {
                    DrawFannedStack(g, items, bounds);
                }
                else
                {
                    DrawGrid3x3(g, items, bounds);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// The first nine item icons in rows of three. Four items or fewer use fewer columns with
        /// the rows centred, so one item fills the icon and two sit side by side.
        /// </summary>
        private void DrawGrid3x3(Graphics g, List<BinItem> items, RectangleF bounds)
        {
            int shown = Math.Min(9, items.Count);
            int columns = (int)Math.Ceiling(Math.Sqrt(shown));
            int rows = (shown + columns - 1) / columns;
            float gap = bounds.Width * 0.07f;
            float tile = (bounds.Width - gap * (columns - 1)) / columns;
            float top = bounds.Y + (columns - rows) * (tile + gap) / 2f;
            int source = IconSourceSize((int)Math.Ceiling(tile));
            for (int i = 0; i < shown; i++)
            {
                g.DrawImage(GetItemBitmap(items[i], source),
                    bounds.X + (i % columns) * (tile + gap), top + (i / columns) * (tile + gap), tile, tile);
            }
        }

        /// <summary>
        /// Up to three item icons fanned like cards around a pivot under the centre, the first
        /// item in front and upright, the second tilted left and the third right.
        /// </summary>
        private void DrawFannedStack(Graphics g, List<BinItem> items, RectangleF bounds)
        {
            float tile = bounds.Width * 0.6f;
            float margin = (bounds.Height - tile) / 2f;
            int source = IconSourceSize((int)Math.Ceiling(tile));
            for (int i = Math.Min(3, items.Count) - 1; i >= 0; i--)
            {
                GraphicsState state = g.Save();
                g.TranslateTransform(bounds.X + bounds.Width / 2f, bounds.Bottom);
                g.RotateTransform(i == 0 ? 0f : (i == 1 ? -12f : 12f));
                g.DrawImage(GetItemBitmap(items[i], source), -tile / 2f, -tile - margin, tile, tile);
                g.Restore(state);
            }
        }

        /// <summary>
        /// An accent squircle with the badge text (an emoji or one to three letters) shrunk until
        /// it fits, in dark ink on a light accent and white otherwise.
        /// </summary>
        private static void DrawMonogram(Graphics g, string badgeText, Color accent, int size)
        {
            var plate = new RectangleF(size * 0.04f, size * 0.04f, size * 0.92f, size * 0.92f);
            using (GraphicsPath path = Win32Interop.RoundedRectangle(plate, size * 0.24f))
            using (var fill = new SolidBrush(accent))
            {
                g.FillPath(fill, path);
            }

            string text = (badgeText ?? string.Empty).Trim();
            if (text.Length == 0) return;
            bool lightAccent = (accent.R * 299 + accent.G * 587 + accent.B * 114) / 1000 > 160;
            using (var ink = new SolidBrush(lightAccent ? Color.FromArgb(0x1A, 0x1A, 0x1A) : Color.White))
            using (var format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // Emoji lie outside the basic plane, and GDI+ finds them only in the emoji font.
                string family = text.Any(char.IsSurrogate) ? "Segoe UI Emoji" : "Segoe UI";
                float pixels = size * 0.56f;
                var font = new Font(family, pixels, FontStyle.Bold, GraphicsUnit.Pixel);
                while (pixels > 4f && g.MeasureString(text, font).Width > plate.Width * 0.86f)
                {
                    font.Dispose();
                    pixels *= 0.88f;
                    font = new Font(family, pixels, FontStyle.Bold, GraphicsUnit.Pixel);
                }
                using (font)
                {
                    g.DrawString(text, font, ink, plate, format);
                }
            }
        }

        /// <summary>
        /// Cached icon of one item at the given pixel size; the cache owns the bitmap.
        /// </summary>
        private Bitmap GetItemBitmap(BinItem item, int size)
        {
            string key = GetItemIconKey(item, size);
            if (!_gdiBitmapCache.TryGetValue(key, out Bitmap bitmap))
            {
                bool hasShellTarget = item.Kind == BinItemKind.File || item.Kind == BinItemKind.Folder || item.Kind == BinItemKind.PackagedApp;
                bitmap = (string.IsNullOrWhiteSpace(item.CustomIconPath) ? null : LoadIconFile(item.CustomIconPath, item.CustomIconIndex, size))
                         ?? (hasShellTarget ? LoadShellItemIcon(ExpandIconPath(item.TargetPath), size) : null)
                         ?? RenderGlyphTile(GetFallbackGlyph(item), size);
                _gdiBitmapCache[key] = bitmap;
            }
            return bitmap;
        }

        /// <summary>
        /// A custom icon's key carries the file's write time, so a favicon saved again under the
        /// same name is read anew.
        /// </summary>
        private static string GetItemIconKey(BinItem item, int size)
        {
            if (!string.IsNullOrWhiteSpace(item.CustomIconPath))
            {
                string path = ExpandIconPath(item.CustomIconPath);
                long stamp;
                try { stamp = File.GetLastWriteTimeUtc(path).Ticks; }
                catch { stamp = 0; }
                return "custom|" + path + "|" + item.CustomIconIndex + "|" + stamp + "|" + size;
            }
            return "target|" + item.Kind + "|" + (item.TargetPath ?? string.Empty).Trim() + "|" + size;
        }

        private static string GetFallbackGlyph(BinItem item)
        {
            switch (item.Kind)
            {
                case BinItemKind.WebUrl: return "\uE774";
                case BinItemKind.Snippet: return "\uE8C8";
                case BinItemKind.SubBin: return "\uF0E2";
                case BinItemKind.Folder: return "\uE8B7";
                case BinItemKind.SystemCommand:
                    return SystemActionGlyphs.TryGetValue(BinItem.GetSystemActionKey(item.TargetPath) ?? string.Empty, out string glyph) ? glyph : "\uE770";
                default: return "\uE7C3";
            }
        }

        private static Bitmap RenderGlyphTile(string glyph, int size)
        {
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = CreateGraphics(bitmap))
            using (GraphicsPath tile = Win32Interop.RoundedRectangle(new RectangleF(0, 0, size, size), size * 0.22f))
            using (var fill = new SolidBrush(Color.FromArgb(0x4B, 0x55, 0x63)))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (Font font = CreateGlyphFont(size * 0.5f))
            {
                g.FillPath(fill, tile);
                g.DrawString(glyph, font, Brushes.White, new RectangleF(0, 0, size, size), format);
            }
            return bitmap;
        }

        /// <summary>
        /// Windows 11 has Segoe Fluent Icons and Windows 10 Segoe MDL2 Assets, with the same code
        /// points. GDI+ quietly substitutes another family for a missing one, so the name is
        /// checked.
        /// </summary>
        private static Font CreateGlyphFont(float pixels)
        {
            var font = new Font("Segoe Fluent Icons", pixels, GraphicsUnit.Pixel);
            if (font.Name == "Segoe Fluent Icons") return font;
            font.Dispose();
            return new Font("Segoe MDL2 Assets", pixels, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Loads an icon by path and index: an image file itself at index 0, otherwise the icon
        /// at that index inside an .ico, .exe or .dll. Null when it cannot be read.
        /// </summary>
        private static Bitmap LoadIconFile(string rawPath, int index, int size)
        {
            try
            {
                string path = ExpandIconPath(rawPath);
                if (!File.Exists(path)) return null;
                if (index == 0 && ImageExtensions.Contains(Path.GetExtension(path)))
                {
                    // Read from a copy of the bytes, so the file is not locked while the image
                    // lives.
                    using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                    using (Image image = Image.FromStream(stream))
                    {
                        return ScaleToSquare(image, size);
                    }
                }

                if (Win32Interop.SHDefExtractIconW(path, index, 0, out IntPtr hIcon, IntPtr.Zero, (uint)size) != 0 || hIcon == IntPtr.Zero)
                    return null;
                try
                {
                    using (Icon icon = Icon.FromHandle(hIcon))
                    {
                        return icon.ToBitmap();
                    }
                }
                finally
                {
                    Win32Interop.DestroyIcon(hIcon);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The shell's icon for a file, folder, shortcut or shell:AppsFolder entry, the one
        /// Explorer shows, with its alpha. Null when the shell does not know the path.
        /// </summary>
        private static Bitmap LoadShellItemIcon(string parsingName, int size)
        {
            if (string.IsNullOrEmpty(parsingName)) return null;
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                Guid iid = typeof(Win32Interop.IShellItemImageFactory).GUID;
                Win32Interop.SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out Win32Interop.IShellItemImageFactory factory);
                try
                {
                    if (factory.GetImage(new Win32Interop.PSIZE { x = size, y = size }, Win32Interop.SIIGBF_ICONONLY, out hBitmap) != 0)
                        return null;
                }
                finally
                {
                    Marshal.ReleaseComObject(factory);
                }

                using (Bitmap opaque = Image.FromHbitmap(hBitmap))
                {
                    if (Image.GetPixelFormatSize(opaque.PixelFormat) < 32)
                        return new Bitmap(opaque);
                    // FromHbitmap drops alpha from the pixel format but keeps the bytes, so they
                    // are read again as the premultiplied ARGB the shell hands out.
                    BitmapData data = opaque.LockBits(new Rectangle(0, 0, opaque.Width, opaque.Height), ImageLockMode.ReadOnly, opaque.PixelFormat);
                    try
                    {
                        using (var view = new Bitmap(data.Width, data.Height, data.Stride, PixelFormat.Format32bppPArgb, data.Scan0))
                        {
                            return new Bitmap(view);
                        }
                    }
                    finally
                    {
                        opaque.UnlockBits(data);
                    }
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (hBitmap != IntPtr.Zero)
                    Win32Interop.DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Stored paths may be quoted or hold variables such as %USERPROFILE%.
        /// </summary>
        private static string ExpandIconPath(string rawPath)
        {
            return Environment.ExpandEnvironmentVariables((rawPath ?? string.Empty).Trim().Trim('"'));
        }

        /// <summary>
        /// Tile size in, pixel size of the item icon to draw into it out: the sizes icons ship
        /// in, so small tiles use the artwork made for small sizes.
        /// </summary>
        private static int IconSourceSize(int tilePixels)
        {
            return tilePixels <= 16 ? 16 : tilePixels <= 32 ? 32 : tilePixels <= 48 ? 48 : tilePixels <= 96 ? 96 : 256;
        }

        /// <summary>
        /// "#RRGGBB" (the '#' may be missing); blank or unreadable means the Windows accent colour,
        /// and without one the app's default accent.
        /// </summary>
        private static Color ResolveAccentColor(string accentColorHex)
        {
            string hex = (accentColorHex ?? string.Empty).Trim().TrimStart('#');
            try
            {
                if (hex.Length > 0)
                    return ColorTranslator.FromHtml("#" + hex);
            }
            catch { }
            try
            {
                // DWM keeps the accent as 0xAABBGGRR.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM", false))
                {
                    if (key?.GetValue("AccentColor") is int abgr)
                        return Color.FromArgb(abgr & 0xFF, (abgr >> 8) & 0xFF, (abgr >> 16) & 0xFF);
                }
            }
            catch { }
            return Color.FromArgb(0x60, 0xCD, 0xFF);
        }

        private static Bitmap ScaleToSquare(Image image, int size)
        {
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = CreateGraphics(bitmap))
            {
                float scale = Math.Min((float)size / image.Width, (float)size / image.Height);
                float width = image.Width * scale;
                float height = image.Height * scale;
                g.DrawImage(image, (size - width) / 2f, (size - height) / 2f, width, height);
            }
            return bitmap;
        }

        private static Graphics CreateGraphics(Bitmap bitmap)
        {
            Graphics g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            return g;
        }

        /// <summary>
        /// Tries the icons the page declares, largest first, then /favicon.ico, and saves the
        /// first one that decodes as IconsFolder\favicon_&lt;host&gt;.png, at most 256 px.
        /// </summary>
        private static string DownloadFavicon(Uri pageUri, string iconsFolder)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var candidates = new List<Uri>();
            try
            {
                byte[] page = DownloadBytes(pageUri, 1 << 20, out Uri finalUri);
                candidates.AddRange(FindDeclaredIcons(Encoding.UTF8.GetString(page), finalUri));
            }
            catch { }
            candidates.Add(new Uri(pageUri, "/favicon.ico"));

            foreach (Uri candidate in candidates)
            {
                try
                {
                    using (Bitmap icon = DecodeIcon(DownloadBytes(candidate, 2 << 20, out _)))
                    {
                        if (icon.Width < 16 || icon.Height < 16) continue;
                        string savedPath = Path.Combine(iconsFolder, "favicon_" + pageUri.Host + ".png");
                        Directory.CreateDirectory(iconsFolder);
                        using (Bitmap png = ScaleToSquare(icon, Math.Min(256, Math.Max(icon.Width, icon.Height))))
                        {
                            png.Save(savedPath, ImageFormat.Png);
                        }
                        return savedPath;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// &lt;link rel="...icon..."&gt; targets of the page, the largest declared size first; a
        /// touch icon without sizes is 180 px by convention.
        /// </summary>
        private static List<Uri> FindDeclaredIcons(string html, Uri pageUri)
        {
            var found = new List<Tuple<int, Uri>>();
            foreach (Match tag in LinkTagRegex.Matches(html))
            {
                string rel = string.Empty, href = null, sizes = string.Empty;
                foreach (Match attribute in LinkAttributeRegex.Matches(tag.Value))
                {
                    // Only one of the three quoting forms matched, so the others add nothing.
                    string value = WebUtility.HtmlDecode(attribute.Groups[2].Value + attribute.Groups[3].Value + attribute.Groups[4].Value);
                    switch (attribute.Groups[1].Value.ToLowerInvariant())
                    {
                        case "rel": rel = value; break;
                        case "href": href = value; break;
                        default: sizes = value; break;
                    }
                }
                if (href == null || rel.IndexOf("icon", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!Uri.TryCreate(pageUri, href, out Uri iconUri)) continue;

                // An entry may declare several sizes ("16x16 32x32 192x192"); its largest counts.
                MatchCollection declared = Regex.Matches(sizes, @"\d{1,4}");
                int pixels = declared.Count > 0 ? declared.Cast<Match>().Max(m => int.Parse(m.Value))
                    : rel.IndexOf("apple-touch", StringComparison.OrdinalIgnoreCase) >= 0 ? 180 : 16;
                found.Add(Tuple.Create(pixels, iconUri));
            }
            return found.OrderByDescending(f => f.Item1).Select(f => f.Item2).ToList();
        }

        private static byte[] DownloadBytes(Uri uri, int maxBytes, out Uri finalUri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.UserAgent = "WinBins/" + AppVersion.Current;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;

            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // Redirects are followed, so relative icon links resolve against the final page.
                finalUri = response.ResponseUri;
                var chunk = new byte[16384];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (buffer.Length > maxBytes)
                        throw new InvalidDataException("The response is larger than " + maxBytes + " bytes.");
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// .ico data (reserved 0, type 1) goes through Icon, which picks the frame closest to
        /// 256 px; any other format GDI+ reads is decoded as an image. SVG icons fail here and
        /// the next candidate is tried.
        /// </summary>
        private static Bitmap DecodeIcon(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                if (bytes.Length > 4 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0)
                {
                    using (var icon = new Icon(stream, 256, 256))
                    {
                        return icon.ToBitmap();
                    }
                }
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
        }
    }
}
