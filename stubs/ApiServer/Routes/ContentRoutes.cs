// Stand-in for the product's backend API (not in the files): the resource library (list with versions and cover
// images, PDF content made from the seeded page texts, external links) and figure annotations by location.
using System.Globalization;
using System.Security.Claims;
using System.Text;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Resources;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// The resources of <see cref="StandInState.Resources"/> (seed.json). The whole document needs a subscription or
/// event resource access (granted only through the testing route); a member gets the three-page excerpt around the
/// asked page; anyone signed in sees the list. PDFs are written here from the page texts, so their text is real.
/// </summary>
public static class ContentRoutes
{
    public static void MapContentRoutes(this WebApplication app)
    {
        var open = app.MapGroup(ApiStandIn.ApiBase);
        var api = app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization();

        api.MapGet("content/get-all-resources", (HttpRequest request, StandInState state) =>
        {
            lock (state)
            {
                return Results.Ok(state.Resources.OrderBy(r => r.Order).Select(r => r.ToDto(BaseOf(request))).ToList());
            }
        });

        api.MapGet("content/get-content", (int resourceId, int? resourceVersionId, ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindUser(principal) is not { } user) return Results.Unauthorized();
                if (!(user.HasSubscription || user.HasInAppEventResourceAccess)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                var resource = state.Resources.FirstOrDefault(r => r.ResourceId == resourceId);
                var version = resourceVersionId is int id ? resource?.Versions.FirstOrDefault(v => v.ResourceVersionId == id) : resource?.Current;
                return version is null
                    ? Results.NotFound()
                    : Results.File(PdfWriter.Write(resource!.Title, version.Pages, 1), "application/pdf");
            }
        });

        api.MapGet("content/get-content-for-page", (int resourceId, string? pageNumber, ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindUser(principal) is not { } user) return Results.Unauthorized();
                if (!(user.IsMember || state.LicenseOf(user) is not null || user.HasSubscription || user.HasInAppEventResourceAccess))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }
                if (state.Resources.FirstOrDefault(r => r.ResourceId == resourceId)?.Current is not { } version) return Results.NotFound();
                // The page asked for in the middle of a three-page excerpt (the viewer opens its page 2).
                var page = int.TryParse(pageNumber, out var p) ? p : 1;
                var first = Math.Max(1, Math.Min(page - 1, version.Pages.Count - 2));
                var pages = version.Pages.Skip(first - 1).Take(3).ToList();
                return Results.File(PdfWriter.Write(state.Resources.First(r => r.ResourceId == resourceId).Title, pages, first), "application/pdf");
            }
        });

        api.MapGet("content/external-url/{resourceId:int}", (int resourceId, HttpRequest request, StandInState state) =>
        {
            lock (state)
            {
                var url = state.Resources.FirstOrDefault(r => r.ResourceId == resourceId)?.AbsoluteExternalUrl(BaseOf(request));
                return url is null ? Results.NotFound() : Results.Ok(new ExternalUrlResponse { ExternalUrl = url });
            }
        });

        // pageNumber: the page in the whole document (an excerpt's pages carry theirs as page labels).
        api.MapGet("figure/annotations/{resourceId:int}/{pageNumber:int}", (int resourceId, int pageNumber, StandInState state) =>
        {
            lock (state)
            {
                var figure = state.Resources.FirstOrDefault(r => r.ResourceId == resourceId)?.Current?.Pages.ElementAtOrDefault(pageNumber - 1)?.Figure;
                return figure is null
                    ? Results.NotFound()
                    : Results.Ok(new FigureCalloutsResponse { FigureId = figure.FigureId, Callouts = figure.Callouts, Cached = false });
            }
        });

        // Images and external pages are fetched by the browser without the bearer token.
        open.MapGet("content/cover/{resourceId:int}", (int resourceId, StandInState state) =>
        {
            lock (state)
            {
                var resource = state.Resources.FirstOrDefault(r => r.ResourceId == resourceId);
                return resource is null ? Results.NotFound() : Results.Text(CoverSvg(resource), "image/svg+xml");
            }
        });

        open.MapGet("content/library/{resourceId:int}", (int resourceId, StandInState state) =>
        {
            lock (state)
            {
                var resource = state.Resources.FirstOrDefault(r => r.ResourceId == resourceId && r.ExternalUrl is not null);
                return resource is null
                    ? Results.NotFound()
                    : Results.Content($"<!DOCTYPE html><title>{Esc(resource.Title)}</title><h1>{Esc(resource.Title)}</h1><p>{Esc(resource.Description)}</p>", "text/html");
            }
        });
    }

    /// <summary>http://host/api/{version}/ of this request, for the absolute links the client is given.</summary>
    private static string BaseOf(HttpRequest request) =>
        $"{request.Scheme}://{request.Host}{request.PathBase}/api/{request.RouteValues["version"]}/";

    private static string Esc(string? text) => System.Net.WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>A cover drawn from the resource: its category's colour, title and edition.</summary>
    private static string CoverSvg(StandInResource resource)
    {
        var hue = (resource.Category ?? resource.Title).Aggregate(0, (h, c) => (h * 31 + c) % 360);
        var lines = Wrap(resource.Title, 16).Select((line, i) =>
            $"<text x=\"20\" y=\"{90 + i * 30}\" font-size=\"24\" font-weight=\"bold\" fill=\"#fff\">{Esc(line)}</text>");
        var edition = resource.Current is { } v ? $"Edition {v.VersionNumber}, {v.VersionDate:yyyy}" : "Online resource";
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"240\" height=\"320\" viewBox=\"0 0 240 320\" font-family=\"sans-serif\">" +
            $"<rect width=\"240\" height=\"320\" fill=\"hsl({hue},45%,35%)\"/><rect y=\"270\" width=\"240\" height=\"50\" fill=\"hsl({hue},45%,25%)\"/>" +
            $"<text x=\"20\" y=\"40\" font-size=\"14\" fill=\"#ddd\">{Esc(resource.Category)}</text>{string.Concat(lines)}" +
            $"<text x=\"20\" y=\"300\" font-size=\"14\" fill=\"#fff\">{Esc(edition)}</text></svg>";
    }

    internal static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            line.Append(line.Length > 0 ? " " : "").Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }
}

