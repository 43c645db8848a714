/*
 * Exercises the site's file handlers over HTTP: folder listings, scaled images and icons, preview
 * and full-view pages, archive listings and entries, and folder covers. Each test gets its own
 * empty folder under the site from the shared fixture. It writes generated BMPs, zips and plain
 * files there, then fetches pages or images by URL. Pages are checked with substring or order
 * assertions on their HTML, images by the width and height read from the returned JPEG.
 */
using Xunit;
using static DirListModule.Tests.SiteFixture;

namespace DirListModule.Tests;

/// <summary>
/// Joins the "site" collection, so all these tests share one running server and run one after
/// another.
/// </summary>
[Collection("site")]
public class FileTests(SiteFixture site)
{
    [Fact]
    public void FolderOfFilesListsEachWithItsLinkIconAndSize()
    {
        // The returned name is the folder's URL path under /files/, so requests below are built as
        // name + "/...".
        var name = site.NewFolder(out var path);
        File.WriteAllBytes(Path.Combine(path, "photo.bmp"), Bmp(30, 20));
        File.WriteAllBytes(Path.Combine(path, "clip.mp4"), new byte[100]);
        Zip(Path.Combine(path, "book.zip"), ("p1.bmp", Bmp(4, 3)));
        File.WriteAllText(Path.Combine(path, "page.html"), "<html></html>");
        // 1536 bytes is 1536 / 1024 = 1.50 KB, the figure expected in the size tooltip.
        File.WriteAllBytes(Path.Combine(path, "notes.txt"), new byte[1536]);
        Directory.CreateDirectory(Path.Combine(path, "sub"));
        // A name starting with a dot makes the folder hidden as well.
        Directory.CreateDirectory(Path.Combine(path, ".more"));

        // The trailing slash asks for the folder's listing page.
        var html = site.Get(name + "/");

        // The expected links show the suffix for each kind: the zip goes through .conh, the image
        // and the movie through .imgh, and sub folders through .dirh; the html and txt files link
        // straight to the file.
        Assert.Contains("href=\"book.zip.conh?action=CreateListingPage", html);
        Assert.Contains("data-original=\"book.zip.conh?action=CreateThumbnail", html);
        Assert.Contains("href=\"clip.mp4.imgh?action=CreatePreviewPage", html);
        Assert.Contains("href=\"photo.bmp.imgh?action=CreatePreviewPage", html);
        Assert.Contains("data-original=\"photo.bmp.imgh?action=CreateThumbnail", html);
        // "<html></html>" is 13 characters, hence "13 bytes"; the tooltip lines are CRLF plus tab,
        // with Japanese labels as the site writes them.
        Assert.Contains("href=\"page.html\"><img title=\"\r\n\tサイズ:\t13 bytes", html);
        Assert.Contains("src=\"/files/themes/htmlIcon.jpg\"><br>page.html", html);
        Assert.Contains("href=\"notes.txt\"><img title=\"\r\n\tサイズ:\t1.50 KB\r\n\t修正日時:\t", html);
        Assert.Contains("src=\"/files/themes/unknownIcon.jpg\"><br>notes.txt", html);
        Assert.Contains("data-original=\"sub.dirh?action=CreateThumbnail", html);
        Assert.Contains("data-original=\".more.dirh?action=CreateThumbnail", html);
        // The absolute link to the folder itself carries PreviewSize=600, with the ampersand
        // escaped as &amp;.
        Assert.Contains($"<a href=\"{site.Client.BaseAddress}{name}?&amp;PreviewSize=600", html);
        // Checks that book, clip and photo appear in name order and that photo comes before the
        // sub folder; the whole page is the failure message.
        Assert.True(html.IndexOf(">book.zip<") < html.IndexOf(">clip.mp4<") && html.IndexOf(">photo.bmp<") < html.IndexOf(">sub</a>"), html);
    }

