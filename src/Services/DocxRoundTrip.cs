/*
 * Converts Markdown to a Word file by rendering it to HTML with MarkdownDocument and handing that
 * to HtmlToOpenXml's HtmlConverter, and reads a Word file back by walking its body into a small
 * HTML subset that MarkdownDocument turns into Markdown. On the read path, ReadMarkdownFromDocx
 * calls ReadHtmlFromDocx, which hands each body element to WriteElement; that method sends
 * paragraphs to WriteParagraph and recurses through table cells. Paragraph content then flows
 * through WriteRuns and WriteRun, which emit links, images and bold or italic text. Embedded
 * images are copied into a media folder under content-hash names and referenced by relative
 * "media/..." paths.
 */
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlToOpenXml;

namespace ProcurementMaui.Services;

/// <summary>
/// Converts the readable Markdown document folder into a Word file and back.
/// </summary>
public static class DocxRoundTrip
{
    public static async Task WriteDocxFromMarkdownAsync(
        string markdown,
        string documentDirectory,
        string docxPath)
    {
        var html = MarkdownDocument.ToHtml(markdown);
        html = MarkdownDocument.ResolveImagesForDocx(html, documentDirectory);
        // Wraps the fragment in a full HTML document that declares UTF-8 before the converter
        // parses it.
        html = WrapHtml(html);

        // Creates the target's parent folder, or the document folder when GetDirectoryName yields
        // null.
        Directory.CreateDirectory(Path.GetDirectoryName(docxPath) ?? documentDirectory);

        // File.Create overwrites any existing file; the stream is declared before the package, so
        // it is disposed after the package has flushed into it.
        await using var stream = File.Create(docxPath);
        using var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
        var main = package.AddMainDocumentPart();
        // The converter appends into the main part's body, so an empty Document and Body must
        // exist before ParseBody.
        main.Document = new Document(new Body());

        var converter = new HtmlConverter(main);
        await converter.ParseBody(html);

        // Writes the in-memory document tree into its part before the package is disposed.
        main.Document.Save();
    }

    public static string ReadMarkdownFromDocx(string docxPath, string documentDirectory)
    {
        // Images go to a "media" subfolder, matching the "media/" prefix that ExtractImage puts on
        // every image source.
        var media = Path.Combine(documentDirectory, "media");
        Directory.CreateDirectory(media);

        var html = ReadHtmlFromDocx(docxPath, media);
        html = MarkdownDocument.MaterializeImages(html, media);

        return MarkdownDocument.FromHtml(html);
    }

    public static string ReadHtmlFromDocx(string docxPath, string mediaDirectory)
    {
        // Opened read-only; the false argument means not editable.
        using var package = WordprocessingDocument.Open(docxPath, false);
        var body = package.MainDocumentPart?.Document?.Body;
        // A file with no main part, document or body yields an empty string instead of throwing.
        if (body is null)
        {
            return "";
        }

        var html = new StringBuilder();
        foreach (var element in body.Elements())
        {
            WriteElement(html, element, package.MainDocumentPart, mediaDirectory);
        }

        return html.ToString();
    }

    static string WrapHtml(string body) =>
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\" /></head><body>{body}</body></html>";

    static void WriteElement(
        StringBuilder html,
        OpenXmlElement element,
        MainDocumentPart? main,
        string media)
    {
        // Only paragraphs and tables produce output; any other body element, such as section
        // properties or content controls, writes nothing.
        switch (element)
        {
            case Paragraph paragraph:
                WriteParagraph(html, paragraph, main, media);
                break;

            case Table table:
                html.Append("<table>");
                foreach (var row in table.Elements<TableRow>())
                {
                    html.Append("<tr>");
                    foreach (var cell in row.Elements<TableCell>())
                    {
                        html.Append("<td>");
                        // Cell children go back through WriteElement, so several paragraphs or a
                        // nested table end up inside one td; spans and header rows are not
                        // distinguished.
                        foreach (var cellElement in cell.Elements())
                        {
                            WriteElement(html, cellElement, main, media);
                        }

                        html.Append("</td>");
                    }

                    html.Append("</tr>");
                }

                html.Append("</table>");
                break;
        }
    }

    static void WriteParagraph(
        StringBuilder html,
        Paragraph paragraph,
        MainDocumentPart? main,
        string media)
    {
        // An empty style falls through the heading cases to the list test.
        var style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";

        // Style wins over numbering: a numbered paragraph styled Heading2 becomes h2, not a list
        // item.
        var blockTag = style switch
        {
            "Heading1" or "Title" => "h1",
            "Heading2" => "h2",
            "Heading3" => "h3",
            "Heading4" => "h4",
            _ when LooksLikeList(paragraph) => "li",
            _ => "p"
        };

        if (blockTag == "li")
        {
            // The numbering definition of the paragraph's level decides: a bullet format is
            // unordered, any other format ordered.
            var ordered = IsNumbered(paragraph, main);
            // Each list paragraph gets its own one-item list, so three consecutive bullets give
            // three separate ul elements.
            html.Append(ordered ? "<ol><li>" : "<ul><li>");
            WriteRuns(html, paragraph, main, media);
            html.Append(ordered ? "</li></ol>" : "</li></ul>");
            return;
        }

        html.Append('<').Append(blockTag).Append('>');
        WriteRuns(html, paragraph, main, media);
        html.Append("</").Append(blockTag).Append('>');
    }

