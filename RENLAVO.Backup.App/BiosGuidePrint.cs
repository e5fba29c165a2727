/*
 * Turns BIOS instruction text into a one-page A4 PDF, then either prints it or saves it as a file.
 * PrintAsync builds the PDF first. If the print dialog fails, or the "Microsoft Print To PDF"
 * driver is chosen, SaveCopy writes the PDF bytes to disk. Otherwise RenderPageAsync rasterizes
 * the page through Windows.Data.Pdf, and the bitmap is scaled and centered in the printer's
 * imageable area. CreatePdf lays out the text with PdfSharp, shrinking the step font until
 * everything fits on the page.
 */
using System.IO;

namespace RENLAVO.Backup.App;

internal static class BiosGuidePrint
{
	internal static async Task PrintAsync(string body, string targetVersion, string language)
	{
		var pdf = CreatePdf(body, language);
		var dialog = new System.Windows.Controls.PrintDialog();
		// Canceling throws OperationCanceledException; a print-system failure while opening the
		// dialog offers saving the PDF instead.
		try { if (dialog.ShowDialog() != true) throw new OperationCanceledException(); }
		catch (System.Printing.PrintSystemException) { SaveCopy(pdf, targetVersion, language); return; }
		// For this driver the vector PDF is saved directly, instead of printing a rasterized copy.
		if (string.Equals(dialog.PrintQueue.QueueDriver.Name, "Microsoft Print To PDF", StringComparison.OrdinalIgnoreCase))
		{
			SaveCopy(pdf, targetVersion, language);
			return;
		}
		var rendered = await RenderPageAsync(pdf);
		var capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
		var area = capabilities.PageImageableArea;
		var width = area?.ExtentWidth ?? dialog.PrintableAreaWidth;
		var height = area?.ExtentHeight ?? dialog.PrintableAreaHeight;
		if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
			throw new IOException(BiosInstructions.Local("The printer did not report a printable page size.", "Drukarka nie podała rozmiaru strony do wydruku.", "Принтер не сообщил размер области печати."));
		// Uniform fit: with a 500 by 700 area and a 2480 by 3508 bitmap, the scale is min(0.2016,
		// 0.1995) = 0.1995, so the image is drawn at about 494.9 by 700.
		var scale = Math.Min(width / rendered.PixelWidth, height / rendered.PixelHeight);
		var drawWidth = rendered.PixelWidth * scale;
		var drawHeight = rendered.PixelHeight * scale;
		var visual = new System.Windows.Media.DrawingVisual();
		// Leftover space is split evenly; in that example the image shifts about 2.55 units right
		// of the area origin.
		using (var drawing = visual.RenderOpen())
			drawing.DrawImage(rendered, new System.Windows.Rect((area?.OriginWidth ?? 0) + (width - drawWidth) / 2,
				(area?.OriginHeight ?? 0) + (height - drawHeight) / 2, drawWidth, drawHeight));
		dialog.PrintVisual(visual, "RENLAVO Backup · ASUS BIOS " + targetVersion);
	}

	private static void SaveCopy(byte[] bytes, string targetVersion, string language)
	{
		var save = new Microsoft.Win32.SaveFileDialog
		{
			Title = BiosInstructions.Local("Save BIOS instructions as a PDF", "Zapisz instrukcję BIOS jako PDF", "Сохранить инструкцию BIOS в PDF"),
			FileName = $"ASUS-BIOS-{targetVersion}-{language}.pdf",
			DefaultExt = ".pdf",
			Filter = "PDF (*.pdf)|*.pdf",
			AddExtension = true,
			OverwritePrompt = true
		};
		if (save.ShowDialog() != true) throw new OperationCanceledException();
		var destination = save.FileName;
		var directory = Path.GetDirectoryName(Path.GetFullPath(destination))!;
		// The temporary file sits in the destination directory, so the Move stays on one volume.
		// CreateNew fails instead of reusing an existing file.
		var temporary = Path.Combine(directory, ".dd-bios-" + Guid.NewGuid().ToString("N") + ".tmp");
		var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
		try
		{
			using (stream)
			{
				stream.Write(bytes);
				// Flush(true) pushes the bytes to disk before the file is moved over the
				// destination.
				stream.Flush(true);
			}
			File.Move(temporary, destination, true);
		}
		finally { File.Delete(temporary); }
	}

	internal static async Task<System.Windows.Media.Imaging.BitmapSource> RenderPageAsync(byte[] pdf)
	{
		// The PDF must have exactly one page, or InvalidDataException is thrown.
		using var source = new MemoryStream(pdf, writable: false).AsRandomAccessStream();
		var document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(source);
		if (document.PageCount != 1) throw new InvalidDataException("Expected a single BIOS instruction page.");
		using var page = document.GetPage(0);
		using var renderedStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
		// 2480 pixels across an A4 width of about 8.27 inches gives roughly 300 pixels per inch.
		await page.RenderToStreamAsync(renderedStream, new Windows.Data.Pdf.PdfPageRenderOptions
		{
			DestinationWidth = 2480,
			BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId
		});
		renderedStream.Seek(0);
		using var stream = renderedStream.AsStreamForRead();
		var image = new System.Windows.Media.Imaging.BitmapImage();
		image.BeginInit();
		// OnLoad decodes the image during EndInit, so the stream can be disposed when the method
		// returns; Freeze makes the bitmap usable from other threads.
		image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
		image.StreamSource = stream;
		image.EndInit();
		image.Freeze();
		return image;
	}