    [Fact]
    public void NamesAreHiddenAtTheRootAndThumbsDbEverywhere()
    {
        var name = site.NewFolder(out var path);
        // The same name, bin, is looked for in the root listing and in this folder, so only its
        // place decides whether it shows.
        Directory.CreateDirectory(Path.Combine(path, "bin"));
        File.WriteAllText(Path.Combine(path, "Thumbs.db"), "");

        // An empty path fetches /files/ itself, the site's root listing.
        var root = site.Get("");
        var folder = site.Get(name + "/");

        Assert.Contains(">" + name + "</a>", root);
        Assert.DoesNotContain(">bin</a>", root);
        Assert.DoesNotContain(">themes</a>", root);
        Assert.DoesNotContain(">web.config</a>", root);
        // bin is listed inside a test folder, while Thumbs.db is missing even there.
        Assert.Contains(">bin</a>", folder);
        Assert.DoesNotContain("Thumbs.db", folder);
    }

    [Fact]
    public void ImagesComeBackAtTheAskedSizeAndOthersAsIcons()
    {
        var name = site.NewFolder(out var path);
        File.WriteAllBytes(Path.Combine(path, "wide.bmp"), Bmp(300, 200));
        File.WriteAllBytes(Path.Combine(path, "clip.avi"), new byte[100]);
        File.WriteAllText(Path.Combine(path, "notes.dat"), "text");

        // 300x200 scaled to a longest side of 100 gives 200 * 100 / 300 = 66.67, expected as 66.
        Assert.Equal((100, 66), JpegSize(site.GetBytes(name + "/wide.bmp.imgh?action=CreateThumbnail&ThumbnailSize=100")));
        // For a preview of 250 the height is 200 * 250 / 300 = 166.67, expected as 166.
        Assert.Equal((250, 166), JpegSize(site.GetBytes(name + "/wide.bmp.imgh?action=CreatePreview&PreviewSize=250")));
        // An unreadable size falls back to the setting, and without one to the default of 170.
        Assert.Equal((170, 113), JpegSize(site.GetBytes(name + "/wide.bmp.imgh?action=CreateThumbnail&ThumbnailSize=big")));
        // The movie icon is 16:9, the unknown icon square.
        Assert.Equal((100, 56), JpegSize(site.GetBytes(name + "/clip.avi.imgh?action=CreateThumbnail&ThumbnailSize=100")));
        // The unknown icon for notes.dat fills the full 100 in both directions.
        Assert.Equal((100, 100), JpegSize(site.GetBytes(name + "/notes.dat.imgh?action=CreateThumbnail&ThumbnailSize=100")));
    }

