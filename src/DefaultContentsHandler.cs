/*
 * Serves images stored inside archive files such as zip, rar, tar and 7z: it decides whether an
 * archive or an entry in it can be handled, builds preview and full-view link HTML, and produces
 * thumbnails or JPEG responses from a chosen entry. The methods that read data open the archive
 * with SharpCompress from the physical path. They then take either the entry whose key equals the
 * given name or, when no name is given, the first image entry in key order, and decode it through
 * a MemoryStream into a Bitmap. The links point back at the current request path with an action
 * and File query value. GetThumbnailImage and HandleContents fall back to the theme's unknown-file
 * icon on any exception, and RetreiveHandleContents returns an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.IO.Compression;

using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Archives;
using System.Configuration;

namespace DirListModule
{
    /// <summary>
    /// デフォルトコンテンツハンドラです。
    /// </summary>
    public class DefaultContentsHandler : IContentsHanderPlugin
    {
        /// <summary>
        /// 処理できるコンテンツファイル拡張子の一覧です。
        /// </summary>
        static string[] handleExtensions = new[] { ".ZIP", ".CBZ", ".RAR", ".CBR", ".TAR", ".TGZ", ".GZIP", ".7Z" };


        /// <summary>
        /// 処理できる画像ファイル拡張子の一覧です。
        /// </summary>
        static string[] imageHandleExtensions = new[] { ".JPG", ".JPEG", ".GIF", ".PNG", ".BMP", ".TIF", ".TIFF", ".EMF", ".WMF", ".ICO", ".JFIF", ".JPE", ".DIB", ".RLE" };


        /// <summary>
        /// 指定されたコンテンツ ファイル、もしくは、コンテンツ内の画像ファイルが処理可能かどうか判定します。
        /// 例えば、Zip ファイルは展開し、その中に画像ファイルがあれば true を返します。
        /// </summary>
        /// <param name="context">HttpContext。ここから Parameters のチューニングなんて可能性がふっと脳裏をよぎった</param>
        /// <param name="virtualPath">コンテンツ ファイルの仮想パスが渡されます。</param>
        /// <param name="realPath">コンテンツ ファイルの物理パスが渡されます。</param>
        /// <param name="archivedFileName">null が渡される場合は、コンテンツ ファイルに処理可能ファイルがあるか判定します。</param>
        /// <returns>処理できるのであれば <see langword="true"/> を、そうでなければ <see langword="false"/> を返します。</returns>
        public bool CanHandleContents(HttpContext context, string virtualPath, string realPath, string archivedFileName)
        {
            // fext stays null unless the archive's own extension is one of handleExtensions.
            string ext = Path.GetExtension(realPath);
            string fext = handleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));

            // With no entry name only the archive type is checked; the archive is not opened, so
            // an archive holding no images still returns true here.
            if (archivedFileName == null)
            {
                return fext != null ? true : false;
            }
            else
            {
                // With an entry name both conditions must hold: the archive type is supported and
                // the entry's extension is an image type. Whether the entry actually exists in the
                // archive is not checked.
                string aext = Path.GetExtension(archivedFileName);
                string iext = imageHandleExtensions.FirstOrDefault(e => e.Equals(aext, StringComparison.OrdinalIgnoreCase));
                return fext != null && iext != null ? true : false;
            }
        }

        /// <summary>
        /// 例えばコンテンツ ファイル内の最初の画像ファイルを、新たなイメージ サイズで HTML プレビュー リンクを作る HTML を出力します。
        /// </summary>
        /// <param name="context">HttpContext。ここから Parameters のチューニングなんて可能性がふっと脳裏をよぎった</param>
        /// <param name="virtualPath">コンテンツ ファイルの仮想パスが渡されます。</param>
        /// <param name="realPath">コンテンツ ファイルの物理パスが渡されます。</param>
        /// <param name="archivedFileName">null が渡される場合は、コンテンツ ファイルに処理可能ファイルがあるか判定します。</param>
        /// <param name="imageSize">ファイルサイズをちい可したいマキシマムサイズ値</param>
        /// <returns>プレビュー用の HTML を返します。</returns>
        public string CreatePreviewLink(HttpContext context, string virtualPath, string realPath, string archivedFileName, int imageSize)
        {
            // The link is built from the current request, not from virtualPath or
            // archivedFileName: the handler path comes from request.Path and the entry name from
            // the File query value.
            HttpRequest request = context.Request;
            string contentsHandlerExtention = System.Configuration.ConfigurationManager.AppSettings["ContentsHandlerExt"];
            // Removes the ContentsHandlerExt setting from the end of the path by length only, so
            // request.Path must end with that text; a missing setting is null and makes .Length
            // throw.
            string virtualFilePath = request.Path.Substring(0, request.Path.Length - contentsHandlerExtention.Length);
            // File must be present in the query, since Uri.UnescapeDataString throws on null. It
            // is unescaped here and escaped again with Uri.EscapeDataString when placed into each
            // URL.
            string fileName = Uri.UnescapeDataString(request.QueryString.Get("File"));
            // Carries the resolved preview, thumbnail and fit sizes into both URLs, so the
            // follow-up requests resolve the same sizes; imageSize itself is not used.
            string paramsText = ImageHandlerBase.GetParametersText(request);

            // The anchor targets action=CreateFullViewPage and the img source targets
            // action=CreatePreview, both on the same handler path and with the same File and size
            // parameters.
            string ret = "<a href=\"" + DirListModule.EscapeFileName(virtualFilePath) + contentsHandlerExtention + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fileName) + paramsText + "\">"
                       + "<img class=preview src=\"" + DirListModule.EscapeFileName(virtualFilePath) + contentsHandlerExtention + "?action=CreatePreview&amp;File=" + Uri.EscapeDataString(fileName) + paramsText + "\">"
                       + "</a>";
            return ret;
        }

        /// <summary>
        /// 例えばコンテンツ ファイル内の最初の画像ファイルを、フルビュー リンクを作る HTML を出力します。
        /// </summary>
        /// <param name="context">HttpContext。ここから Parameters のチューニングなんて可能性がふっと脳裏をよぎった</param>
        /// <param name="virtualPath">コンテンツ ファイルの仮想パスが渡されます。</param>
        /// <param name="realPath">コンテンツ ファイルの物理パスが渡されます。</param>
        /// <param name="archivedFileName">null が渡される場合は、コンテンツ ファイルに処理可能ファイルがあるか判定します。</param>
        /// <returns>プレビュー用の HTML を返します。</returns>
        public string CreateFullViewLink(HttpContext context, string virtualPath, string realPath, string archivedFileName)
        {
            HttpRequest request = context.Request;
            string contentsHandlerExtention = System.Configuration.ConfigurationManager.AppSettings["ContentsHandlerExt"];
            string virtualFilePath = request.Path.Substring(0, request.Path.Length - contentsHandlerExtention.Length);
            string fileName = Uri.UnescapeDataString(request.QueryString.Get("File"));
            // These stay null, 0 and null when archivedFileName is null or names no entry, and are
            // passed to GetFileInfomation as they are.
            string exif = null;
            long fileSize = 0;
            DateTime? lastModifiedTime = null;

            // とりあえず取れるカメラデータを Exif として埋め込んでやる

            using (IArchive archive = ArchiveFactory.Open(realPath))
            {
                IArchiveEntry archivedFile = null;

                if (archivedFileName != null)
                {
                    // Exact, case-sensitive match on the entry key; directory entries are skipped.
                    archivedFile = archive.Entries.FirstOrDefault(ae => !ae.IsDirectory && String.Equals(ae.Key, archivedFileName));

                    if (archivedFile != null)
                    {
                        fileSize = archivedFile.Size;
                        lastModifiedTime = archivedFile.LastModifiedTime;

                        using (Stream imageStream = new MemoryStream())
                        {
                            // The entry is copied fully into memory and rewound, so that Bitmap
                            // reads it from the first byte.
                            archivedFile.WriteTo(imageStream);
                            imageStream.Position = 0;

                            using (Bitmap image = new Bitmap(imageStream))
                            { 
                                // The image is decoded only to read its camera fields. An entry
                                // that is not a decodable image makes the Bitmap constructor
                                // throw, and this method does not catch it.
                                exif = GetExif(image);
                            }
                        }
                    } 
                }
            }

            // Both the anchor and the img use action=CreateOriginal, which HandleContents treats
            // as "do not resize". The same information text is used as the tooltip on each.
            string ret = "<a title=\"" + DirListModule.GetFileInfomation(fileSize, lastModifiedTime, exif) + "\" href=\"" + DirListModule.EscapeFileName(virtualFilePath) + contentsHandlerExtention + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fileName) + "\">"
                       + "<img title=\"" + DirListModule.GetFileInfomation(fileSize, lastModifiedTime, exif) + "\" class=full src=\"" + DirListModule.EscapeFileName(virtualFilePath) + contentsHandlerExtention + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fileName) + "\">"
                       + "</a>";
            return ret;
        }

        /// <summary>
        /// 指定された画像ファイルの IFD 0th、Exif の少数の情報を取得します
        /// </summary>
        /// <param name="image">Bitmap</param>
        /// <returns>文字列化された Exif</returns>
        protected virtual string GetExif(Image image)
        {
            // Stays null when the image has none of the three tags, so callers must accept null.
            string exif = null;

            try
            {
                // Reading PropertyItems or a tag's bytes can throw for some images; the empty
                // catch keeps whatever text was gathered before the failure.
                PropertyItem[] pros = image.PropertyItems;

                foreach (PropertyItem pro in pros)
                {
                    if (pro.Id == 0x010f || pro.Id == 0x0110 || pro.Id == 0x0132)
                    {
                        //Make || Model || DateTime
                        int indexOfNull = Array.IndexOf(pro.Value, (byte)0);
                        // ASCII tag values normally end in a zero byte, so the text is cut at the
                        // first zero; when there is none the whole value is used. The bytes of
                        // "ABC" followed by a zero give "ABC".
                        if (indexOfNull < 0)
                        {
                            indexOfNull = pro.Value.Length;
                        }
                        // Every value is followed by ", ", so two tags give "A, B, " including the
                        // trailing separator.
                        exif += Encoding.ASCII.GetString(pro.Value, 0, indexOfNull) + ", ";
                    }
                }
            }
            catch
            {

            }

            return exif;
        }



        /// <summary>
        /// 指定されたコンテンツ ファイルからサムネイル画像を取得します。
        /// </summary>
        /// <param name="context">HttpContext。ここから Parameters のチューニングなんて可能性がふっと脳裏をよぎった</param>
        /// <param name="virtualPath">コンテンツ ファイルの仮想パスが渡されます。</param>
        /// <param name="realPath">コンテンツ ファイルの物理パスが渡されます。</param>
        /// <param name="archivedFileName">null が渡される場合は、コンテンツ ファイルに処理可能ファイルがあるか判定します。</param>
        /// <param name="imageSize">意味しりなす</param>
        /// <returns>サムネイル画像用の Bitmap を返します。</returns>
        public Bitmap GetThumbnailImage(HttpContext context, string virtualPath, string realPath, string archivedFileName, int imageSize)
        {
            // Any failure, such as an unreadable archive or an entry that cannot be decoded,
            // returns the unknown-file icon instead of throwing.
            try
            {
                using (IArchive archive = ArchiveFactory.Open(realPath))
                {
                    // アーカイブ ファイルの中の指定された最初の画像ファイルを検索して見つけたやつを取得します
                    IArchiveEntry archivedFile = null;

                    if (archivedFileName != null)
                    {
                        // Exact, case-sensitive key match; a name not in the archive leads to the
                        // unknown-file icon below.
                        archivedFile = archive.Entries.FirstOrDefault(ae => !ae.IsDirectory && String.Equals(ae.Key, archivedFileName));
                    }
                    else
                    {
                        // Without a name, the cover is the first image entry after sorting keys
                        // with the default string comparer. So "001.jpg" precedes "010.jpg", but
                        // "10.jpg" precedes "2.jpg". RetreiveHandleContents uses the same order,
                        // so its first item is this entry.
                        archivedFile = archive.Entries.Where(ae => 
                            {
                                if (!ae.IsDirectory)
                                {
                                    string ext = Path.GetExtension(ae.Key);
                                    string iext = imageHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
                                    return iext != null;
                                }
                                return false;
                            }
                        ).OrderBy(src => src.Key).ElementAtOrDefault(0);
                    }

                    if (archivedFile != null)
                    {
                        // メモリストリームにロードして取り出してやる
                        using (Stream imageStream = new MemoryStream())
                        {
                            archivedFile.WriteTo(imageStream);
                            imageStream.Position = 0;

                            using (Bitmap sourceImage = new Bitmap(imageStream))
                            {
                                // Scaling uses the longer side. For example, 1000x333 with
                                // imageSize 200 gives rate 0.2 and 200x66 after truncation. An
                                // image whose longer side is already below imageSize is copied at
                                // its own size and never enlarged.
                                int sourceImageMaxSize = Math.Max(sourceImage.Width, sourceImage.Height);

                                if (sourceImageMaxSize < imageSize)
                                {
                                    // A copy is returned because sourceImage and its stream are
                                    // disposed when these using blocks end; the caller owns the
                                    // result and must dispose it.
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
                    }
                    else
                    {
                        // No matching entry, either because the name was not found or because the
                        // archive holds no image: the unknown-file icon is returned at imageSize.
                        return ImageHandlerBase.GetStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_UNKNOWN, imageSize);
                    }
                }
            }
            catch (Exception)
            {
                return ImageHandlerBase.GetStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_UNKNOWN, imageSize);
            }
        }


        /// <summary>
        /// Zip もしくはその中の画像をレスポンスに出力します
        /// </summary>
        /// <param name="context">HttpContext。ここから Parameters のチューニングなんて可能性がふっと脳裏をよぎった</param>
        /// <param name="virtualPath">コンテンツ ファイルの仮想パスが渡されます。</param>
        /// <param name="realPath">コンテンツ ファイルの物理パスが渡されます。</param>
        /// <param name="archivedFileName">null が渡される場合は、コンテンツ ファイルに処理可能ファイルがあるか判定します。</param>
        /// <param name="imageSize">意味しりなす</param>
        /// <param name="action">ContentsHandlingAction enum</param>
        public void HandleContents(HttpContext context, string virtualPath, string realPath, string archivedFileName, int imageSize, ContentsHandlingAction action)
        {
            try
            {
                // Set before anything is written because every path below writes a JPEG body,
                // including the icon fallbacks.
                context.Response.ContentType = "image/jpeg";

                using (IArchive archive = ArchiveFactory.Open(realPath))
                {
                    // アーカイブ ファイルの中の指定された最初の画像ファイルを検索して見つけたやつをレスポンスに吐き出します
                    IArchiveEntry archivedFile = null;

                    if (archivedFileName != null)
                    {
                        // Exact, case-sensitive key match, as in GetThumbnailImage.
                        archivedFile = archive.Entries.FirstOrDefault(ae => !ae.IsDirectory && String.Equals(ae.Key, archivedFileName));
                    }
                    else
                    {
                        // Same cover choice as GetThumbnailImage: the first image entry in default
                        // string order.
                        archivedFile = archive.Entries.Where(ae =>
                            {
                                if (!ae.IsDirectory)
                                {
                                    string ext = Path.GetExtension(ae.Key);
                                    string iext = imageHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
                                    return iext != null;
                                }
                                return false;
                            }
                        ).OrderBy(src => src.Key).ElementAtOrDefault(0);
                    }

                    if (archivedFile != null)
                    {
                        // メモリストリームにロードして取り出してやる
                        using (Stream imageStream = new MemoryStream())
                        {
                            archivedFile.WriteTo(imageStream);
                            imageStream.Position = 0;

                            using (Bitmap sourceImage = new Bitmap(imageStream))
                            {
                                int sourceImageMaxSize = Math.Max(sourceImage.Width, sourceImage.Height);

                                // No resizing happens when the image already fits or when action
                                // is CreateOriginal. The decoded image is still re-encoded as JPEG
                                // in every case, so a PNG entry is sent as JPEG.
                                if (sourceImageMaxSize < imageSize || action == ContentsHandlingAction.CreateOriginal)
                                {
                                    // A named entry is sent as the picture itself. Without a name
                                    // the request is for the archive's cover, so the cover is
                                    // drawn over the zip icon by HandleStaticImage, which also
                                    // scales that icon to imageSize.
                                    if (archivedFileName != null)
                                    {
                                        // そのまま出力してやる
                                        sourceImage.Save(context.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                                    }
                                    else
                                    {
                                        // 画像じゃない場合は圧縮アイコンを出力してやる
                                        ImageHandlerBase.HandleStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_ZIP, imageSize, sourceImage);
                                    }
                                }
                                else
                                {
                                    // Same longer-side scaling as GetThumbnailImage: a 1200x1600
                                    // entry with imageSize 400 gives rate 0.25 and 300x400.
                                    double rate = (double)imageSize / sourceImageMaxSize;
                                    Size resizedSize = new Size((int)(sourceImage.Width * rate), (int)(sourceImage.Height * rate));

                                    using (Bitmap resizedImage = new Bitmap(sourceImage, resizedSize))
                                    {
                                        if (archivedFileName != null)
                                        {
                                            // そのまま出力してやる
                                            resizedImage.Save(context.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                                        }
                                        else
                                        {
                                            // 画像じゃない場合は圧縮アイコンを出力してやる
                                            ImageHandlerBase.HandleStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_ZIP, imageSize, resizedImage);
                                        }
                                    }
                                }
                            }
                            
                        }
                    }
                    else
                    {
                        // No matching entry: the unknown-file icon is written without an overlay.
                        ImageHandlerBase.HandleStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_UNKNOWN, imageSize, null);
                    }
                }
            }
            catch (Exception)
            {
                ImageHandlerBase.HandleStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_UNKNOWN, imageSize, null);
            }

            // Runs after every path, including the fallbacks. VaryByParams["action"] keys any
            // cached variant on the action query value, and NoCache sets the response's
            // cacheability.
            HttpCachePolicy policy = context.Response.Cache;
            policy.VaryByParams["action"] = true;
            policy.SetCacheability(HttpCacheability.NoCache);
            policy.SetValidUntilExpires(true);
        }


        /// <summary>
        /// Zip に含まれる画像ファイルのパスのうち、辞書順の先頭のものを返します。
        /// </summary>
        /// <param name="context">HttpContext。ここから Parameters のチューニングなんて可能性がふっと脳裏をよぎった</param>
        /// <param name="virtualPath">コンテンツ ファイルの仮想パスが渡されます。</param>
        /// <param name="realPath">コンテンツ ファイルの物理パスが渡されます。</param>
        /// <returns>Zip に含まれる画像ファイルのパスの列挙を返します</returns>
        public IEnumerable<string> RetreiveHandleContents(HttpContext context, string virtualPath, string realPath)
        {
            // Returns only image entry keys, so callers see an archive's pictures without
            // directories or other files.
            try
            {
                using (IArchive archive = ArchiveFactory.Open(realPath))
                {
                    // Keys are collected while the archive is open. The deferred OrderBy returned
                    // below sorts only these strings, so enumerating it after the archive is
                    // disposed does not touch the archive.
                    List<String> retFiles = new List<String>();

                    foreach (IArchiveEntry ae in archive.Entries)
                    {
                        if (!ae.IsDirectory)
                        {
                            string ext = Path.GetExtension(ae.Key);
                            string iext = imageHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));

                            if (iext != null)
                            {
                                retFiles.Add(ae.Key);
                            }
                        }
                    }

                    var retSortedFiles = retFiles.OrderBy(src => src);

                    return retSortedFiles;
                }
            }
            catch (Exception)
            {
                // An unreadable archive yields an empty sequence rather than an exception.
                return new string[0];
            }
        }
    }
}
