// Stand-in for the itext7 package (not served here): an image drawn at its size, scaled down to fit the room it has.
using System;
using System.Collections.Generic;
using iText.Layout.Element;
using PdfSharp.Drawing;

namespace iText.Layout.Renderer
{
    internal sealed class ImageBox : Box
    {
        private Image _image;

        internal static ImageBox Fit(Image image, float maxWidth, float maxHeight)
        {
            float w = image.NaturalWidth;
            float h = image.NaturalHeight;
            float scale = 1f;
            if (w > maxWidth && w > 0f)
            {
                scale = maxWidth / w;
            }

            if (h * scale > maxHeight && h > 0f)
            {
                scale = Math.Min(scale, maxHeight / h);
            }

            return new ImageBox { _image = image, Width = w * scale, Height = h * scale };
        }

        internal override void Draw(Painter painter, float x, float y)
        {
            if (Width <= 0f || Height <= 0f || !painter.Shows(y, y + Height))
            {
                return;
            }

            if (_image.Data != null)
            {
                painter.Graphics.DrawImage(_image.Data.XImage, x, y, Width, Height);
                return;
            }

            XForm form = _image.Form.Finish();
            if (form != null)
            {
                painter.Graphics.DrawImage(form, x, y, Width, Height);
            }
        }

        internal override void CollectAtoms(float y, List<Atom> atoms)
        {
            atoms.Add(new Atom(y, y + Height));
        }
    }
}
