/*
 * Renders a percentage as a ring gauge inside a reusable form XObject. A pale gray disc with a
 * smaller white disc on top leaves a thin ring; a blue arc over the ring grows clockwise from the
 * top in proportion to the value, and the label is centered inside. The constructor registers the
 * object with the document, and Draw paints into it and returns it for placement.
 */
using System;
using iText.IO.Font;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;

namespace Peltafen.Compliance.Pdf;

public class KnobGauge : PdfFormXObject
{
    private readonly Rectangle _bBox;
    private readonly PdfDocument _pdfDoc;
    private readonly string _text;
    private readonly double _value;

    public KnobGauge(Rectangle bBox, PdfDocument pdfDoc, string text, double value)
        : base(bBox)
    {
        if (bBox == null)
        {
            throw new ArgumentNullException(nameof(bBox));
        }

        if (pdfDoc == null)
        {
            throw new ArgumentNullException(nameof(pdfDoc));
        }

        _bBox = bBox;
        _pdfDoc = pdfDoc;
        _text = text;
        _value = value;

        base.MakeIndirect(_pdfDoc);
    }

    public PdfFormXObject Draw()
    {
        float num = 6f;
        float num2 = 4f;
        float centerX = _bBox.GetWidth() / 2f;
        float centerY = _bBox.GetHeight() / 2f;
        // The outer radius is half the box width minus the line width. For a box 60 wide: center
        // 30, gray disc radius 24, white disc 20, and an arc path of radius 22 stroked 6 wide.
        float num3 = _bBox.GetWidth() / 2f - num;
        float num4 = Convert.ToSingle(_value);
        PdfCanvas pdfCanvas = new PdfCanvas(this, _pdfDoc);
        pdfCanvas.SaveState();
        pdfCanvas.SetFillColor(new DeviceRgb(0.95f, 0.95f, 0.95f));
        pdfCanvas.Circle(centerX, centerY, num3);
        pdfCanvas.Fill();
        pdfCanvas.SetFillColor(ColorConstants.WHITE);
        pdfCanvas.Circle(centerX, centerY, num3 - num2);
        pdfCanvas.Fill();
        pdfCanvas.SetStrokeColor(new DeviceRgb(0.6f, 0.6f, 1f));
        pdfCanvas.SetLineWidth(num);
        // The arc starts at 90° (the top) and sweeps by a negative extent, which is clockwise: a
        // value of 25 sweeps -90° and ends at the right.
        pdfCanvas.Arc(centerX - num3 + num2 / 2f,
            centerY - num3 + num2 / 2f,
            centerX + num3 - num2 / 2f,
            centerY + num3 - num2 / 2f,
            90.0,
            -num4 / 100f * 360f);
        pdfCanvas.Stroke();
        PdfFont pdfFont = PdfFontFactory.CreateFont("Helvetica");
        float width = pdfFont.GetWidth(_text, 9f);
        pdfCanvas.SetStrokeColor(ColorConstants.BLACK);
        pdfCanvas.SetFillColor(ColorConstants.BLACK);
        pdfCanvas.SetFontAndSize(pdfFont, 9f);
        // The label is centered horizontally using its measured width at 9pt and lowered 3 points
        // so it sits around the center.
        pdfCanvas.MoveText(centerX - width / 2f, centerY - 3f);
        pdfCanvas.ShowText(_text);
        pdfCanvas.RestoreState();
        return this;
    }
}