    static void WriteRuns(
        StringBuilder html,
        Paragraph paragraph,
        MainDocumentPart? main,
        string media)
    {
        // Only direct Hyperlink and Run children are read; runs nested in other wrappers are
        // skipped.
        foreach (var child in paragraph.Elements())
        {
            switch (child)
            {
                case Hyperlink link:
                    {
                        // Href is escaped so quotes and ampersands cannot break the attribute.
                        var href = ResolveHyperlink(link, main);
                        html.Append("<a href=\"").Append(XmlEscape(href)).Append("\">");
                        foreach (var run in link.Elements<Run>())
                        {
                            WriteRun(html, run, main, media);
                        }

                        html.Append("</a>");
                        break;
                    }

                case Run run:
                    WriteRun(html, run, main, media);
                    break;
            }
        }
    }

    static void WriteRun(StringBuilder html, Run run, MainDocumentPart? main, string media)
    {
        // Images are written before the run's text and carry an empty alt.
        foreach (var drawing in run.Descendants<Drawing>())
        {
            var src = ExtractImage(drawing, main, media);
            if (src is not null)
            {
                html.Append("<img src=\"").Append(XmlEscape(src)).Append("\" alt=\"\" />");
            }
        }

        // Only Text elements count; tabs and breaks inside the run are dropped, and a run holding
        // just a drawing stops here after its images.
        var text = string.Concat(run.Elements<Text>().Select(t => t.Text));
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Bold and italic are decided by whether the element exists in the run properties; its
        // value is not read.
        var bold = run.RunProperties?.Bold is not null;
        var italic = run.RunProperties?.Italic is not null;

        // Tags open strong then em and close in reverse, giving valid nesting such as
        // <strong><em>x</em></strong>.
        if (bold)
        {
            html.Append("<strong>");
        }

        if (italic)
        {
            html.Append("<em>");
        }

        html.Append(XmlEscape(text));

        if (italic)
        {
            html.Append("</em>");
        }

        if (bold)
        {
            html.Append("</strong>");
        }
    }

    static string? ExtractImage(Drawing drawing, MainDocumentPart? main, string mediaDirectory)
    {
        // Only the first Blip in the drawing is used.
        var relationshipId = drawing
            .Descendants<DocumentFormat.OpenXml.Drawing.Blip>()
            .FirstOrDefault()
            ?.Embed?.Value;

        if (string.IsNullOrWhiteSpace(relationshipId))
        {
            return null;
        }

        // The relationship must resolve to an ImagePart; otherwise, or when there is no main part,
        // the image is skipped.
        if (main?.GetPartById(relationshipId) is not ImagePart imagePart)
        {
            return null;
        }

        // Any unlisted content type is saved with ".png", whatever its actual bytes.
        var extension = imagePart.ContentType switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "image/x-emf" => ".emf",
            "image/x-wmf" => ".wmf",
            _ => ".png"
        };

        using var stream = imagePart.GetStream();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();

        // The name is "img-" plus the first 12 lowercase hex digits of the SHA-256 of the bytes,
        // so identical images across runs or reads share one file and are written only once.
        var name = "img-" + Convert
            .ToHexString(SHA256.HashData(bytes))[..12]
            .ToLowerInvariant() + extension;

        var path = Path.Combine(mediaDirectory, name);
        Directory.CreateDirectory(mediaDirectory);

        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, bytes);
        }

        // Always a forward-slash relative path, which points at the saved file only when
        // mediaDirectory is the "media" folder under the document folder, as ReadMarkdownFromDocx
        // passes it.
        return "media/" + name;
    }

    static string ResolveHyperlink(Hyperlink link, MainDocumentPart? main)
    {
        // Without a relationship id the link is internal, and its bookmark anchor is used as the
        // href, without a leading '#', or an empty string.
        var id = link.Id?.Value;
        if (string.IsNullOrWhiteSpace(id))
        {
            return link.Anchor?.Value ?? "";
        }

        // Any exception while looking up the relationship gives an empty href.
        try
        {
            var relationship = main?.HyperlinkRelationships.FirstOrDefault(r => r.Id == id);
            return relationship?.Uri?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Any paragraph that carries a numbering id, whatever its value, is treated as a list item.
    /// </summary>
    static bool LooksLikeList(Paragraph paragraph) =>
        paragraph.ParagraphProperties?.NumberingProperties?.NumberingId is not null;

    /// <summary>
    /// Follows the paragraph's numId to its num instance, then to its abstractNum, then to the
    /// level matching ilvl (0 when absent), and reads that level's format. It is ordered only when
    /// the id is above 0 and the format is not Bullet, so a missing numbering part with id 3 counts
    /// as ordered, while id 0 counts as unordered.
    /// </summary>
    static bool IsNumbered(Paragraph paragraph, MainDocumentPart? main)
    {
        var numbering = paragraph.ParagraphProperties?.NumberingProperties;
        var id = numbering?.NumberingId?.Val?.Value;
        var definitions = main?.NumberingDefinitionsPart?.Numbering;
        var abstractId = definitions?.Elements<NumberingInstance>()
            .FirstOrDefault(n => n.NumberID?.Value == id)?.AbstractNumId?.Val?.Value;
        var level = numbering?.NumberingLevelReference?.Val?.Value ?? 0;
        var format = definitions?.Elements<AbstractNum>()
            .FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId)?.Elements<Level>()
            .FirstOrDefault(l => l.LevelIndex?.Value == level)?.NumberingFormat?.Val?.Value;
        return id is > 0 && format != NumberFormatValues.Bullet;
    }

    /// <summary>
    /// SecurityElement.Escape turns &lt; &gt; &amp; " ' into entities; null or empty input gives
    /// "".
    /// </summary>
    static string XmlEscape(string? value) =>
        string.IsNullOrEmpty(value) ? "" : System.Security.SecurityElement.Escape(value) ?? value;
}
