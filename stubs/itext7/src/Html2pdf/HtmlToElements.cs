// Stand-in for the itext7 package (not served here): a small HTML tag reader for HtmlConverter (no CSS, no browser).
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Renderer;

namespace iText.Html2pdf
{
    internal sealed class HtmlToElements
    {
        /// <summary>
        /// Only the href attribute is ever read. pdfHTML also applies style, class and other
        /// attributes, all of which this reader ignores.
        /// </summary>
        private static readonly Regex Href = new Regex("href\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly HashSet<string> BlockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "table", "tr", "thead", "tbody",
            "section", "article", "header", "footer", "address", "hr", "dl", "dt", "dd", "body", "html"
        };

        private static readonly HashSet<string> SkippedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "head", "title"
        };

        private readonly List<IElement> _result = new List<IElement>();

        private readonly Stack<ListState> _lists = new Stack<ListState>();

        private readonly Stack<string> _links = new Stack<string>();

        private Paragraph _paragraph;

        private bool _lastWasSpace = true;

        private int _bold;

        private int _italic;

        internal List<IElement> Convert(string html)
        {
            int i = 0;
            while (i < html.Length)
            {
                if (html[i] == '<')
                {
                    if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
                    {
                        int endComment = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                        i = endComment < 0 ? html.Length : endComment + 3;
                        continue;
                    }

                    int end = html.IndexOf('>', i + 1);
                    if (end < 0)
                    {
                        Text(html.Substring(i));
                        break;
                    }

                    string tag = html.Substring(i + 1, end - i - 1);
                    i = end + 1;
                    string name = TagName(tag, out bool closing);
                    if (!closing && SkippedTags.Contains(name))
                    {
                        int close = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                        int closeEnd = close < 0 ? -1 : html.IndexOf('>', close);
                        i = closeEnd < 0 ? html.Length : closeEnd + 1;
                        continue;
                    }

                    Tag(name, tag, closing);
                }
                else
                {
                    int next = html.IndexOf('<', i);
                    if (next < 0)
                    {
                        next = html.Length;
                    }

                    Text(WebUtility.HtmlDecode(html.Substring(i, next - i)));
                    i = next;
                }
            }

            EndParagraph();
            return _result;
        }

        private static string TagName(string tag, out bool closing)
        {
            string t = tag.Trim();
            closing = t.StartsWith("/", StringComparison.Ordinal);
            if (closing)
            {
                t = t.Substring(1).TrimStart();
            }

            int n = 0;
            while (n < t.Length && (char.IsLetterOrDigit(t[n]) || t[n] == '-' || t[n] == ':'))
            {
                n++;
            }

            return t.Substring(0, n).ToLowerInvariant();
        }

        private void Tag(string name, string tag, bool closing)
        {
            switch (name)
            {
                case "br":
                    StartParagraph();
                    _paragraph.AddRun(new TextRun("\n", false, false, null));
                    _lastWasSpace = true;
                    return;
                case "b":
                case "strong":
                    _bold = Math.Max(0, _bold + (closing ? -1 : 1));
                    return;
                case "i":
                case "em":
                    _italic = Math.Max(0, _italic + (closing ? -1 : 1));
                    return;
                case "a":
                    if (closing)
                    {
                        if (_links.Count > 0)
                        {
                            _links.Pop();
                        }
                    }
                    else
                    {
                        Match href = Href.Match(tag);
                        _links.Push(href.Success ? WebUtility.HtmlDecode(href.Groups[1].Success ? href.Groups[1].Value
                            : (href.Groups[2].Success ? href.Groups[2].Value : href.Groups[3].Value)) : null);
                    }

                    return;
                // pdfHTML builds an iText List element for ul and ol. This stub instead nests a
                // borderless Cell and writes each item's bullet or running number into its
                // paragraph as text.
                case "ul":
                case "ol":
                    EndParagraph();
                    if (closing)
                    {
                        if (_lists.Count > 0)
                        {
                            _lists.Pop();
                        }
                    }
                    else
                    {
                        // A borderless cell stacks the list's items (a nested list is indented).
                        Cell group = new Cell().SetBorder(Border.NO_BORDER).SetPaddings(0f, 0f, 0f, _lists.Count == 0 ? 0f : 12f);
                        AddBlock(group);
                        _lists.Push(new ListState(group, name == "ol"));
                    }

                    return;
                case "li":
                    EndParagraph();
                    if (!closing)
                    {
                        StartParagraph();
                        if (_lists.Count > 0)
                        {
                            ListState list = _lists.Peek();
                            list.Count++;
                            _paragraph.AddRun(new TextRun(list.Ordered ? list.Count + ". " : "\u2022 ", false, false, null));
                        }
                        else
                        {
                            _paragraph.AddRun(new TextRun("\u2022 ", false, false, null));
                        }
                    }

                    return;
                // Table cells only get a separating space here, and table, tr, thead and tbody act
                // as plain block breaks, so a table comes out as paragraphs of text. pdfHTML
                // builds a Table element with cells instead.
                case "td":
                case "th":
                    if (!closing && _paragraph != null)
                    {
                        Text(" ");
                    }

                    return;
            }

            if (BlockTags.Contains(name))
            {
                EndParagraph();
                if (!closing && name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
                {
                    _bold++;
                }
                else if (closing && name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
                {
                    _bold = Math.Max(0, _bold - 1);
                }
            }
        }

        private void Text(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f')
                {
                    if (!_lastWasSpace)
                    {
                        sb.Append(' ');
                        _lastWasSpace = true;
                    }
                }
                else
                {
                    sb.Append(c);
                    _lastWasSpace = false;
                }
            }

            if (sb.Length == 0)
            {
                return;
            }

            StartParagraph();
            _paragraph.AddRun(new TextRun(sb.ToString(), _bold > 0, _italic > 0, _links.Count > 0 ? _links.Peek() : null));
        }

        private void StartParagraph()
        {
            if (_paragraph != null)
            {
                return;
            }

            _paragraph = new Paragraph();
            if (_lists.Count > 0)
            {
                _paragraph.SetMarginTop(0f);
                _paragraph.SetMarginBottom(2f);
            }

            _lastWasSpace = true;
        }

        private void EndParagraph()
        {
            if (_paragraph == null)
            {
                return;
            }

            bool keep = false;
            foreach (TextRun run in _paragraph.Runs)
            {
                keep |= run.Text.Trim().Length > 0 || run.Text == "\n";
            }

            if (keep)
            {
                AddBlock(_paragraph);
            }

            _paragraph = null;
            _lastWasSpace = true;
        }

        private void AddBlock(IBlockElement block)
        {
            if (_lists.Count > 0)
            {
                _lists.Peek().Group.Add(block);
            }
            else
            {
                _result.Add(block);
            }
        }

        private sealed class ListState
        {
            internal ListState(Cell group, bool ordered)
            {
                Group = group;
                Ordered = ordered;
            }

            internal Cell Group { get; }

            internal bool Ordered { get; }

            internal int Count { get; set; }
        }
    }
}
