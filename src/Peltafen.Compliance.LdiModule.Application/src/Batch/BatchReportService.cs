/*
 * Renders a batch control report as an A4 PDF in memory and returns its bytes.
 * BuildBatchControlReport sets up the document and registers a page-start handler that draws the
 * logo. It then writes the title and the control, process and search sections, in that order,
 * through the Print methods. Those methods share the Header and Label/Data cell helpers for a
 * two-column 30/70 layout. All visible text and date formats come from the "Ldi" localization
 * source through L. Page numbers are stamped last, once the total page count is known.
 */
using Abp.Localization;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Events;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.LdiModule.Batch
{
	internal class BatchReportService
	{
		private readonly ILocalizationManager _localizationManager;
		private readonly string _logoPath;

		public BatchReportService(ILocalizationManager localizationManager, string logoPath)
		{
			_localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));

			// Only the path string is checked here; the image file itself is read inside the
			// handler each time a page starts.
			if (string.IsNullOrEmpty(logoPath))
			{
				throw new ArgumentException("logoPath is null or empty.");
			}

			_logoPath = logoPath;
		}

		public byte[] BuildBatchControlReport(BatchReportModel model)
		{
			if (model == null)
			{
				throw new ArgumentNullException(nameof(model));
			}

			using (var output = new MemoryStream())
			{
				var numPages = 0;
				var handler = new BatchReportServiceEventHandler(_logoPath);
				// The writer leaves the MemoryStream open when the document closes, so the stream
				// stays owned by the using block and its bytes can still be read.
				var writer = new PdfWriter(output).SetCloseStream(false);
				var pdfDoc = new PdfDocument(writer);

				// Both events go to one handler, which draws only on START_PAGE, so each page gets
				// the logo as soon as it is created.
				pdfDoc.AddEventHandler(PdfDocumentEvent.START_PAGE, handler);
				pdfDoc.AddEventHandler(PdfDocumentEvent.END_PAGE, handler);

				var catalog = pdfDoc.GetCatalog();

				catalog.Put(PdfName.Creator, new PdfString(L("Ldi.PeltafenSA")));
				catalog.Put(PdfName.Subject, new PdfString(L("Ldi")));
				catalog.Put(PdfName.CreationDate, new PdfDate(Abp.Timing.Clock.Now).GetPdfObject());

				// The false argument stops immediate flushing, so finished pages stay editable and
				// the footer loop can still write on them after all sections are laid out.
				var doc = new Document(pdfDoc, PageSize.A4, false);

				doc.SetMargins(75f, 20f, 50f, 20f);                                                                     // Top, Right, Bottom, Left

				doc.Add(Header1(L("Ldi.BatchControlReport.Title")));
				PrintControlInfo(doc, model);
				PrintProcessInfo(doc, model);
				PrintSearchInfo(doc, model);

				// Taken after every section is added, so the count is final before any footer is
				// written.
				numPages = pdfDoc.GetNumberOfPages();

				// Footer
				for (int i = 1; i <= numPages; i++)
				{
					// For page 2 of 5 this gives the localized page label followed by ": 2/5".
					var paragraph = new Paragraph()
						.SetFontSize(9f)
						.Add(string.Format("{0}: {1}/{2}", L("Ldi.Ui.Lbl.Page"), i, numPages));

					// Centered on the page width (about 297.6 pt on A4) and 25 pt above the bottom
					// edge, which is inside the 50 pt bottom margin, so it never overlaps body
					// text.
					doc.ShowTextAligned(
						paragraph,
						pdfDoc.GetPage(i).GetPageSize().GetWidth() / 2,
						25,
						i,
						TextAlignment.CENTER,
						VerticalAlignment.MIDDLE,
						0);
				}

				// Closing writes the remaining pages and the PDF trailer into output; ToArray must
				// come after this or the bytes would be incomplete.
				doc.Close();

				output.Position = 0;

				return output.ToArray();
			}
		}

		/// <summary>
		/// Value cell matching LabelCell in font size, padding and the thin light-gray top rule, so
		/// each label/value pair reads as one row.
		/// </summary>
		private static Cell DataCell(string text)
		{
			return new Cell()
				.SetFontSize(9f)
				.SetPaddings(4f, 0, 4f, 0)
				.SetBorder(Border.NO_BORDER)
				.SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
				.Add(new Paragraph().Add(text));
		}

		/// <summary>
		/// Title band: 12 pt bold white text on a black full-width bar.
		/// </summary>
		private static Table Header1(string text)
		{
			var tbl = new Table(1)
				.SetBorder(Border.NO_BORDER)
				.SetMarginTop(10f)
				.SetMarginBottom(5f)
				.UseAllAvailableWidth();

			tbl.AddCell(
				new Cell()
				.SetBold()
				.SetFontSize(12f)
				.SetFontColor(ColorConstants.WHITE)
				.SetBackgroundColor(ColorConstants.BLACK)
				.SetPaddings(2f, 4f, 2f, 4f)
				.SetBorder(Border.NO_BORDER)
				.SetTextAlignment(TextAlignment.LEFT)
				.Add(new Paragraph().Add(text))
			); ;

			return tbl;
		}

		/// <summary>
		/// Section band: 10 pt bold on light gray with a 1 pt bottom rule, used once per section.
		/// </summary>
		private static Table Header2(string text)
		{
			var tbl = new Table(1)
				.SetBorder(Border.NO_BORDER)
				.SetMarginTop(10f)
				.SetMarginBottom(5f)
				.UseAllAvailableWidth();

			tbl.AddCell(
				new Cell()
				.SetBold()
				.SetFontSize(10f)
				.SetBorder(Border.NO_BORDER)
				.SetBorderBottom(new SolidBorder(1))
				.SetBackgroundColor(ColorConstants.LIGHT_GRAY)
				.SetPaddings(2f, 4f, 2f, 4f)
				.SetTextAlignment(TextAlignment.LEFT)
				.Add(new Paragraph().Add(text))
			);

			return tbl;
		}

		private string L(string name)
		{
			return _localizationManager.GetString("Ldi", name);
		}

		/// <summary>
		/// Bold label cell; the colon is appended here, so localized label texts are passed without
		/// one.
		/// </summary>
		private static Cell LabelCell(string text)
		{
			return new Cell()
				.SetBold()
				.SetFontSize(9f)
				.SetPaddings(4f, 0, 4f, 0)
				.SetBorder(Border.NO_BORDER)
				.SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
				.Add(new Paragraph().Add(text + ":"));
		}

		private void PrintControlInfo(Document doc, BatchReportModel model)
		{
			doc.Add(Header2(L("Ldi.BatchControlReport.Control")));

			var tbl = new Table(UnitValue.CreatePercentArray(new float[] { 30f, 70f }))
				.SetBorder(Border.NO_BORDER)
				.UseAllAvailableWidth();

			tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Control.Name")));
			tbl.AddCell(DataCell(model.Control.Name));

			tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Control.SegmentName")));
			tbl.AddCell(DataCell(model.SegmentDisplayName));

			tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Control.SearchConfiguration")));
			// Control.SearchConfiguration is dereferenced without a check, so it must be set.
			tbl.AddCell(DataCell(model.Control.SearchConfiguration.Name));

			// The creator row appears only when IsPresent is true; otherwise the table simply has
			// one row fewer.
			if (model.CreatorUserName.IsPresent())
			{
				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Control.CreatorUserName")));
				tbl.AddCell(DataCell(model.CreatorUserName));
			}

			doc.Add(tbl);
		}

		private void PrintProcessInfo(Document doc, BatchReportModel model)
		{
			doc.Add(Header2(L("Ldi.BatchControlReport.Process")));

			var tbl = new Table(UnitValue.CreatePercentArray(new float[] { 30f, 70f }))
				.SetBorder(Border.NO_BORDER)
				.UseAllAvailableWidth();

			if (model.LastExecution != null)
			{
				// The enum member name of State becomes the localization key suffix, so every
				// state value needs a matching "Ldi.ProcessState.<name>" entry.
				var subkey = Enum.GetName(typeof(ProcessState), model.LastExecution.State);
				var state = L("Ldi.ProcessState." + subkey);

				// FechaNovedad is nullable and prints as an empty cell when missing; only its date
				// part is formatted.
				string fechaNovedad = model.LastExecution.FechaNovedad?.ToString(L("Ldi.Ui.Fmt.DateFormat")) ?? string.Empty;
				var startedOn = model.LastExecution.StartedOnUtc.ToString(L("Ldi.Ui.Fmt.DateTimeFormat")) ?? string.Empty;
				var enddedAt = model.LastExecution.EnddedAtUtc?.ToString(L("Ldi.Ui.Fmt.DateTimeFormat")) ?? string.Empty;

				// Subtracting from a null EnddedAtUtc yields a null TimeSpan, which covers a run
				// that has not finished.
				var elapsed = model.LastExecution.EnddedAtUtc - model.LastExecution.StartedOnUtc;
				// The four parts are format arguments 0 to 3: a run from 10:00:00 to 11:02:05 on
				// the same day passes 0, 1, 2, 5.
				var duration = elapsed.HasValue
					? string.Format(L("Ldi.Ui.Fmt.TimeSpanFormat"), new object[] { elapsed?.Days, elapsed?.Hours, elapsed?.Minutes, elapsed?.Seconds })
					: string.Empty;

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.State")));
				tbl.AddCell(DataCell(state));

				// Failure reason is shown only when IsPresent is true, between state and date.
				if (model.LastExecution.FailureReason.IsPresent())
				{
					tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.FailureReason")));
					tbl.AddCell(DataCell(model.LastExecution.FailureReason));
				}

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.FechaNovedad")));
				tbl.AddCell(DataCell(fechaNovedad));

				if (model.LastRunUserName.IsPresent())
				{
					tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.LastRunUserName")));
					tbl.AddCell(DataCell(model.LastRunUserName));
				}

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.StartedOnUtc")));
				tbl.AddCell(DataCell(startedOn));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.EnddedAtUtc")));
				tbl.AddCell(DataCell(enddedAt));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.Duration")));
				tbl.AddCell(DataCell(duration));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.Totals")));
				// Prints total, evaluated and skipped people separated by slashes, e.g. 120 / 100
				// / 20.
				tbl.AddCell(DataCell($"{model.LastExecution.TotalPeople} / {model.LastExecution.TotalEvaluatedPeople} / {model.LastExecution.TotalSkippedPeople}"));

				// These counts come from the model, not from LastExecution, so the caller must
				// fill them.
				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.EvaluatedPositives")));
				tbl.AddCell(DataCell(model.EvaluatedPositives.ToString()));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.EvaluatedNegatives")));
				tbl.AddCell(DataCell(model.EvaluatedNegatives.ToString()));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.NotEvaluated")));
				tbl.AddCell(DataCell(model.NotEvaluated.ToString()));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.Posibles")));
				tbl.AddCell(DataCell(model.Posibles.ToString()));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.PositivesSystemResult")));
				tbl.AddCell(DataCell(model.PositivesSystemResult.ToString()));
			}
			else
			{
				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Process.State")));
				tbl.AddCell(DataCell(L("Ldi.BatchControlReport.Process.NotExecuted")));
			}

			doc.Add(tbl);
		}

		/// <summary>
		/// Writes nothing, not even the section header, when there is no last run.
		/// </summary>
		private void PrintSearchInfo(Document doc, BatchReportModel model)
		{
			if (model.LastExecution != null)
			{
				// Uses the search configuration stored on the last run, not the control's own
				// configuration shown in the control section.
				var cfg = model.LastExecution.SearchConfiguration;

				doc.Add(Header2(L("Ldi.BatchControlReport.Search")));

				var tbl = new Table(UnitValue.CreatePercentArray(new float[] { 30f, 70f }))
					.SetBorder(Border.NO_BORDER)
					.UseAllAvailableWidth();

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Search.Similitud")));
				tbl.AddCell(DataCell($"{cfg.FactorSimilitud} / {cfg.FactorSimilitudInverso}"));

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Search.RequireNameAndDocument")));
				tbl.AddCell(DataCell(cfg.RequireNameAndDocument ? L("Ldi.Ui.Msg.Yes") : L("Ldi.Ui.Msg.No")));

				// Sources of kind "NOT" are dropped and the rest are grouped by kind code, so each
				// kind appears once; groups keep the order in which each code first appears.
				var kinds = cfg.Sources
					.Where(source => source.Kind.Code != "NOT")
					.GroupBy(source => source.Kind.Code)
					.Select(g => g.First().Kind);

				var sep = string.Empty;
				var sb = new StringBuilder(1024);

				foreach (var source in kinds)
				{
					sb.Append(sep);
					sb.Append(source.Legend);

					// The first item gets no prefix, then the separator switches to " / ", so
					// legends A, B, C join as "A / B / C".
					if (string.IsNullOrWhiteSpace(sep))
					{
						sep = " / ";
					}
				}

				tbl.AddCell(LabelCell(L("Ldi.BatchControlReport.Search.SourceKinds")));
				tbl.AddCell(DataCell(sb.ToString()));

				sep = string.Empty;
				sb = new StringBuilder(2048);

				// Unlike the kinds list, captions are not de-duplicated: every non-"NOT" source is
				// listed.
				foreach (var source in cfg.Sources)
				{
					if (!"NOT".Equals(source.Kind.Code))
					{
						sb.Append(sep);
						sb.Append(source.Caption);

						if (string.IsNullOrWhiteSpace(sep))
						{
							sep = " / ";
						}
					}
				}

				// Uses the same filter as the caption loop, so the count in the label equals the
				// number of captions joined.
				var numSource = cfg.Sources.Count(x => x.Kind.Code != "NOT");

				tbl.AddCell(LabelCell($"{L("Ldi.BatchControlReport.Search.Sources")} ({numSource})"));
				tbl.AddCell(DataCell(sb.ToString()));

				doc.Add(tbl);
			}
		}

		private class BatchReportServiceEventHandler : IEventHandler
		{
			private readonly string _logoPath;

			public BatchReportServiceEventHandler(string logoPath)
			{
				_logoPath = logoPath;
			}

			public void HandleEvent(Event currentEvent)
			{
				var docEvent = (PdfDocumentEvent)currentEvent;
				var pdfDoc = docEvent.GetDocument();
				var page = docEvent.GetPage();

				if (PdfDocumentEvent.START_PAGE.Equals(docEvent.GetEventType()))
				{
					// Drawing into a content stream placed before the page's own content puts the
					// logo underneath anything later laid out on that page.
					var canvas = new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), pdfDoc);
					var img = new Image(ImageDataFactory.Create(_logoPath));
					// The box is the middle third of the page width, 75 pt tall, with its bottom
					// 100 pt below the top edge; on A4 (595 x 842 pt) it starts near x 198 and
					// spans y 742 to 817.
					var rect = new Rectangle(page.GetPageSize().GetWidth() / 3, page.GetPageSize().GetHeight() - 100, page.GetPageSize().GetWidth() / 3, 75);

					new Canvas(canvas, rect)
						.Add(img)
						.Close();
				}
			}
		}
	}
}
