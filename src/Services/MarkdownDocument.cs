/*
 * Converts editor content between Markdown and HTML with Markdig and ReverseMarkdown, and moves
 * images between three forms: inline data URIs, file URIs or paths, and relative media/ links.
 * Every image operation goes through RewriteImageSources, which passes each quoted img src to a
 * callback and splices the result back into the tag. MaterializeImages writes data-URI and file
 * images into the media folder under content-hash names, so the saved text links them by relative
 * path. ResolveImagesAsDataUris does the reverse, reading those files back into base64 data URIs.
 * FromHtml also normalises line endings and blank runs in the Markdown it returns.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Markdig;
using ReverseMarkdown;

namespace ProcurementMaui.Services;

/// <summary>Conversions behind the editor: Markdown ⇄ HTML. Images travel as ![alt](media/file)
/// and live in a neighbour media/ folder, so a saved document stays portable without embedded
/// base64 blobs.</summary>
public static class MarkdownDocument
{
    /// <summary>
    /// Built once and reused by every ToHtml call.
    /// </summary>
    private static readonly MarkdownPipeline ToHtmlPipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    /// <summary>
    /// Bypass drops tags the converter does not know but still converts their content.
    /// </summary>
    private static readonly Config ToMarkdownConfig = new()
    {
        GithubFlavored = true,
        RemoveComments = true,
        SmartHrefHandling = true,
        UnknownTags = Config.UnknownTagsOption.Bypass
    };

    public static string ToHtml(string markdown)
    {
        // Blank input, and Markdown that renders to nothing, both give a single empty paragraph
        // rather than an empty string.
        if (string.IsNullOrWhiteSpace(markdown)) return "<p></p>";
        var html = Markdown.ToHtml(markdown, ToHtmlPipeline).Trim();
        return string.IsNullOrWhiteSpace(html) ? "<p></p>" : html;
    }

    public static string FromHtml(string html)
    {
        // Blank HTML skips the converter and gives an empty string, matching what
        // NormalizeMarkdown returns for empty output.
        if (string.IsNullOrWhiteSpace(html)) return "";
        var md = new Converter(ToMarkdownConfig).Convert(html);
        return NormalizeMarkdown(md);
    }

    /// <summary>
    /// Group 1 captures the opening quote and \1 demands the same closing quote, so src="a'b.png"
    /// keeps its apostrophe; group 2 is the lazy source text. Unquoted src attributes do not match
    /// and are left as they are.
    /// </summary>
    private static readonly Regex ImgSrc = new(@"<img\b[^>]*?\bsrc\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Rewrite every &lt;img src="…"&gt; through <paramref name="rewrite"/>.</summary>
    public static string RewriteImageSources(string html, Func<string, string> rewrite)
    {
        // Null input becomes an empty string; whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(html)) return html ?? "";
        return ImgSrc.Replace(html, m =>
        {
            var quote = m.Groups[1].Value;
            var src = m.Groups[2].Value;
            // A null from the callback keeps the original source.
            var replacement = rewrite(src) ?? src;
            // Only the matched tag text is rewritten, and the quotes are part of the search, so
            // the other attributes stay as they were.
            return m.Value.Replace(quote + src + quote, quote + replacement + quote);
        });
    }

    public static string ToFileUri(string path)
    {
        var full = Path.GetFullPath(path).Replace('\\', '/');
        return full.Length > 1 && full[1] == ':' ? "file:///" + full : "file://" + full;
    }

    public static string? TryFileUriToPath(string src)
    {
        // Non-file sources give null, so callers fall back to resolving them as relative paths.
        if (string.IsNullOrWhiteSpace(src) || !src.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!Uri.TryCreate(src, UriKind.Absolute, out var uri))
            return null;
        // LocalPath is already unescaped (%20 is a space); unescaping again would change a name
        // that holds a percent sign.
        return uri.LocalPath;
    }

    /// <summary>Copy any data-URI or file images found in the HTML into <paramref name="mediaDirectory"/>
    /// and rewrite the tags to relative media/ paths.</summary>
    public static string MaterializeImages(string html, string mediaDirectory)
    {
        Directory.CreateDirectory(mediaDirectory);
        return RewriteImageSources(html, src =>
        {
            if (string.IsNullOrWhiteSpace(src))
                return src;
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return SaveDataUri(src, mediaDirectory);
            var filePath = TryFileUriToPath(src);
            if (filePath is not null && File.Exists(filePath))
                return CopyIntoMedia(filePath, mediaDirectory);
            // Only non-absolute sources are tried relative to the media folder's parent, so
            // media/x.png resolves beside the document; a file outside media/ is copied in.
            if (!Uri.TryCreate(src, UriKind.Absolute, out var abs))
            {
                // Example: media folder /doc/media and src media/x.png resolve to
                // /doc/media/x.png, which CopyIntoMedia sees is already inside the folder and
                // returns as media/x.png.
                var maybeRel = Path.GetFullPath(Path.Combine(mediaDirectory, "..", src.Replace('/', Path.DirectorySeparatorChar)));
                if (File.Exists(maybeRel))
                    return CopyIntoMedia(maybeRel, mediaDirectory);
            }
            // Missing files and other absolute sources, such as http URLs, are left unchanged.
            return src;
        });
    }

    /// <summary>Inline data URIs so a WebView can show images regardless of working directory.</summary>
    public static string ResolveImagesForDisplay(string html, string documentDirectory)
        => ResolveImagesAsDataUris(html, documentDirectory);

    /// <summary>Inline data URIs for Word export.</summary>
    public static string ResolveImagesForDocx(string html, string documentDirectory)
        => ResolveImagesAsDataUris(html, documentDirectory);

    public static string ResolveImagesAsDataUris(string html, string documentDirectory)
    {
        return RewriteImageSources(html, src =>
        {
            if (string.IsNullOrWhiteSpace(src) || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return src;
            // Relative sources resolve against documentDirectory, so media/x.png from saved
            // Markdown loads documentDirectory/media/x.png.
            var path = TryFileUriToPath(src)
                       ?? Path.GetFullPath(Path.Combine(documentDirectory, src.Replace('/', Path.DirectorySeparatorChar)));
            // A missing file keeps its original src instead of failing the whole conversion.
            if (!File.Exists(path))
                return src;
            var bytes = File.ReadAllBytes(path);
            // The MIME type comes from the file extension, and any extension not listed becomes
            // image/png.
            return "data:" + MimeFromExt(Path.GetExtension(path)) + ";base64," + Convert.ToBase64String(bytes);
        });
    }

    private static string SaveDataUri(string dataUri, string mediaDirectory)
    {
        // A data URI without a comma is returned unchanged. The slice from index 5 skips "data:",
        // so data:image/jpeg;base64,AAAA gives meta image/jpeg;base64 and extension .jpg.
        var headerEnd = dataUri.IndexOf(',');
        if (headerEnd < 0) return dataUri;
        var meta = dataUri[5..headerEnd];
        var encoded = dataUri[(headerEnd + 1)..];
        var bytes = meta.Contains("base64", StringComparison.OrdinalIgnoreCase)
            ? Convert.FromBase64String(encoded)
            : System.Text.Encoding.UTF8.GetBytes(Uri.UnescapeDataString(encoded));
        var ext = ExtFromMime(meta);
        // The name is the first 12 hex digits of the SHA-256 of the bytes, so the same image
        // pasted twice maps to one file and an existing file is not rewritten.
        var name = "img-" + Convert.ToHexString(SHA256.HashData(bytes))[..12].ToLowerInvariant() + ext;
        var path = Path.Combine(mediaDirectory, name);
        if (!File.Exists(path))
            File.WriteAllBytes(path, bytes);
        return ToRelativeMedia(path, mediaDirectory);
    }

    private static string CopyIntoMedia(string sourcePath, string mediaDirectory)
    {
        // Files already in the media folder or below it are linked where they are, without a copy;
        // the path comparison ignores case.
        var targetDir = Path.GetFullPath(mediaDirectory);
        var sourceDir = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? "";
        if (string.Equals(targetDir, sourceDir, StringComparison.OrdinalIgnoreCase) ||
            sourceDir.StartsWith(targetDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return ToRelativeMedia(sourcePath, mediaDirectory);
        var ext = Path.GetExtension(sourcePath);
        // A source without an extension is stored as .png.
        if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
        var bytes = File.ReadAllBytes(sourcePath);
        // The same hash naming as SaveDataUri is used here, and an existing target is never
        // overwritten.
        var name = "img-" + Convert.ToHexString(SHA256.HashData(bytes))[..12].ToLowerInvariant() + ext.ToLowerInvariant();
        var dest = Path.Combine(mediaDirectory, name);
        if (!File.Exists(dest))
            File.Copy(sourcePath, dest, false);
        return ToRelativeMedia(dest, mediaDirectory);
    }

    private static string ToRelativeMedia(string filePath, string mediaDirectory)
    {
        // The path below the media folder is kept, so a file from a media subfolder maps to
        // media/sub/name.
        return "media/" + Path.GetRelativePath(mediaDirectory, filePath).Replace('\\', '/');
    }

    private static string MimeFromExt(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        _ => "image/png"
    };

    /// <summary>
    /// Substrings are tested against the whole header in this order, so image/svg+xml gives .svg
    /// and an unknown type gives .png.
    /// </summary>
    private static string ExtFromMime(string meta)
    {
        if (meta.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || meta.Contains("jpg", StringComparison.OrdinalIgnoreCase)) return ".jpg";
        if (meta.Contains("gif", StringComparison.OrdinalIgnoreCase))  return ".gif";
        if (meta.Contains("webp", StringComparison.OrdinalIgnoreCase)) return ".webp";
        if (meta.Contains("svg", StringComparison.OrdinalIgnoreCase))  return ".svg";
        return ".png";
    }

    private static string NormalizeMarkdown(string markdown)
    {
        var md = (markdown ?? "").Replace("\r\n", "\n").Trim();
        // Each pass turns four newlines into two, so runs shrink to two or three. Example: six
        // newlines become four and then two, while five become three and stop.
        while (md.Contains("\n\n\n\n", StringComparison.Ordinal))
            md = md.Replace("\n\n\n\n", "\n\n", StringComparison.Ordinal);
        // Non-empty output always ends in exactly one newline, since trailing whitespace was
        // trimmed above.
        return md + (md.Length == 0 ? "" : "\n");
    }
}