/// <summary>A library resource: PDF versions (newest is current), or only an external link.</summary>
public class StandInResource
{
    public int ResourceId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public int Order { get; set; }
    public bool IsNew { get; set; }
    /// <summary>Absolute, or relative to the stand-in's API base (e.g. "content/library/104").</summary>
    public string? ExternalUrl { get; set; }
    public List<StandInResourceVersion> Versions { get; set; } = [];

    public StandInResourceVersion? Current => Versions.MaxBy(v => v.VersionNumber);

    public string? AbsoluteExternalUrl(string apiBase) => ExternalUrl is null ? null : new Uri(new Uri(apiBase), ExternalUrl).AbsoluteUri;

    public ResourceDTO ToDto(string apiBase) => new()
    {
        ResourceId = ResourceId,
        Title = Title,
        Description = Description,
        CoverImageUrl = $"{apiBase}content/cover/{ResourceId}",
        Category = Category,
        Order = Order,
        IsNew = IsNew,
        CurrentResourceVersionId = Current?.ResourceVersionId,
        VersionNumber = Current?.VersionNumber ?? 0,
        VersionDate = Current?.VersionDate,
        ExternalUrl = AbsoluteExternalUrl(apiBase)
    };
}

public class StandInResourceVersion
{
    public int ResourceVersionId { get; set; }
    public int VersionNumber { get; set; }
    public DateTime VersionDate { get; set; }
    public List<StandInPage> Pages { get; set; } = [];
}

/// <summary>One PDF page: a heading (also its outline entry), paragraphs, and perhaps a figure with callouts.</summary>
public class StandInPage
{
    public string Heading { get; set; } = string.Empty;
    public List<string> Paragraphs { get; set; } = [];
    public StandInFigure? Figure { get; set; }
}

public class StandInFigure
{
    public int FigureId { get; set; }
    public string Caption { get; set; } = string.Empty;
    public List<FigureCallout> Callouts { get; set; } = [];
}

/// <summary>
/// A small PDF 1.4 writer: Helvetica text (WinAnsi), one outline entry per page, a figure image, and a footer "title - page n".
/// </summary>
internal static class PdfWriter
{
    private const int Width = 612, Height = 792, Margin = 72;
    private const int FigureWidth = Width - 2 * Margin, FigureHeight = 180;

