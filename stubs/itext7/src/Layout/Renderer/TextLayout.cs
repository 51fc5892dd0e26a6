// Stand-in for the itext7 package (not served here): wraps text runs into lines: greedy at spaces, a word wider than the line is broken
// between characters, "\n" starts a new line; lines are aligned left, centred or right.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using iText.Layout.Properties;
using PdfSharp.Drawing;

namespace iText.Layout.Renderer
{
    internal static class TextLayout
    {
        private const float LineSpacing = 1.2f;

        private static readonly Regex Tokens = new Regex("[ \\t]+|[^ \\t]+", RegexOptions.Compiled);

        internal static LinesBox Lay(IReadOnlyList<TextRun> runs, float width, Style style)
        {
            LinesBox box = new LinesBox { Width = width };
            Builder builder = new Builder(box, width);
            foreach (TextRun run in runs)
            {
                XFont font = iText.Kernel.Font.FontSupport.GetFont(style.Font, style.FontSize, style.Bold || run.Bold, style.Italic || run.Italic);
                XColor color = style.FontColor.ToXColor();
                string[] parts = run.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0)
                    {
                        builder.EndLine(style.FontSize);
                    }

                    foreach (Match token in Tokens.Matches(parts[i]))
                    {
                        if (token.Value[0] == ' ' || token.Value[0] == '\t')
                        {
                            builder.Space(font, color, run.Uri, token.Value.Length);
                        }
                        else
                        {
                            builder.Word(token.Value, font, color, run.Uri, style.FontSize);
                        }
                    }
                }
            }

            builder.Finish(style.FontSize);
            float y = 0f;
            foreach (Line line in box.Lines)
            {
                float free = width - line.Width;
                line.X = style.Alignment == TextAlignment.CENTER ? free / 2f : (style.Alignment == TextAlignment.RIGHT ? free : 0f);
                line.Top = y;
                y += line.Height;
            }

            box.Height = y;
            return box;
        }

        private sealed class Builder
        {
            private readonly LinesBox _box;

            private readonly float _width;

            private Line _line = new Line();

            private float _pendingSpace;

            private Fragment _pendingSpaceStyle;

            internal Builder(LinesBox box, float width)
            {
                _box = box;
                _width = width;
            }

            internal void Space(XFont font, XColor color, string uri, int count)
            {
                if (_line.Fragments.Count == 0)
                {
                    return;
                }

                _pendingSpace += TextMeasurer.SpaceWidth(font) * count;
                _pendingSpaceStyle = new Fragment { Font = font, Color = color, Uri = uri, Text = new string(' ', count) };
            }

            internal void Word(string word, XFont font, XColor color, string uri, float size)
            {
                float w = TextMeasurer.Width(word, font);
                if (_line.Fragments.Count > 0 && _line.Width + _pendingSpace + w > _width + 0.01f)
                {
                    EndLine(size);
                }

                if (_line.Fragments.Count == 0 && w > _width)
                {
                    // A word wider than the whole line is broken between characters.
                    int start = 0;
                    while (start < word.Length)
                    {
                        int end = start + 1;
                        while (end < word.Length && TextMeasurer.Width(word.Substring(start, end - start + 1), font) <= _width)
                        {
                            end++;
                        }

                        string piece = word.Substring(start, end - start);
                        if (_line.Fragments.Count > 0)
                        {
                            EndLine(size);
                        }

                        Append(piece, TextMeasurer.Width(piece, font), font, color, uri);
                        start = end;
                    }

                    return;
                }

                if (_pendingSpace > 0f)
                {
                    Append(_pendingSpaceStyle.Text, _pendingSpace, _pendingSpaceStyle.Font, _pendingSpaceStyle.Color, _pendingSpaceStyle.Uri);
                }

                Append(word, w, font, color, uri);
            }

            internal void EndLine(float size)
            {
                Line line = _line;
                if (line.Height <= 0f)
                {
                    line.Height = size * LineSpacing;
                    line.Baseline = size * LineSpacing * 0.8f;
                }

                _box.Lines.Add(line);
                _line = new Line();
                _pendingSpace = 0f;
            }

            internal void Finish(float size)
            {
                if (_line.Fragments.Count > 0)
                {
                    EndLine(size);
                }
            }

            private void Append(string text, float width, XFont font, XColor color, string uri)
            {
                _pendingSpace = 0f;
                Fragment last = _line.Fragments.Count > 0 ? _line.Fragments[_line.Fragments.Count - 1] : null;
                if (last != null && ReferenceEquals(last.Font, font) && last.Color == color && last.Uri == uri)
                {
                    last.Text += text;
                    last.Width += width;
                }
                else
                {
                    _line.Fragments.Add(new Fragment { Text = text, Width = width, Font = font, Color = color, Uri = uri, X = _line.Width });
                }

                _line.Width += width;
                double unitsPerEm = font.Metrics.UnitsPerEm;
                float ascent = (float)(font.Size * font.Metrics.Ascent / unitsPerEm);
                float descent = (float)(font.Size * Math.Abs(font.Metrics.Descent) / unitsPerEm);
                float height = Math.Max((float)font.Size * LineSpacing, ascent + descent);
                float baseline = (height - ascent - descent) / 2f + ascent;
                if (height > _line.Height)
                {
                    _line.Height = height;
                    _line.Baseline = baseline;
                }
            }
        }
    }

    internal sealed class Fragment
    {
        internal string Text { get; set; }

        internal float X { get; set; }

        internal float Width { get; set; }

        internal XFont Font { get; set; }

        internal XColor Color { get; set; }

        internal string Uri { get; set; }
    }

    internal sealed class Line
    {
        internal List<Fragment> Fragments { get; } = new List<Fragment>();

        internal float X { get; set; }

        internal float Top { get; set; }

        internal float Width { get; set; }

        internal float Height { get; set; }

        internal float Baseline { get; set; }
    }

    internal sealed class LinesBox : Box
    {
        internal List<Line> Lines { get; } = new List<Line>();

        internal float MaxLineWidth
        {
            get
            {
                float max = 0f;
                foreach (Line line in Lines)
                {
                    max = Math.Max(max, line.Width);
                }

                return max;
            }
        }

        internal override void Draw(Painter painter, float x, float y)
        {
            foreach (Line line in Lines)
            {
                if (!painter.Shows(y + line.Top, y + line.Top + line.Height))
                {
                    continue;
                }

                foreach (Fragment fragment in line.Fragments)
                {
                    float fx = x + line.X + fragment.X;
                    painter.Graphics.DrawString(fragment.Text, fragment.Font, new XSolidBrush(fragment.Color), fx,
                        y + line.Top + line.Baseline, XStringFormats.BaseLineLeft);
                    if (fragment.Uri != null)
                    {
                        painter.AddLink(fx, y + line.Top, fragment.Width, line.Height, fragment.Uri);
                    }
                }
            }
        }

        internal override void CollectAtoms(float y, List<Atom> atoms)
        {
            foreach (Line line in Lines)
            {
                atoms.Add(new Atom(y + line.Top, y + line.Top + line.Height));
            }
        }
    }
}
