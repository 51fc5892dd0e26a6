// Stand-in for the itext7 package (not served here): margins, borders, paddings, background and rounded corners around a block's content.
using System;
using System.Collections.Generic;
using iText.Kernel.Colors;
using iText.Layout.Borders;
using iText.Layout.Properties;
using PdfSharp.Drawing;

namespace iText.Layout.Renderer
{
    internal sealed class BlockDefaults
    {
        internal static readonly BlockDefaults Paragraph = new BlockDefaults { MarginTop = 4f, MarginBottom = 4f };

        internal static readonly BlockDefaults Cell = new BlockDefaults { Padding = 2f, Border = new SolidBorder(0.5f) };

        internal static readonly BlockDefaults Table = new BlockDefaults();

        internal float MarginTop { get; private set; }

        internal float MarginBottom { get; private set; }

        internal float Padding { get; private set; }

        internal Border Border { get; private set; }
    }

    internal static class BlockLayout
    {
        internal static DecoratedBox Decorate(IPropertyBag bag, float width, BlockDefaults defaults, Func<float, Box> content)
        {
            Dictionary<int, object> p = bag.Properties;
            DecoratedBox box = new DecoratedBox
            {
                MarginTop = Length(p, Property.MARGIN_TOP, defaults.MarginTop),
                MarginRight = Length(p, Property.MARGIN_RIGHT, 0f),
                MarginBottom = Length(p, Property.MARGIN_BOTTOM, defaults.MarginBottom),
                MarginLeft = Length(p, Property.MARGIN_LEFT, 0f),
                PaddingTop = Length(p, Property.PADDING_TOP, defaults.Padding),
                PaddingRight = Length(p, Property.PADDING_RIGHT, defaults.Padding),
                PaddingBottom = Length(p, Property.PADDING_BOTTOM, defaults.Padding),
                PaddingLeft = Length(p, Property.PADDING_LEFT, defaults.Padding),
                BorderTop = BorderOf(p, Property.BORDER_TOP, defaults.Border),
                BorderRight = BorderOf(p, Property.BORDER_RIGHT, defaults.Border),
                BorderBottom = BorderOf(p, Property.BORDER_BOTTOM, defaults.Border),
                BorderLeft = BorderOf(p, Property.BORDER_LEFT, defaults.Border),
                Background = p.TryGetValue(Property.BACKGROUND, out object bg) ? bg as Color : null,
                RadiusTopLeft = Radius(p, Property.BORDER_TOP_LEFT_RADIUS),
                RadiusTopRight = Radius(p, Property.BORDER_TOP_RIGHT_RADIUS),
                RadiusBottomRight = Radius(p, Property.BORDER_BOTTOM_RIGHT_RADIUS),
                RadiusBottomLeft = Radius(p, Property.BORDER_BOTTOM_LEFT_RADIUS),
                Width = width
            };
            float left = box.MarginLeft + W(box.BorderLeft) + box.PaddingLeft;
            float right = box.MarginRight + W(box.BorderRight) + box.PaddingRight;
            float top = box.MarginTop + W(box.BorderTop) + box.PaddingTop;
            float bottom = box.PaddingBottom + W(box.BorderBottom) + box.MarginBottom;
            Box inner = content(Math.Max(1f, width - left - right));
            box.Content = inner;
            box.ContentX = left;
            box.ContentY = top;
            box.Height = top + inner.Height + bottom;
            return box;
        }

        internal static float W(Border border)
        {
            return border?.Width ?? 0f;
        }

        internal static float Length(Dictionary<int, object> p, int key, float fallback)
        {
            return p.TryGetValue(key, out object value) && value is UnitValue unit ? unit.Value : fallback;
        }

        private static Border BorderOf(Dictionary<int, object> p, int key, Border fallback)
        {
            return p.TryGetValue(key, out object value) ? value as Border : fallback;
        }

        private static float Radius(Dictionary<int, object> p, int key)
        {
            return p.TryGetValue(key, out object value) && value is BorderRadius r ? r.Radius : 0f;
        }
    }

    internal sealed class DecoratedBox : Box
    {
        internal float MarginTop { get; set; }

