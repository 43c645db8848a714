/*
 * Checks site behaviour outside single files: listing a folder of sub folders, the stylesheet
 * built from query values, the cover of an empty folder, and the reply to an unknown action on
 * each handler suffix. It uses the same shared server and per-test folders as the file tests.
 */
using Xunit;

namespace DirListModule.Tests;

[Collection("site")]
public class SiteTests(SiteFixture site)
{
    [Fact]
    public void FolderOfSubFoldersIsListedWithCoverLinks()
    {
        var name = site.NewFolder(out var path);
        Directory.CreateDirectory(Path.Combine(path, "b"));
        Directory.CreateDirectory(Path.Combine(path, "a"));

        // ThumbnailSize=100 must travel into every link, along with PreviewSize 600 and both fit
        // values at 0.
        var html = site.Get(name + "/?ThumbnailSize=100");

        var a = html.IndexOf("<a class=thumbnail href=\"a?&amp;PreviewSize=600&amp;ThumbnailSize=100&amp;FullFitWidth=0&amp;FullFitHeight=0\">");
        var b = html.IndexOf("data-original=\"b.dirh?action=CreateThumbnail&amp;PreviewSize=600&amp;ThumbnailSize=100");
        // b was created first, yet a must come first in the page.
        Assert.True(a > 0 && b > a, html);
        Assert.EndsWith("</body></html>", html);
    }

    [Fact]
    public void StyleSheetIsSizedFromItsParameters()
    {
        // ThumbnailSize 100 gives items 130 by 150, and PreviewSize 500 gives 540 by 560.
        var css = site.Get("themes/style.ashx?ThumbnailSize=100&PreviewSize=500&FullFitWidth=100");

        // Carriage returns are removed so the check holds for either line ending.
        Assert.Contains("ul.list li {\n width: 130px;\n height: 150px;", css.Replace("\r", ""));
        Assert.Contains("ul.list li.li_preview {\n width: 540px;\n height: 560px;", css.Replace("\r", ""));
        // FullFitWidth=100 makes full images fill the width with automatic height.
        Assert.Contains("img.full { width: 100%; }", css);
        Assert.Contains("img.full { height: auto; }", css);
    }

    [Fact]
    public void CoverOfAFolderWithoutFilesIsThePlainFolderIcon()
    {
        var name = site.NewFolder(out var path);
        Directory.CreateDirectory(Path.Combine(path, "empty"));

        var cover = site.GetBytes(name + "/empty.dirh?action=CreateThumbnail&ThumbnailSize=100");

        Assert.Equal((100, 100), SiteFixture.JpegSize(cover));
    }

    [Theory]
    [InlineData("x.jpg.imgh")]
    [InlineData("x.zip.conh")]
    [InlineData("x.dirh")]
    public void UnknownActionIsRefused(string url)
    {
        // Each handler answers an unknown action with this message and a success status, since Get
        // would throw otherwise.
        Assert.Equal("不明なアクションです。", site.Get(url + "?action=Nonsense"));
    }
}
