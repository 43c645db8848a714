/*
 * Base class for the module's image HTTP handlers, with shared helpers for sizes and theme icons.
 * Each size getter reads the query string first, then the appSettings key of the same name, then a
 * DirListModule default, treating 0 and unparsable text as unset. GetParametersText passes the
 * resolved values on as a query suffix. GetStaticImage returns a scaled theme icon as a Bitmap,
 * while HandleStaticImage scales an icon, optionally draws another image over it and writes the
 * result to the response as JPEG.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;

namespace DirListModule
{
    public abstract class ImageHandlerBase : IHttpHandler
    {

        /// <summary>
        /// Icon file names, combined with the physical theme directory from
        /// DirListModule.GetPhysicalThemeDir before loading.
        /// </summary>
        public const string STATIC_FILE_ICON_ZIP = "zipIcon.jpg";
        public const string STATIC_FILE_ICON_FOLDER = "folderIcon.jpg";
        public const string STATIC_FILE_ICON_UNKNOWN = "unknownIcon.jpg";
        public const string STATIC_FILE_ICON_MOVIE = "movieIcon.jpg";

        public abstract void ProcessRequest(HttpContext context);

        /// <summary>
        /// With PreviewSize=abc in the query, TryParse fails and leaves 0, so the appSettings value
        /// is tried next and then DEFAULT_SIZE_PREVIEW_IMAGE. Negative numbers are not 0 and pass
        /// through unchanged.
        /// </summary>
        public static int GetPreviewImageSize(HttpRequest request)
        {
            int imageSize = 0;
            string strPreviewSize = request.QueryString.Get("PreviewSize");

            if (!string.IsNullOrWhiteSpace(strPreviewSize))
                int.TryParse(strPreviewSize, out imageSize);

            if (imageSize == 0)
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["PreviewSize"], out imageSize);
            
            if (imageSize == 0)
                imageSize = DirListModule.DEFAULT_SIZE_PREVIEW_IMAGE;

            return imageSize;
        }



        /// <summary>
        /// Same three-step fallback: query FullFitWidth, then appSettings FullFitWidth, then
        /// DEFAULT_FIT_WIDTH.
        /// </summary>
        public static int GetFullFitWidth(HttpRequest request)
        {
            int width = 0;
            string strFullFiltWidth = request.QueryString.Get("FullFitWidth");

            if (!string.IsNullOrWhiteSpace(strFullFiltWidth))
                int.TryParse(strFullFiltWidth, out width);

            if (width == 0)
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["FullFitWidth"], out width);

            if (width == 0)
                width = DirListModule.DEFAULT_FIT_WIDTH;

            return width;
        }


        /// <summary>
        /// Same three-step fallback for the height, ending at DEFAULT_FIT_HEIGHT.
        /// </summary>
        public static int GetFullFitHeight(HttpRequest request)
        {
            int height = 0;
            string strFullFitHeight = request.QueryString.Get("FullFitHeight");

            if (!string.IsNullOrWhiteSpace(strFullFitHeight))
                int.TryParse(strFullFitHeight, out height);

            if (height == 0)
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["FullFitHeight"], out height);

            if (height == 0)
                height = DirListModule.DEFAULT_FIT_HEIGHT;

            return height;
        }

        /// <summary>
        /// Always emits all four resolved values, each introduced by "&amp;", so the text can
        /// follow an existing query such as "?action=...&amp;File=...".
        /// </summary>
        public static string GetParametersText(HttpRequest request)
        {
            int preivewSize = GetPreviewImageSize(request);
            int thumbnailSize = GetThumbnailImageSize(request);
            int fullFitWidth = GetFullFitWidth(request);
            int fullFitHeight = GetFullFitHeight(request);

            string ret = "&PreviewSize=" + preivewSize + "&ThumbnailSize=" + thumbnailSize + "&FullFitWidth=" + fullFitWidth + "&FullFitHeight=" + fullFitHeight;

            return ret;
        }


        /// <summary>
        /// Same three-step fallback, ending at DEFAULT_SIZE_THUMBNAIL_IMAGE; DirHandler uses it for
        /// folder thumbnails.
        /// </summary>
        public static int GetThumbnailImageSize(HttpRequest request)
        {
            int imageSize = 0;
            string strThumbnailSize = request.QueryString.Get("ThumbnailSize");

            if (!string.IsNullOrWhiteSpace(strThumbnailSize))
                int.TryParse(strThumbnailSize, out imageSize);

            if (imageSize == 0)
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["ThumbnailSize"], out imageSize);

            if (imageSize == 0)
                imageSize = DirListModule.DEFAULT_SIZE_THUMBNAIL_IMAGE;

            return imageSize;
        }


        /// <summary>
        /// Scales the icon so that its longer side equals imageSize unless it is already smaller. A
        /// copy is returned because sourceImage is disposed on return, and the caller must dispose
        /// it. A missing icon file makes the Bitmap constructor throw to the caller.
        /// </summary>
        public static Bitmap GetStaticImage(HttpContext context, string fileName, int imageSize)
        {
            string themeDir = DirListModule.GetPhysicalThemeDir(context);
            string path = Path.Combine(themeDir, fileName);

            using (Bitmap sourceImage = new Bitmap(path))
            {
                int sourceImageMaxSize = Math.Max(sourceImage.Width, sourceImage.Height);

                if (sourceImageMaxSize < imageSize)
                {
                    return new Bitmap(sourceImage);
                }
                else
                {
                    double rate = (double)imageSize / sourceImageMaxSize;
                    Size resizedSize = new Size((int)(sourceImage.Width * rate), (int)(sourceImage.Height * rate));
                    return new Bitmap(sourceImage, resizedSize);
                }
            }
        }


        /// <summary>
        /// overlayImage is only read and never disposed here, so callers keep ownership of it.
        /// </summary>
        public static void HandleStaticImage(HttpContext context, string fileName, int imageSize, Bitmap overlayImage = null)
        {
            HttpResponse response = context.Response;

            try
            {
                // The content type is set first; on failure the exception message is written as
                // text under that type.
                response.ContentType = "image/jpeg";
                string themeDir = DirListModule.GetPhysicalThemeDir(context);
                string path = Path.Combine(themeDir, fileName);

                using (Bitmap sourceImage = new Bitmap(path))
                {
                    // Scaling follows GetStaticImage: a 256x256 icon with imageSize 128 gives rate
                    // 0.5 and 128x128.
                    int sourceImageMaxSize = Math.Max(sourceImage.Width, sourceImage.Height);

                    if (sourceImageMaxSize < imageSize)
                    {
                        if (overlayImage != null)
                        {
                            using (Graphics g = Graphics.FromImage(sourceImage))
                            {
                                // The overlay is drawn at half its own size, with its corner at
                                // the center plus the offset. For a 200x200 icon and a 100x100
                                // overlay the offset is 50, so a 50x50 overlay is drawn at
                                // (150,150), in the lower-right corner.
                                int overlayOffsetX = sourceImage.Width / 2 - overlayImage.Width / 2;
                                int overlayOffsetY = sourceImage.Height / 2 - overlayImage.Height / 2;
                                g.DrawImage(overlayImage,
                                    new Rectangle(sourceImage.Width / 2 + overlayOffsetX,
                                                  sourceImage.Height / 2 + overlayOffsetY,
                                                  overlayImage.Width / 2,
                                                  overlayImage.Height / 2)
                                );
                            }
                        }

                        sourceImage.Save(response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    else
                    {
                        double rate = (double)imageSize / sourceImageMaxSize;
                        Size resizedSize = new Size((int)(sourceImage.Width * rate), (int)(sourceImage.Height * rate));

                        using (Bitmap resizedImage = new Bitmap(sourceImage, resizedSize))
                        {
                            if (overlayImage != null)
                            {
                                using (Graphics g = Graphics.FromImage(resizedImage))
                                {
                                    // Same placement rule, measured on the resized icon instead of
                                    // the original.
                                    int overlayOffsetX = resizedImage.Width / 2 - overlayImage.Width / 2;
                                    int overlayOffsetY = resizedImage.Height / 2 - overlayImage.Height / 2;
                                    g.DrawImage(overlayImage, 
                                        new Rectangle(resizedImage.Width / 2 + overlayOffsetX,
                                                      resizedImage.Height / 2 + overlayOffsetY,
                                                      overlayImage.Width / 2 ,
                                                      overlayImage.Height / 2)
                                    );
                                }
                            }

                            resizedImage.Save(response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response.Write(ex.Message);
            }
        }


        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests; this class declares no
        /// instance fields that requests could share.
        /// </summary>
        public virtual bool IsReusable
        {
            get { return true; }
        }
    }
}
