/*
 * Serves a stylesheet whose list-item box sizes and full-image dimensions come from sizes that
 * ImageHandlerBase reads from the request, so the layout follows each request's thumbnail and
 * preview settings.
 */
namespace DirListModule
{
	using System.Text;
	using System.Drawing.Drawing2D;
	using System.Web;
    using System.IO.Compression;

    public class CssHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

		public void ProcessRequest(HttpContext context)
		{
			var req = context.Request;
			var resp = context.Response;

			resp.ContentType = "text/css";
			resp.ContentEncoding = Encoding.UTF8;

			// Padding leaves room around each image: with a thumbnail size of 100, items become
			// 130px wide and 150px tall.
			var sizeThumb = ImageHandlerBase.GetThumbnailImageSize(req) + 30;
			var sizePreview = ImageHandlerBase.GetPreviewImageSize(req) + 40;
			var heightFull = ImageHandlerBase.GetFullFitHeight(req);
			var widthFull = ImageHandlerBase.GetFullFitWidth(req);

			// Literal CSS braces are doubled because string.Format treats single braces as
			// placeholders.
			var template = @"
ul.list li {{
 width: {0}px;
 height: {1}px;
}}
ul.list li.li_preview {{
 width: {2}px;
 height: {3}px;
}}
{4}
{5}
";
			var imgfull = string.Empty;
			// A positive value becomes a percentage width; zero or negative falls back to auto,
			// and height below follows the same rule.
			if (widthFull > 0)
				imgfull = "img.full { width: " + widthFull + "%; }";
			else
				imgfull = "img.full { width: auto; }";

			var szImgFull = string.Empty;
			if (heightFull > 0)
				szImgFull = "img.full { height: " + heightFull + "%; }";
			else
				szImgFull = "img.full { height: auto; }";

			template = string.Format(
				template,
				sizeThumb,
				sizeThumb + 20,
				sizePreview,
				sizePreview + 20,
				imgfull,
				szImgFull);
			resp.Write(template);

			var cache = context.Response.Cache;
            cache.SetValidUntilExpires(true);
		}
    }
}