    [Fact]
    public void PagesLinkTheirNeighboursAcrossSiblingFolders()
    {
        var name = site.NewFolder(out var path);
        // Folder a has two images, b and d one each, and c only a text file, so c gives no
        // neighbour.
        foreach (var f in new[] { "a/a1.bmp", "a/a2.bmp", "b/b1.bmp", "c/c.txt", "d/d1.bmp" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, f))!);
            // The .txt gets three zero bytes; every other entry is a 40x30 BMP.
            File.WriteAllBytes(Path.Combine(path, f), f.EndsWith(".txt") ? new byte[3] : Bmp(40, 30));
        }
        var a = $"/files/{name}/a/";

        // a2 is the last image in a, so its next link must reach into b.
        var preview = site.Get(name + "/a/a2.bmp.imgh?action=CreatePreviewPage");
        // b1 is alone in b; its previous is a2 and its next skips c and lands on d1.
        var first = site.Get(name + "/b/b1.bmp.imgh?action=CreatePreviewPage");

        Assert.Contains($"href=\"{a}a1.bmp.imgh?action=CreatePreviewPage", preview);
        Assert.Contains($"href=\"/files/{name}/b/b1.bmp.imgh?action=CreatePreviewPage", preview);
        Assert.Contains($"href=\"{a}a2.bmp.imgh?action=CreateFullViewPage&PreviewSize=600", preview);
        Assert.Contains($"class=preview src=\"{a}a2.bmp.imgh?action=CreatePreview&", preview);
        // Key codes 37 and 39 are the left and right arrow keys; the script repeats the previous
        // and next links.
        Assert.Contains($"if(keycode == 37){{ location.href = \"{a}a1.bmp.imgh?action=CreatePreviewPage", preview);
        Assert.Contains($"if(keycode == 39){{ location.href = \"/files/{name}/b/b1.bmp.imgh?action=CreatePreviewPage", preview);
        // The link up from a/a2 goes to the test folder, the one holding a, with a trailing slash.
        Assert.Contains($"<a href=\"{site.Client.BaseAddress}{name}/?&amp;PreviewSize=600", preview);
        Assert.Contains($"href=\"{a}a2.bmp.imgh?action=CreatePreviewPage", first);
        Assert.Contains($"href=\"/files/{name}/d/d1.bmp.imgh?action=CreatePreviewPage", first);
    }

    [Fact]
    public void MoviePreviewPageHoldsThePlayer()
    {
        var name = site.NewFolder(out var path);
        // The space in the name must reach the page as %20 in the player and download URLs.
        File.WriteAllBytes(Path.Combine(path, "my clip.wmv"), new byte[100]);

        // PreviewSize=400 gives a player 400 wide and 300 high, 400 * 3 / 4.
        var page = site.Get(name + "/my clip.wmv.imgh?action=CreatePreviewPage&PreviewSize=400");

        Assert.Contains($"<object classid=\"CLSID:6BF52A52-394A-11d3-B153-00C04F79FAA6\"id=\"player\" width=\"400\" height=\"300\"><param name=\"url\"value=\"/files/{name}/my%20clip.wmv\"", page);
        Assert.Contains($"href=\"/files/{name}/my%20clip.wmv\">[オリジナル ファイルを開く]</a>", page);
    }

    [Fact]
    public void FullViewPageShowsTheImageWithFitTogglesAndNeighbours()
    {
        var name = site.NewFolder(out var path);
        foreach (var f in new[] { "a.bmp", "c.bmp" })
            File.WriteAllBytes(Path.Combine(path, f), Bmp(40, 30));
        // A JPEG of the site's own making, with an Exif segment naming the camera's make.
        var jpeg = site.GetBytes(name + "/a.bmp.imgh?action=CreatePreview");
        byte[] exif = [0xFF, 0xE1, 0, 42, .."Exif\0\0II*\0"u8, 8, 0, 0, 0, 1, 0, 0x0F, 1, 2, 0, 8, 0, 0, 0, 26, 0, 0, 0, 0, 0, 0, 0, .."TestCam\0"u8];
        // The segment is placed after the first two bytes, the JPEG start marker, so it comes
        // before everything else in the file.
        File.WriteAllBytes(Path.Combine(path, "b.jpg"), [.. jpeg[..2], .. exif, .. jpeg[2..]]);
        var b = $"/files/{name}/b.jpg";

        // Fetched once fitted to width and once with no fit parameters, so each page's toggles can
        // be compared.
        var fitted = site.Get(name + "/b.jpg.imgh?action=CreateFullViewPage&FullFitWidth=100");
        var natural = site.Get(name + "/b.jpg.imgh?action=CreateFullViewPage");

        // A regex, since the size and time vary; the Exif line must carry the make from the
        // spliced segment.
        Assert.Matches("title=\"\r\n\tサイズ:\t[0-9.]+ (bytes|KB)\r\n\t修正日時:\t[^\r]+\r\n\tExif:\tTestCam, \" href=\"" + b + "\"", fitted);
        Assert.Contains($"class=full src=\"{b}\"></a>", fitted);
        // On the fitted page the ⇔ toggle sets FullFitWidth back to 0; on the natural page ⇔ sets
        // width to 100 and ⇕ sets height to 100.
        Assert.Contains($"href=\"{b}.imgh?action=CreateFullViewPage&PreviewSize=600&ThumbnailSize=170&FullFitWidth=0&FullFitHeight=0\">　⇔　</a>", fitted);
        Assert.Contains($"href=\"{b}.imgh?action=CreateFullViewPage&PreviewSize=600&ThumbnailSize=170&FullFitWidth=100&FullFitHeight=0\">　⇔　</a>", natural);
        Assert.Contains($"href=\"{b}.imgh?action=CreateFullViewPage&PreviewSize=600&ThumbnailSize=170&FullFitWidth=0&FullFitHeight=100\">　⇕　</a>", natural);
        // a.bmp and c.bmp, in name order around b.jpg, are the neighbours, and their links keep
        // FullFitWidth=100 from the current page.
        Assert.Contains($"/files/{name}/a.bmp.imgh?action=CreateFullViewPage&PreviewSize=600&ThumbnailSize=170&FullFitWidth=100&FullFitHeight=0\">　◀　</a>", fitted);
        // ▲ leads back to the preview page with the same settings.
        Assert.Contains($"{b}.imgh?action=CreatePreviewPage&PreviewSize=600&ThumbnailSize=170&FullFitWidth=100&FullFitHeight=0\">▲</a>", fitted);
        Assert.Contains($"/files/{name}/c.bmp.imgh?action=CreateFullViewPage&PreviewSize=600&ThumbnailSize=170&FullFitWidth=100&FullFitHeight=0\">　▶　</a>", fitted);
    }

    [Fact]
    public void ArchiveListingPageHoldsItsImagesInOrder()
    {
        var name = site.NewFolder(out var path);
        Directory.CreateDirectory(Path.Combine(path, "a b"));
        // Entries are stored as p2, readme.txt, p1, <i>.bmp, so the page has to sort them, drop
        // the text entry and escape the odd name.
        Zip(Path.Combine(path, "a b", "book.cbz"), ("p2.bmp", Bmp(4, 3)), ("readme.txt", new byte[3]), ("p1.bmp", Bmp(4, 3)), ("<i>.bmp", Bmp(4, 3)));
        // The space in "a b" stays unencoded in the expected hrefs.
        var book = $"/files/{name}/a b/book.cbz.conh";

        var page = site.Get(name + "/a b/book.cbz.conh?action=CreateListingPage");

        var p1 = page.IndexOf($"href=\"{book}?action=CreatePreviewPage&amp;File=p1.bmp");
        // p1 must be found and come before p2, though p2 was stored first.
        Assert.True(p1 > 0 && page.IndexOf($"href=\"{book}?action=CreatePreviewPage&amp;File=p2.bmp") > p1, page);
        Assert.Contains($"data-original=\"{book}?action=CreateThumbnail&amp;File=p2.bmp", page);
        // The page heading links the first image's original, then the archive file itself.
        Assert.Contains($"<a href=\"{book}?action=CreateOriginal&amp;File=p1.bmp\">p1.bmp</a>/<a href=\"/files/{name}/a b/book.cbz\">book.cbz</a>", page);
        Assert.Contains($"File=%3Ci%3E.bmp\">&lt;i&gt;.bmp</a>", page);
        // No raw "<i>" anywhere shows the entry name is HTML-escaped in every place it appears.
        Assert.DoesNotContain("<i>", page);
        Assert.DoesNotContain("readme.txt", page);
    }

    [Fact]
    public void ArchiveImagesComeBackScaledOrWhole()
    {
        var name = site.NewFolder(out var path);
        Zip(Path.Combine(path, "book.zip"), ("p1.bmp", Bmp(400, 300)), ("p2.bmp", Bmp(300, 400)));
        var book = name + "/book.zip.conh?action=";

        // A 300x400 page scaled to a longest side of 100 is 75x100; the preview at 200 is 150x200.
        Assert.Equal((75, 100), JpegSize(site.GetBytes(book + "CreateThumbnail&File=p2.bmp&ThumbnailSize=100")));
        Assert.Equal((150, 200), JpegSize(site.GetBytes(book + "CreatePreview&File=p2.bmp&PreviewSize=200")));
        // CreateOriginal disregards PreviewSize and returns the image at its full 300x400.
        Assert.Equal((300, 400), JpegSize(site.GetBytes(book + "CreateOriginal&File=p2.bmp&PreviewSize=200")));
        // The unknown icon for a missing entry; the zip icon with the first image drawn on it without one.
        var unknown = site.GetBytes(book + "CreateThumbnail&File=p9.bmp&ThumbnailSize=100");
        var cover = site.GetBytes(book + "CreateThumbnail&ThumbnailSize=100");
        Assert.Equal((100, 100), JpegSize(unknown));
        Assert.Equal((100, 100), JpegSize(cover));
        // Both are 100x100, so only their bytes tell the cover from the unknown icon.
        Assert.NotEqual(unknown, cover);
    }

    [Fact]
    public void ArchiveEntryPagesMoveOnIntoTheNextArchive()
    {
        var name = site.NewFolder(out var path);
        // w.txt sorts between the two archives but holds no images, so x2's next step is y1.
        Zip(Path.Combine(path, "x.zip"), ("x1.bmp", Bmp(40, 30)), ("x2.bmp", Bmp(40, 30)));
        File.WriteAllText(Path.Combine(path, "w.txt"), "");
        Zip(Path.Combine(path, "y.zip"), ("y1.bmp", Bmp(40, 30)));
        var x = $"/files/{name}/x.zip.conh?action=";
        var y = $"/files/{name}/y.zip.conh?action=";

        var last = site.Get(name + "/x.zip.conh?action=CreatePreviewPage&File=x2.bmp");
        var full = site.Get(name + "/y.zip.conh?action=CreateFullViewPage&File=y1.bmp");

        Assert.Contains($"href=\"{x}CreatePreviewPage&amp;File=x1.bmp", last);
        Assert.Contains($"href=\"{y}CreatePreviewPage&amp;File=y1.bmp", last);
        Assert.Contains($"<img class=preview src=\"{x}CreatePreview&amp;File=x2.bmp", last);
        Assert.Contains($"if(keycode == 39){{ location.href = \"{y}CreatePreviewPage&File=y1.bmp", last);
        // y1.bmp is 54 + 120 * 30 = 3654 bytes; 3654 / 1024 = 3.568 is expected as 3.56.
        Assert.Contains($"title=\"\r\n\tサイズ:\t3.56 KB\r\n\t修正日時:\t", full);
        // Here the folder link carries a plain "&", unlike the escaped one on the preview page.
        Assert.Contains($"<a href=\"{site.Client.BaseAddress}{name}/?&PreviewSize=600", full);
        Assert.Contains($"class=full src=\"{y}CreateOriginal&amp;File=y1.bmp\"", full);
        // With no fit given, FullFitWidth is 0, so ⇔ offers 100; ◀ goes back into x.zip at its
        // last entry, x2.
        Assert.Contains($"href=\"{y}CreateFullViewPage&amp;File=y1.bmp&PreviewSize=600&ThumbnailSize=170&FullFitWidth=100&FullFitHeight=0\">　⇔　</a>", full);
        Assert.Contains($"href=\"{x}CreateFullViewPage&amp;File=x2.bmp&PreviewSize=600&ThumbnailSize=170&FullFitWidth=0&FullFitHeight=0\">　◀　</a>", full);
        Assert.Contains($"href=\"{y}CreatePreviewPage&amp;File=y1.bmp&PreviewSize=600&ThumbnailSize=170&FullFitWidth=0&FullFitHeight=0\">▲</a>", full);
    }

    [Fact]
    public void FolderCoverShowsItsFirstImage()
    {
        var name = site.NewFolder(out var path);
        Directory.CreateDirectory(Path.Combine(path, "empty"));
        Directory.CreateDirectory(Path.Combine(path, "photos"));
        // Shade 20 makes the picture dark, so its pixels stand apart from the icon's.
        File.WriteAllBytes(Path.Combine(path, "photos", "a.bmp"), Bmp(300, 200, 20));
        Directory.CreateDirectory(Path.Combine(path, "books"));
        Zip(Path.Combine(path, "books", "a.zip"), ("p.bmp", Bmp(300, 200, 20)));

        // The empty folder yields the plain icon, the baseline for the covers below.
        var plain = site.GetBytes(name + "/empty.dirh?action=CreateThumbnail&ThumbnailSize=100");
        var photos = site.GetBytes(name + "/photos.dirh?action=CreateThumbnail&ThumbnailSize=100");
        var books = site.GetBytes(name + "/books.dirh?action=CreateThumbnail&ThumbnailSize=100");

        Assert.Equal((100, 100), JpegSize(photos));
        // The picture is drawn at half size in the bottom-right corner; the icon still shows at the top left.
        var icon = StbImageSharp.ImageResult.FromMemory(plain, StbImageSharp.ColorComponents.Grey);
        var cover = StbImageSharp.ImageResult.FromMemory(photos, StbImageSharp.ColorComponents.Grey);
        // Greyscale decoding gives one byte per pixel, so pixel (x, y) is Data[y * Width + x];
        // (20, 20) must stay within 10 of the plain icon.
        Assert.InRange(cover.Data[20 * cover.Width + 20], icon.Data[20 * icon.Width + 20] - 10, icon.Data[20 * icon.Width + 20] + 10);
        // Pixel (95, 95) falls in the half-size picture, so it must be near the dark shade; the
        // limit of 60 leaves room for JPEG drift.
        Assert.True(cover.Data[95 * cover.Width + 95] < 60, "no picture in the bottom-right corner of the folder icon");
        Assert.NotEqual(plain, photos);
        // The archive folder also gets a cover, made from the image inside the zip.
        Assert.NotEqual(plain, books);
    }
}