    /// <param name="firstPageNumber">
    /// Page number in the whole document of the first page written (for excerpts); the pages are labelled with these
    /// numbers, by which the viewer asks for their figure callouts.
    /// </param>
    public static byte[] Write(string title, IReadOnlyList<StandInPage> pages, int firstPageNumber)
    {
        // 1 catalog, 2 page tree, 3-4 fonts, 5 info, 6 outline root; then page, contents, outline item per page; last the figure image.
        int PageObj(int i) => 7 + 3 * i;
        var objects = new List<string>
        {
            $"<< /Type /Catalog /Pages 2 0 R /Outlines 6 0 R /PageMode /UseOutlines /PageLabels << /Nums [0 << /S /D /St {firstPageNumber} >>] >> >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{PageObj(i)} 0 R"))}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
            $"<< /Title {Str(title)} /Producer (PeldaTia API stand-in) >>",
            $"<< /Type /Outlines /First {PageObj(0) + 2} 0 R /Last {PageObj(pages.Count - 1) + 2} 0 R /Count {pages.Count} >>"
        };
        for (var i = 0; i < pages.Count; i++)
        {
            var content = Content(title, pages[i], firstPageNumber + i);
            var image = pages[i].Figure is null ? "" : $" /XObject << /Fig {PageObj(pages.Count)} 0 R >>";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Width} {Height}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >>{image} >> /Contents {PageObj(i) + 1} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            objects.Add($"<< /Title {Str(pages[i].Heading)} /Parent 6 0 R /Dest [{PageObj(i)} 0 R /XYZ 0 {Height} null]"
                + (i > 0 ? $" /Prev {PageObj(i - 1) + 2} 0 R" : "") + (i < pages.Count - 1 ? $" /Next {PageObj(i + 1) + 2} 0 R" : "") + " >>");
        }
        if (pages.Any(p => p.Figure is not null)) objects.Add(FigureImage());

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // One byte per character (Latin-1), so the string offsets above are byte offsets.
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    private static string Content(string title, StandInPage page, int pageNumber)
    {
        var s = new StringBuilder();
        s.Append($"BT /F2 18 Tf {Margin} 720 Td {Str(page.Heading)} Tj ET\n");
        var y = 690;
        s.Append($"BT /F1 11 Tf 15 TL {Margin} {y} Td");
        foreach (var paragraph in page.Paragraphs)
        {
            foreach (var line in ContentRoutes.Wrap(paragraph, 88))
            {
                s.Append($" {Str(line)} Tj T*");
                y -= 15;
            }
            s.Append(" T*");
            y -= 15;
        }
        s.Append(" ET\n");

        if (page.Figure is { } figure)
        {
            // The figure image in its framed box; its callouts (fractions of the image) come from the annotations route and
            // the viewer draws them over the place where it finds the image drawn.
            var bottom = y - 10 - FigureHeight;
            s.Append($"q {FigureWidth} 0 0 {FigureHeight} {Margin} {bottom} cm /Fig Do Q 0.2 0.3 0.5 RG 1 w {Margin} {bottom} {FigureWidth} {FigureHeight} re S\n");
            s.Append($"0 0 0 rg BT /F2 10 Tf {Margin} {bottom - 16} Td {Str(figure.Caption)} Tj ET\n");
        }

        s.Append($"0.4 0.4 0.4 rg BT /F1 9 Tf {Margin} 40 Td {Str($"{title} - page {pageNumber.ToString(CultureInfo.InvariantCulture)}")} Tj ET");
        return s.ToString();
    }

    /// <summary>
    /// The figure: 12 bars on a light ground, as an RGB image (ASCIIHex) of one pixel per 4 x 10 points of its box, so
    /// the bars' edges fall on pixel edges.
    /// </summary>
    private static string FigureImage()
    {
        const int columns = FigureWidth / 4, rows = FigureHeight / 10;
        var hex = new StringBuilder();
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Points from the first bar's foot, 20 right of and 20 up from the box's corner; bar i stands 36 i along, 24 wide.
                int x = column * 4 - 20, y = (rows - 1 - row) * 10 - 20, i = x / 36;
                var bar = x >= 0 && i < 12 && x % 36 < 24 && y >= 0 && y < ((i * 7 + 3) % 4 + 1) * 30;
                hex.Append(bar ? "8CA6D9" : "EBF2FF");
            }
        }
        hex.Append('>');
        return $"<< /Type /XObject /Subtype /Image /Width {columns} /Height {rows} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length {hex.Length} >>\nstream\n{hex}\nendstream";
    }

    /// <summary>A PDF literal string; characters outside Latin-1 become '?'.</summary>
    private static string Str(string text)
    {
        var s = new StringBuilder("(");
        foreach (var c in text)
        {
            s.Append(c is '\\' or '(' or ')' ? "\\" + c : c > 255 ? "?" : c.ToString());
        }
        return s.Append(')').ToString();
    }
}
