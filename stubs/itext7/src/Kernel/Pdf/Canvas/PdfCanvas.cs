// Stand-in for the itext7 package (not served here): low-level drawing on a page content stream or a form: colours, line width, circles,
// arcs, fill, stroke and text, in PDF coordinates (origin bottom left, y up, angles in degrees
// counter-clockwise), drawn through PDFsharp.
using System.Collections.Generic;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Renderer;
using PdfSharp.Drawing;

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        private readonly PdfDocument _document;

        private readonly PdfFormXObject _form;

        private readonly PdfPage _page;

        private readonly Stack<(XGraphicsState Graphics, State Own)> _saved = new Stack<(XGraphicsState, State)>();

        private XGraphicsPath _path = new XGraphicsPath();

        private State _state = new State();

        /// <summary>
        /// iText writes PDF operators into the given content stream and registers fonts in the
        /// given resources. This stub ignores the resources argument and draws through PDFsharp on
        /// the stream's page.
        /// </summary>
        public PdfCanvas(PdfStream contentStream, PdfResources resources, PdfDocument document)
        {
            _page = contentStream.Page;
            _document = document;
        }

        public PdfCanvas(PdfFormXObject xObj, PdfDocument document)
        {
            _form = xObj;
            _document = document;
            xObj.MakeIndirect(document);
        }

        internal Painter GetPainter()
        {
            return _form != null ? _form.GetPainter(_document) : _page.GetPainter(true);
        }

        public PdfCanvas SaveState()
        {
            _saved.Push((GetPainter().Graphics.Save(), _state.Copy()));
            return this;
        }

        public PdfCanvas RestoreState()
        {
            if (_saved.Count > 0)
            {
                (XGraphicsState graphics, State own) = _saved.Pop();
                GetPainter().Graphics.Restore(graphics);
                _state = own;
            }

            return this;
        }

        public PdfCanvas SetFillColor(Color color)
        {
            _state.Fill = color.ToXColor();
            return this;
        }

        public PdfCanvas SetStrokeColor(Color color)
        {
            _state.Stroke = color.ToXColor();
            return this;
        }

        public PdfCanvas SetLineWidth(float lineWidth)
        {
            _state.LineWidth = lineWidth;
            return this;
        }

        public PdfCanvas Circle(double x, double y, double r)
        {
            float h = GetPainter().Height;
            _path.AddEllipse(x - r, h - y - r, 2 * r, 2 * r);
            return this;
        }

        /// <summary>
        /// An elliptical arc inside the box (x1, y1)-(x2, y2), from startAng for extent degrees,
        /// counter-clockwise for a positive extent.
        /// </summary>
        public PdfCanvas Arc(double x1, double y1, double x2, double y2, double startAng, double extent)
        {
            float h = GetPainter().Height;
            double left = System.Math.Min(x1, x2);
            double top = h - System.Math.Max(y1, y2);
            _path.AddArc(left, top, System.Math.Abs(x2 - x1), System.Math.Abs(y2 - y1), -startAng, -extent);
            return this;
        }

        public PdfCanvas Fill()
        {
            GetPainter().Graphics.DrawPath(new XSolidBrush(_state.Fill), _path);
            _path = new XGraphicsPath();
            return this;
        }

        public PdfCanvas Stroke()
        {
            GetPainter().Graphics.DrawPath(new XPen(_state.Stroke, _state.LineWidth), _path);
            _path = new XGraphicsPath();
            return this;
        }

        public PdfCanvas SetFontAndSize(PdfFont font, float size)
        {
            _state.Font = font;
            _state.FontSize = size;
            return this;
        }

        public PdfCanvas MoveText(double x, double y)
        {
            _state.LineX += x;
            _state.LineY += y;
            _state.TextX = _state.LineX;
            _state.TextY = _state.LineY;
            return this;
        }

        public PdfCanvas ShowText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return this;
            }

            Painter painter = GetPainter();
            // iText throws when text is shown before SetFontAndSize. This stub falls back to
            // Helvetica at the current size, which is 12 unless set.
            XFont font = FontSupport.GetFont(_state.Font ?? PdfFontFactory.CreateFont("Helvetica"), _state.FontSize, false, false);
            painter.Graphics.DrawString(text, font, new XSolidBrush(_state.Fill), _state.TextX, painter.Height - _state.TextY,
                XStringFormats.BaseLineLeft);
            _state.TextX += TextMeasurer.Width(text, font);
            return this;
        }

        private sealed class State
        {
            internal XColor Fill { get; set; } = XColors.Black;

            internal XColor Stroke { get; set; } = XColors.Black;

            internal double LineWidth { get; set; } = 1.0;

            internal PdfFont Font { get; set; }

            internal float FontSize { get; set; } = 12f;

            internal double LineX { get; set; }

            internal double LineY { get; set; }

            internal double TextX { get; set; }

            internal double TextY { get; set; }

            internal State Copy()
            {
                return (State)MemberwiseClone();
            }
        }
    }
}