        internal float MarginRight { get; set; }

        internal float MarginBottom { get; set; }

        internal float MarginLeft { get; set; }

        internal float PaddingTop { get; set; }

        internal float PaddingRight { get; set; }

        internal float PaddingBottom { get; set; }

        internal float PaddingLeft { get; set; }

        internal Border BorderTop { get; set; }

        internal Border BorderRight { get; set; }

        internal Border BorderBottom { get; set; }

        internal Border BorderLeft { get; set; }

        internal Color Background { get; set; }

        internal float RadiusTopLeft { get; set; }

        internal float RadiusTopRight { get; set; }

        internal float RadiusBottomRight { get; set; }

        internal float RadiusBottomLeft { get; set; }

        internal Box Content { get; set; }

        internal float ContentX { get; set; }

        internal float ContentY { get; set; }

        internal override float TrailingSpace => MarginBottom;

        internal override void Draw(Painter painter, float x, float y)
        {
            if (!painter.Shows(y, y + Height))
            {
                return;
            }

            XGraphics g = painter.Graphics;
            double bx = x + MarginLeft;
            double by = y + MarginTop;
            double bw = Width - MarginLeft - MarginRight;
            double bh = Height - MarginTop - MarginBottom;
            if (Background != null && bw > 0 && bh > 0)
            {
                XBrush brush = new XSolidBrush(Background.ToXColor());
                if (RadiusTopLeft > 0 || RadiusTopRight > 0 || RadiusBottomRight > 0 || RadiusBottomLeft > 0)
                {
                    g.DrawPath(brush, RoundedRect(bx, by, bw, bh));
                }
                else
                {
                    g.DrawRectangle(brush, bx, by, bw, bh);
                }
            }

            // Borders are drawn centred on the edges, so the shared edge of two neighbouring
            // cells shows one line.
            if (BorderTop != null)
            {
                // Border lines are drawn straight and ignore the corner radii, which round only
                // the background in this stub; iText draws the borders along the rounded corners.
                g.DrawLine(BorderTop.CreatePen(), bx, by, bx + bw, by);
            }

            if (BorderBottom != null)
            {
                g.DrawLine(BorderBottom.CreatePen(), bx, by + bh, bx + bw, by + bh);
            }

            if (BorderLeft != null)
            {
                g.DrawLine(BorderLeft.CreatePen(), bx, by, bx, by + bh);
            }

            if (BorderRight != null)
            {
                g.DrawLine(BorderRight.CreatePen(), bx + bw, by, bx + bw, by + bh);
            }

            Content.Draw(painter, x + ContentX, y + ContentY);
        }

        internal override void CollectAtoms(float y, List<Atom> atoms)
        {
            Content.CollectAtoms(y + ContentY, atoms);
        }

        private XGraphicsPath RoundedRect(double x, double y, double w, double h)
        {
            double max = Math.Min(w, h) / 2.0;
            double tl = Math.Min(RadiusTopLeft, max);
            double tr = Math.Min(RadiusTopRight, max);
            double br = Math.Min(RadiusBottomRight, max);
            double bl = Math.Min(RadiusBottomLeft, max);
            XGraphicsPath path = new XGraphicsPath();
            path.AddLine(x + tl, y, x + w - tr, y);
            if (tr > 0)
            {
                path.AddArc(x + w - 2 * tr, y, 2 * tr, 2 * tr, 270, 90);
            }

            path.AddLine(x + w, y + tr, x + w, y + h - br);
            if (br > 0)
            {
                path.AddArc(x + w - 2 * br, y + h - 2 * br, 2 * br, 2 * br, 0, 90);
            }

            path.AddLine(x + w - br, y + h, x + bl, y + h);
            if (bl > 0)
            {
                path.AddArc(x, y + h - 2 * bl, 2 * bl, 2 * bl, 90, 90);
            }

            path.AddLine(x, y + h - bl, x, y + tl);
            if (tl > 0)
            {
                path.AddArc(x, y, 2 * tl, 2 * tl, 180, 90);
            }

            path.CloseFigure();
            return path;
        }
    }
}
