using System.Text.RegularExpressions;
using ProcurementMaui.Services;

namespace ProcurementMaui.Tests;

/// <summary>
/// The proposal editor's conversions: a Markdown draft through Word and back, and an image that
/// sits beside the draft.
/// </summary>
public class DocumentTests
{
    [Fact]
    public async Task A_bulleted_list_comes_back_from_Word_as_bullets_and_a_numbered_one_as_numbers()
    {
        // Each test writes into its own temp folder, so drafts from separate runs never meet.
        var dir = Directory.CreateTempSubdirectory("keryx-doc-").FullName;
        var docx = Path.Combine(dir, "draft.docx");
        await DocxRoundTrip.WriteDocxFromMarkdownAsync("- one\n- two\n\nThen:\n\n1. first\n2. second\n", dir, docx);

        var markdown = DocxRoundTrip.ReadMarkdownFromDocx(docx, dir);
        Assert.Contains("- one", markdown);
        Assert.Contains("1. first", markdown);
        // Seeing "1. one" would mean the bullets came back numbered, which the first check alone
        // would not catch.
        Assert.DoesNotContain("1. one", markdown);
    }

    [Fact]
    public void An_image_in_a_folder_beside_the_draft_is_copied_into_media()
    {
        var dir = Directory.CreateTempSubdirectory("keryx-doc-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "images"));
        File.WriteAllBytes(Path.Combine(dir, "images", "logo.png"), [1, 2, 3]);

        // The src is relative to the draft folder, and media is a full path beside it.
        var html = MarkdownDocument.MaterializeImages("<p><img src=\"images/logo.png\"></p>", Path.Combine(dir, "media"));
        // The copied image must be referenced as media/..., a path relative to the draft folder.
        var src = Regex.Match(html, "src=\"(media/[^\"]+)\"").Groups[1].Value;
        Assert.True(File.Exists(Path.Combine(dir, src)), html);
    }
}
