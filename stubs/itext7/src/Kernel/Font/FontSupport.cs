// Stand-in for the itext7 package (not served here): the font plumbing. PDFsharp 6 finds no fonts on Linux by itself, so a font resolver
// hands it the TrueType files under /usr/share/fonts (Liberation, else DejaVu: Debian's
// fonts-dejavu-core is enough).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace iText.Kernel.Font
{
    internal static class FontSupport
    {
        internal const string Sans = "itext-sans";

        internal const string Mono = "itext-mono";

        private static readonly ConcurrentDictionary<string, XFont> Fonts = new ConcurrentDictionary<string, XFont>();

        static FontSupport()
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new SystemFontResolver();
            }
        }

        internal static XFont GetFont(PdfFont font, float size, bool bold, bool italic)
        {
            string key = font.Family + "|" + size.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" + bold + "|" + italic;
            return Fonts.GetOrAdd(key, _ =>
            {
                XFontStyleEx style = bold && italic ? XFontStyleEx.BoldItalic : (bold ? XFontStyleEx.Bold : (italic ? XFontStyleEx.Italic : XFontStyleEx.Regular));
                return new XFont(font.Family, size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
            });
        }

        private sealed class SystemFontResolver : IFontResolver
        {
            private static readonly string[] FontFolders =
            {
                "/usr/share/fonts", "/usr/local/share/fonts", "/usr/share/fonts/truetype"
            };

            // Regular, bold, italic, bold italic file names per family, in order of preference.
            private static readonly Dictionary<string, string[][]> Candidates = new Dictionary<string, string[][]>
            {
                [Sans] = new[]
                {
                    new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" },
                    new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" }
                },
                [Mono] = new[]
                {
                    new[] { "LiberationMono-Regular.ttf", "LiberationMono-Bold.ttf", "LiberationMono-Italic.ttf", "LiberationMono-BoldItalic.ttf" },
                    new[] { "DejaVuSansMono.ttf", "DejaVuSansMono-Bold.ttf", "DejaVuSansMono-Oblique.ttf", "DejaVuSansMono-BoldOblique.ttf" }
                }
            };

            private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal SystemFontResolver()
            {
                foreach (string folder in FontFolders)
                {
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }

                    foreach (string path in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
                    {
                        _files.TryAdd(Path.GetFileName(path), path);
                    }
                }
            }

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                int wanted = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
                foreach (string family in new[] { familyName, Sans })
                {
                    if (!Candidates.TryGetValue(family, out string[][] sets))
                    {
                        continue;
                    }

                    foreach (string[] set in sets)
                    {
                        if (_files.ContainsKey(set[wanted]))
                        {
                            return new FontResolverInfo(set[wanted]);
                        }

                        if (_files.ContainsKey(set[0]))
                        {
                            // The style's own face is missing: simulate it from the regular face.
                            return new FontResolverInfo(set[0], isBold, isItalic);
                        }
                    }
                }

                // iText draws Helvetica and Courier as built-in standard PDF fonts with no font
                // file on disk. This stub needs a Liberation or DejaVu TrueType file instead and
                // fails here when none is found.
                throw new InvalidOperationException(
                    "No TrueType font found under /usr/share/fonts for PDF output; install the Debian package fonts-dejavu-core.");
            }

            public byte[] GetFont(string faceName)
            {
                return File.ReadAllBytes(_files[faceName]);
            }
        }
    }
}