	internal static byte[] CreatePdf(string body, string language)
	{
		// Only "pl" and "ru" get translated titles; any other language code gets English.
		var title = language == "pl" ? "Instrukcja instalacji BIOS" : language == "ru" ? "Инструкция по установке BIOS" : "BIOS installation instructions";
		using var document = new PdfSharp.Pdf.PdfDocument();
		document.Info.Title = title;
		document.Info.Author = "RENLAVO Backup";
		document.Language = language;
		var page = document.AddPage();
		page.Size = PdfSharp.PageSize.A4;
		using (var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
			DrawPage(g, page, title, body);
		using var stream = new MemoryStream();
		// False keeps the MemoryStream open so ToArray can still read it.
		document.Save(stream, false);
		return stream.ToArray();
	}

	private static void DrawPage(PdfSharp.Drawing.XGraphics g, PdfSharp.Pdf.PdfPage page, string title, string body)
	{
		// Leaves 42-point margins on both sides; an A4 width of about 595 points gives a text
		// width of about 511.
		var width = page.Width.Point - 84;
		// The body must contain at least two blank-line-separated paragraphs: a version line, then
		// an intro. Each later paragraph is one step in the form "N. text", with lines separated
		// by single newlines.
		var paragraphs = body.Split(["\n\n"], StringSplitOptions.RemoveEmptyEntries);
		var ink = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(24, 34, 43));
		var accent = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(31, 81, 67));
		var titleFont = new PdfSharp.Drawing.XFont("Segoe UI", 23, PdfSharp.Drawing.XFontStyleEx.Bold);
		var versionFont = new PdfSharp.Drawing.XFont("Segoe UI", 12, PdfSharp.Drawing.XFontStyleEx.Bold);
		var intro = new PdfSharp.Drawing.XFont("Segoe UI", 13);
		g.DrawString(title, titleFont, ink, 42, 62);
		g.DrawString(paragraphs[0], versionFont, accent, 42, 88);
		g.DrawLine(new PdfSharp.Drawing.XPen(accent.Color, 1.3), 42, 104, 42 + width, 104);
		var y = 134.0;
		foreach (var line in Wrap(g, paragraphs[1], intro, width))
		{
			g.DrawString(line, intro, ink, 42, y);
			y += 18;
		}
		y += 15;
		// Tries step sizes 14 down to 11 and draws with the first one that fits; if none fits, it
		// throws.
		for (int size = 14; size >= 11; size--)
		{
			var regular = new PdfSharp.Drawing.XFont("Segoe UI", size);
			var bold = new PdfSharp.Drawing.XFont("Segoe UI", size, PdfSharp.Drawing.XFontStyleEx.Bold);
			// Drops the "N. " prefix, because the number is drawn separately. Steps are wrapped 28
			// points narrower because their text starts at x = 70 instead of 42.
			var steps = paragraphs.Skip(2).Select(s => s.Split(". ", 2)[1])
				.Select(s => s.Split('\n').SelectMany(p => Wrap(g, p, p.EndsWith(".CAP", StringComparison.Ordinal) ? bold : regular, width - 28)).ToArray()).ToArray();
			var leading = size * 1.43;
			// Each line advances by size × 1.43, and each step adds 13, except after the last one.
			// At size 14, two steps of 3 lines from y = 200 end near 200 + 2 × (60.06 + 13) − 13 =
			// 333.1, which must not exceed the page height minus 42.
			if (y + steps.Sum(s => s.Length * leading + 13) - 13 > page.Height.Point - 42) continue;
			for (int n = 0; n < steps.Length; n++)
			{
				g.DrawString((n + 1) + ".", bold, accent, 42, y);
				foreach (var line in steps[n])
				{
					g.DrawString(line, line.EndsWith(".CAP", StringComparison.Ordinal) ? bold : regular, ink, 70, y);
					y += leading;
				}
				y += 13;
			}
			return;
		}
		throw new InvalidDataException("The BIOS guide does not fit on one page.");
	}

	/// <summary>
	/// Greedy word wrap: it measures the line with the next word added and starts a new line when
	/// that exceeds the width.
	/// </summary>
	private static IEnumerable<string> Wrap(PdfSharp.Drawing.XGraphics g, string paragraph, PdfSharp.Drawing.XFont font, double width)
	{
		var current = "";
		foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
		{
			var next = current.Length == 0 ? word : current + " " + word;
			// A single word wider than the width is still emitted alone on its own line, never
			// split.
			if (current.Length > 0 && g.MeasureString(next, font).Width > width)
			{
				yield return current;
				current = word;
			}
			else current = next;
		}
		if (current.Length > 0) yield return current;
	}
}
