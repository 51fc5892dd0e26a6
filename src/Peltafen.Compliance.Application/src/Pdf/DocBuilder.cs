/*
 * Base class for PDF report builders built on iText. It holds a localization manager for label
 * lookup and provides shared factories for headings, paragraphs, table cells and HTML fragments,
 * so derived builders share one look. Colors, number formats and the Helvetica font are created on
 * first use and cached per instance. PageNumbering draws onto pages that are still open, and the
 * document from CreateDefaultDocument keeps its pages open until it is closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Abp.Application.Services.Dto;
using Abp.Configuration;
using Abp.Localization;
using Abp.Timing;
using iText.Html2pdf;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Events;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Pdf;

public abstract class DocBuilder
{
    /// <summary>
    /// Required: the constructor rejects null, and every L overload reads through it.
    /// </summary>
    private readonly ILocalizationManager _localizationManager;

    private DeviceRgb _colorLightBlue;

    private DeviceRgb _colorLightGray;

    private NumberFormatInfo _decimalNumberFormatInfo;

    private NumberFormatInfo _integerNumberFormatInfo;

    private PdfFont _pdfFontHelvetica;

    /// <summary>
    /// Source used by the L overloads that take no source name; the number formats and the
    /// not-available label name Globals explicitly, so this setting does not affect them.
    /// </summary>
    public string LocalizationSourceName { get; set; } = "Compliance";


    protected DeviceRgb ColorLightBlue
    {
        get
        {
            if (_colorLightBlue == null)
            {
                _colorLightBlue = new DeviceRgb(System.Drawing.Color.LightSteelBlue);
            }

            return _colorLightBlue;
        }
    }

    protected DeviceRgb ColorLightGray
    {
        get
        {
            if (_colorLightGray == null)
            {
                _colorLightGray = new DeviceRgb(0.95f, 0.95f, 0.95f);
            }

            return _colorLightGray;
        }
    }

    /// <summary>
    /// The separators are looked up in Globals on first read and then cached, so later lookups in
    /// another language do not change them. With ',' as decimal and '.' as group separator, 1234.5
    /// formatted with "N" gives 1.234,50.
    /// </summary>
    protected NumberFormatInfo DecimalNumberFormatInfo
    {
        get
        {
            if (_decimalNumberFormatInfo == null)
            {
                _decimalNumberFormatInfo = new NumberFormatInfo
                {
                    NumberDecimalSeparator = L("Globals", "Fmt.NumberDecimalSeparator"),
                    NumberGroupSeparator = L("Globals", "Fmt.NumberGroupSeparator"),
                    NumberDecimalDigits = 2
                };
            }

            return _decimalNumberFormatInfo;
        }
    }


    /// <summary>
    /// Uses the same separators as the decimal format but no fractional digits, so under the
    /// separators above 1234.5 with "N" gives 1.235.
    /// </summary>
    protected NumberFormatInfo IntegerNumberFormatInfo
    {
        get
        {
            if (_integerNumberFormatInfo == null)
            {
                _integerNumberFormatInfo = new NumberFormatInfo
                {
                    NumberDecimalSeparator = L("Globals", "Fmt.NumberDecimalSeparator"),
                    NumberGroupSeparator = L("Globals", "Fmt.NumberGroupSeparator"),
                    NumberDecimalDigits = 0
                };
            }

            return _integerNumberFormatInfo;
        }
    }

    public ILocalizationManager LocalizationManager => _localizationManager;

    /// <summary>
    /// The standard Helvetica font is created once and applied to each element produced by
    /// HtmlToBlockElements.
    /// </summary>
    protected PdfFont PdfFontHelvetica
    {
        get
        {
            if (_pdfFontHelvetica == null)
            {
                _pdfFontHelvetica = PdfFontFactory.CreateFont("Helvetica");
            }

            return _pdfFontHelvetica;
        }
    }

    protected DocBuilder(ILocalizationManager localizationManager)
    {
        _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
    }

    /// <summary>
    /// Upper-cases the text using the current culture's rules and sets it 8pt gray; a null text
    /// stays null and ToUpper does not throw.
    /// </summary>
    protected static Paragraph CreateCaptionParagraph(string text)
    {
        return new Paragraph().SetFontSize(8f).SetFontColor(ColorConstants.GRAY)
            .Add(text?.ToUpper());
    }

    protected static Paragraph CreateDataParagraph(string text)
    {
        return new Paragraph().SetFontSize(10f).SetMarginBottom(8f)
            .Add(text);
    }

    /// <summary>
    /// Passing false for immediate flush keeps every page open until the document closes, which
    /// PageNumbering relies on. The margins are top 75, right 20, bottom 50 and left 20, so page
    /// labels at y 25 fall inside the bottom margin.
    /// </summary>
    protected static Document CreateDefaultDocument(PdfDocument pdf)
    {
        Document document = new Document(pdf, PageSize.A4, false);
        document.SetMargins(75f, 20f, 50f, 20f);
        return document;
    }

    /// <summary>
    /// Builds a one-cell, full-width table as a banner: white 12pt text on the light blue fill,
    /// with only the top-left corner rounded.
    /// </summary>
    protected Table CreateHeading1(string text)
    {
        Table table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginBottom(4f)
            .UseAllAvailableWidth();
        table.AddCell((Cell)new Cell().SetFontSize(12f).SetFontColor(ColorConstants.WHITE)
            .SetBorder(Border.NO_BORDER)
            .SetBorderTopLeftRadius(new BorderRadius(8f))
            .SetBackgroundColor(ColorLightBlue)
            .SetPaddings(4f, 8f, 4f, 8f)
            .SetTextAlignment(TextAlignment.LEFT)
            .Add(new Paragraph().Add(text)));
        return table;
    }

    /// <summary>
    /// Second-level banner: 10pt text in the default color on the light gray fill, with the same
    /// rounded corner as Heading1.
    /// </summary>
    protected Table CreateHeading2(string text)
    {
        Table table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginBottom(4f)
            .UseAllAvailableWidth();
        table.AddCell((Cell)new Cell().SetFontSize(10f).SetBorder(Border.NO_BORDER)
            .SetBorderTopLeftRadius(new BorderRadius(8f))
            .SetBackgroundColor(ColorLightGray)
            .SetPaddings(4f, 8f, 4f, 8f)
            .SetTextAlignment(TextAlignment.LEFT)
            .Add(new Paragraph().Add(text)));
        return table;
    }

    /// <summary>
    /// This level has no fill, so it needs no cached color and can be static; italics alone set it
    /// apart.
    /// </summary>
    protected static Table CreateHeading3(string text)
    {
        Table table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginBottom(4f)
            .UseAllAvailableWidth();
        table.AddCell((Cell)new Cell().SetFontSize(10f)
            .SetItalic()
            .SetBorder(Border.NO_BORDER)
            .SetPaddings(4f, 8f, 4f, 8f)
            .SetTextAlignment(TextAlignment.LEFT)
            .Add(new Paragraph().Add(text)));
        return table;
    }

    protected Paragraph CreateNotAvailableParagraph()
    {
        return new Paragraph().SetFontColor(ColorConstants.GRAY).SetFontSize(10f)
            .SetMarginBottom(8f)
            .Add(L("Globals", "Lbl.NotAvailable"));
    }

    protected static Cell CreateTableCell()
    {
        return (Cell)new Cell().SetPaddings(4f, 4f, 4f, 4f).SetFontSize(8f)
            .SetBorder(Border.NO_BORDER);
    }

    /// <summary>
    /// A null text becomes an empty paragraph instead of failing.
    /// </summary>
    protected static Cell CreateTableCell(string text)
    {
        return (Cell)new Cell().SetPaddings(4f, 4f, 4f, 4f).SetFontSize(8f)
            .SetBorder(Border.NO_BORDER)
            .Add(new Paragraph(text ?? ""));
    }

    /// <summary>
    /// The three header cells share their fill and padding. Only the outer cells round their outer
    /// corners, so a row made of one left cell, any number of center cells and one right cell reads
    /// as one rounded bar.
    /// </summary>
    protected Cell CreateTableHeaderCenter(string text)
    {
        return (Cell)new Cell().SetFontSize(8f).SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER)
            .SetBackgroundColor(ColorLightGray)
            .Add(new Paragraph(text));
    }

    protected Cell CreateTableHeaderLeft(string text)
    {
        return (Cell)new Cell().SetFontSize(8f).SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER)
            .SetBorderTopLeftRadius(new BorderRadius(4f))
            .SetBorderBottomLeftRadius(new BorderRadius(4f))
            .SetBackgroundColor(ColorLightGray)
            .Add(new Paragraph(text));
    }

    protected Cell CreateTableHeaderRight(string text)
    {
        return (Cell)new Cell().SetFontSize(8f).SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER)
            .SetBorderTopRightRadius(new BorderRadius(4f))
            .SetBorderBottomRightRadius(new BorderRadius(4f))
            .SetBackgroundColor(ColorLightGray)
            .Add(new Paragraph(text));
    }

    /// <summary>
    /// Converts an HTML fragment to layout elements and forces one fixed set of layout properties,
    /// including the cached Helvetica font, onto each top-level element before passing on the block
    /// elements.
    /// </summary>
    protected void HtmlToBlockElements(string text, Action<IBlockElement> action)
    {
        IList<IElement> list = PdfHtml.ConvertToElements(text);
        foreach (IElement item in list)
        {
            IPropertyContainer propertyContainer = item;
            propertyContainer.SetProperty(20, PdfFontHelvetica);
            propertyContainer.SetProperty(24, new UnitValue(1, 10f));
            propertyContainer.SetProperty(46, new UnitValue(1, 0f));
            propertyContainer.SetProperty(44, new UnitValue(1, 4f));
            propertyContainer.SetProperty(45, new UnitValue(1, 4f));
            propertyContainer.SetProperty(43, new UnitValue(1, 8f));
            // Only block elements reach the callback; other element kinds (an image, an area
            // break) are skipped.
            if (item is IBlockElement blockElement)
            {
                action(blockElement);
            }
        }
    }

    /// <summary>
    /// Formats the template from the default source with string.Format, which throws
    /// FormatException if a placeholder index exceeds args. A call such as L("a", "b") with two
    /// strings binds to the source-and-name overload below, because C# prefers a non-params match.
    /// </summary>
    public string L(string name, params object[] args)
    {
        return string.Format(L(name), args);
    }


    public string L(string name)
    {
        return _localizationManager.GetString(LocalizationSourceName, name);
    }


    /// <summary>
    /// For example, a template "{0} of {1}" with args 3 and 10 gives "3 of 10".
    /// </summary>
    public string L(string sourceName, string name, params object[] args)
    {
        return string.Format(L(sourceName, name), args);
    }


    public string L(string sourceName, string name)
    {
        return _localizationManager.GetString(sourceName, name);
    }

    /// <summary>
    /// Runs after layout, so the total page count is known: for 10 pages the builder is called with
    /// (1, 10) through (10, 10). Each label is centered at half the width of its own page, 25
    /// points up. The pages must not be flushed yet, so call this before closing the document.
    /// </summary>
    protected static void PageNumbering(PdfDocument pdf, Document doc, Func<int, int, string> pagingTextBuilder)
    {
        int numberOfPages = pdf.GetNumberOfPages();
        for (int i = 1; i <= numberOfPages; i++)
        {
            Paragraph element = new Paragraph().SetFontSize(9f).Add(pagingTextBuilder(i, numberOfPages));
            doc.ShowTextAligned(element, pdf.GetPage(i).GetPageSize().GetWidth() / 2f, 25f, i,
                TextAlignment.CENTER, VerticalAlignment.MIDDLE, 0f);
        }
    }

    /// <summary>
    /// Writes the creator, the subject when present and the creation date into the catalog. The
    /// date comes from ABP's Clock, so the configured clock provider decides the time. Only pdf is
    /// null-checked here.
    /// </summary>
    protected static void SetCatalog(PdfDocument pdf, string subject)
    {
        if (pdf == null)
        {
            throw new ArgumentNullException(nameof(pdf));
        }

        pdf.GetCatalog().Put(PdfName.Creator, new PdfString("Compliance One by Peltafen S.A."));
        if (subject.IsPresent())
        {
            pdf.GetCatalog().Put(PdfName.Subject, new PdfString(subject));
        }

        pdf.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now.Truncate()).GetPdfObject());
    }
}
