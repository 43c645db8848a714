namespace DirListModule
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Drawing;
	using System.Security;

	/// <summary>
	/// Class to get thumbnail and preview images.
	/// Uses the Windows Explorer thumbnail and preview handlers
	/// through COM.
	/// 
	/// To obtain the COM interfaces this example P/Invokes the API
	/// SHGetDesktopFolder and then use the method BindToObject to get
	/// the IShellFolder of the path. After that you can use the method
	/// GetUIObjectOf to get the IThumbnailProvider or IExtractImage
	/// interface.
	/// </summary>
	public class ImageExtractor
	{
		[DllImport("shell32.dll", PreserveSig=false)]
		[SuppressUnmanagedCodeSecurity]
		private static extern void SHGetDesktopFolder(out IShellFolder ppshf);

		[DllImport("gdi32.dll")]
		private static extern IntPtr DeleteObject(IntPtr hObject);

		/// <summary>
		/// Get the IShellFolder of the desktop.
		/// </summary>
		/// <returns>IShellFolder of the desktop</returns>
		private static IShellFolder GetDesktopFolder()
		{
			IShellFolder folder;
			SHGetDesktopFolder(out folder);
			return folder;
		}

		/// <summary>
		/// Get the IShellFolder for a path.
		/// </summary>
		/// <param name="windowHandle">The window handle</param>
		/// <param name="path">The path to get the interface for</param>
		/// <returns>IShellFolder to the given path</returns>
		private static IShellFolder GetFolderFromPath(IntPtr windowHandle, string path)
		{
			IShellFolder desktop = GetDesktopFolder();
			IntPtr pidl = IntPtr.Zero;

			try
			{
				uint pchEaten;
				desktop.ParseDisplayName(
					windowHandle,
					IntPtr.Zero,
					path,
					out pchEaten,
					out pidl,
					IntPtr.Zero);
				// BindToObject returns a raw interface pointer, so the wrapper is built here; the
				// wrapper holds its own reference, so the one on psf is released.
				var riid = typeof(IShellFolder).GUID;
				IntPtr psf;
				desktop.BindToObject(pidl, IntPtr.Zero, ref riid, out psf);
				var folder = (IShellFolder)Marshal.GetObjectForIUnknown(psf);
				Marshal.Release(psf);
				return folder;
			}
			finally
			{
				// The pidl comes from the shell's task allocator, so it is freed with the COM task
				// allocator even when binding fails.
				Marshal.FreeCoTaskMem(pidl);
				// Only the desktop folder is released; the returned folder belongs to the caller,
				// who must release it.
				Marshal.FinalReleaseComObject(desktop);
			}
		}

		private static Guid IID_IThumbnailProvider =
			typeof(IThumbnailProvider).GUID;

		/// <summary>
		/// Gets the thumbnail through IThumbnailProvider interface
		/// or if not available uses the IExtractImage interface to get the preview.
		/// </summary>
		/// <param name="filename">File name to search thumbnail for</param>
		/// <param name="size">The size of the thumbnail required (preview can be a little smaller)</param>
		/// <returns>A Bitmap object holding the thumbnail</returns>
		public static Bitmap GetThumbnail(string filename, int size)
		{
			IThumbnailProvider thumbnailProvider = null;
			IExtractImage extractImage = null;
			IShellFolder parentFolder = null;
			IntPtr itemID = IntPtr.Zero;
			IntPtr hThumbnail = IntPtr.Zero;

			try
			{
				// The folder and the leaf name are parsed separately because GetUIObjectOf needs a
				// pidl relative to its parent folder, not an absolute one.
				parentFolder = GetFolderFromPath(
					IntPtr.Zero,
					System.IO.Path.GetDirectoryName(filename));

				uint pchEaten;
				parentFolder.ParseDisplayName(
					IntPtr.Zero,
					IntPtr.Zero,
					System.IO.Path.GetFileName(filename),
					out pchEaten,
					out itemID,
					IntPtr.Zero);

				int prgfInOut = 0;
				IUnknown obj = null;

				// Get the thumbnail if available
				IntPtr hres = parentFolder.GetUIObjectOf(
					IntPtr.Zero,
					1,
					ref itemID,
					ref IID_IThumbnailProvider,
					out prgfInOut,
					ref obj);

				int bitmapType;
				if (hres == IntPtr.Zero)
				{
					thumbnailProvider = obj as IThumbnailProvider;
					hres = thumbnailProvider.GetThumbnail(
						size,
						out hThumbnail,
						out bitmapType);
					if (hres != IntPtr.Zero)
						return null;

					if (hThumbnail != IntPtr.Zero)
						return Image.FromHbitmap(hThumbnail);
				}
				else
				{
					// Get the IExtractImage
					hres = parentFolder.GetUIObjectOf(
						IntPtr.Zero,
						1,
						ref itemID,
						ref IID_IExtractImage,
						out prgfInOut,
						ref obj);

					if (hres == IntPtr.Zero)
					{
						extractImage = obj as IExtractImage;

						// Now get the thumbnail by using IExtractImage
						var pszPathBuffer = new StringBuilder(260);
						// Zero is passed in and the value coming back is not read.
						var pdwPriority = 0;
						// SCREEN renders for display and ASPECT asks the extractor to keep the
						// file's aspect ratio inside the square, so the result can be smaller than
						// size on one side.
						EIEIFLAG dwFlags = EIEIFLAG.IEIFLAG_SCREEN | EIEIFLAG.IEIFLAG_ASPECT;
						// A square of size by size, e.g. 96 gives a 96 x 96 bound.
						var sz = new Size(size, size);
						extractImage.GetLocation(
							pszPathBuffer,
							pszPathBuffer.Capacity,
							ref pdwPriority,
							ref sz,
							32,
							ref dwFlags);
						// The HRESULT from Extract is not checked, so a zero handle can reach
						// FromHbitmap.
						extractImage.Extract(out hThumbnail);
						return Image.FromHbitmap(hThumbnail);
					}
				}
			}
			finally
			{
				// The bitmap handle is deleted on every exit, including after FromHbitmap, which
				// copies the pixels into a managed Bitmap first, so the returned Bitmap never
				// points at a freed handle.
				if (hThumbnail != IntPtr.Zero)
					DeleteObject(hThumbnail);

				if (itemID != IntPtr.Zero)
					Marshal.FreeCoTaskMem(itemID);

				if (thumbnailProvider != null)
					Marshal.FinalReleaseComObject(thumbnailProvider);

				if (extractImage != null)
					Marshal.FinalReleaseComObject(extractImage);

				if (parentFolder != null)
					Marshal.FinalReleaseComObject(parentFolder);
			}
			// Reached when neither interface yields a bitmap, or the provider returns a zero
			// handle with success.
			return null;
		}

		private static Guid IID_IExtractImage =
			typeof(IExtractImage).GUID;

		/// <summary>
		/// Determine if there is a thumbnail or preview avilable for this file type.
		/// </summary>
		/// <param name="filename">The name of the file to check</param>
		/// <returns>True if a thumbnail or preview available</returns>
		public static bool CanGetThumbnail(string filename)
		{
			IShellFolder parentFolder = null;
			IUnknown obj = null;
			IntPtr itemID = IntPtr.Zero;
			try
			{
				parentFolder = GetFolderFromPath(
					IntPtr.Zero,
					System.IO.Path.GetDirectoryName(filename));

				uint pchEaten;
				parentFolder.ParseDisplayName(
					IntPtr.Zero,
					IntPtr.Zero,
					System.IO.Path.GetFileName(filename),
					out pchEaten,
					out itemID,
					IntPtr.Zero);

				int prgfInOut = 0;
				// Get the thumbnail if available
				var hres = parentFolder.GetUIObjectOf(
					IntPtr.Zero,
					1,
					ref itemID,
					ref IID_IThumbnailProvider,
					out prgfInOut,
					ref obj);

				if (hres == IntPtr.Zero)
					return true;

				// Or get the preview
				hres = parentFolder.GetUIObjectOf(
					IntPtr.Zero,
					1,
					ref itemID,
					ref IID_IExtractImage,
					out prgfInOut,
					ref obj);

				if (hres == IntPtr.Zero)
					return true;
			}
			finally
			{
				if (itemID != IntPtr.Zero)
					Marshal.FreeCoTaskMem(itemID);

				if (parentFolder != null)
					Marshal.FinalReleaseComObject(parentFolder);

				if (obj != null)
					Marshal.FinalReleaseComObject(obj);
			}
			return false;
		}

		/// <summary>
		/// Bit flags combined with OR; some are inputs to the extractor and some are set by it on
		/// return.
		/// </summary>
		private enum EIEIFLAG
		{
			IEIFLAG_ASYNC = 0x0001, // ask the extractor if it supports ASYNC extract (free threaded)
			IEIFLAG_CACHE = 0x0002, // returned from the extractor if it does NOT cache the thumbnail
			IEIFLAG_ASPECT = 0x0004, // passed to the extractor to beg it to render to the aspect ratio of the supplied rect
			IEIFLAG_OFFLINE = 0x0008, // if the extractor shouldn't hit the net to get any content neede for the rendering
			IEIFLAG_GLEAM = 0x0010, // does the image have a gleam ? this will be returned if it does
			IEIFLAG_SCREEN = 0x0020, // render as if for the screen
			IEIFLAG_ORIGSIZE = 0x0040, // render to the approx size passed, but crop if neccessary
			IEIFLAG_NOSTAMP = 0x0080, // returned from the extractor if it does NOT want an icon stamp on the thumbnail
			IEIFLAG_NOBORDER = 0x0100, // returned from the extractor if it does NOT want an a border around the thumbnail
			IEIFLAG_QUALITY = 0x0200 // passed to the Extract method to indicate that a slower, higher quality image is desired, re-compute the thumbnail
		}

		[ComImport]
		[Guid("BB2E617C-0920-11d1-9A0B-00C04FC2D6C1")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IExtractImage
		{
			IntPtr GetLocation(
				[Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszPathBuffer,
				int cch,
				ref int pdwPriority,
				ref Size prgSize,
				int dwRecClrDepth,
				ref EIEIFLAG pdwFlags);

			IntPtr Extract(out IntPtr phBmpThumbnail);
		}

		[ComImport]
		[Guid("000214E6-0000-0000-C000-000000000046")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellFolder
		{
			void ParseDisplayName(IntPtr hwnd,
				IntPtr pbc,
				string pszDisplayName,
				out uint pchEaten,
				out IntPtr ppidl,
				IntPtr pdwAttributes);

			void EnumObjects(IntPtr hwnd,
				int grfFlags,
				out IntPtr ppenumIDList);

			void BindToObject([In] IntPtr pidl,
				IntPtr pbc,
				[In] ref Guid riid,
				out IntPtr ppv);

			void BindToStorage([In] IntPtr pidl,
				IntPtr pbc,
				[In] ref Guid riid,
				out IntPtr ppv);

			[PreserveSig]
			int CompareIDs(
				Int32 lParam,
				IntPtr pidl1,
				IntPtr pidl2);

			void CreateViewObject(
				IntPtr hwndOwner,
				[In] ref Guid riid,
				out IntPtr ppv);

			void GetAttributesOf(
				uint cidl,
				[MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
				ref uint rgfInOut);

			/// <summary>
			/// Returns the HRESULT itself instead of throwing, which is why callers compare it with
			/// zero.
			/// </summary>
			[PreserveSig]
			IntPtr GetUIObjectOf(
				IntPtr hwndOwner,
				int cidl,
				ref IntPtr apidl,
				ref Guid riid,
				out int prgfInOut,
				[In, Out] ref IUnknown ppvOut);

			void GetDisplayNameOf(
				IntPtr pidl,
				int uFlags,
				out uint pName);

			void SetNameOf(
				IntPtr hwnd,
				IntPtr pidl,
				string pszName,
				int uFlags,
				IntPtr ppidlOut);
		}

		[ComImport]
		[Guid(@"E357FCCD-A995-4576-B01F-234630154E96")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IThumbnailProvider
		{
			IntPtr GetThumbnail(
				int squareLength,
				out IntPtr hBitmap,
				out int bitmapType);
		}

		[ComImport]
		[Guid("00000000-0000-0000-C000-000000000046")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IUnknown
		{
			[PreserveSig]
			IntPtr QueryInterface(ref Guid riid, out IntPtr pVoid);

			[PreserveSig]
			IntPtr AddRef();

			[PreserveSig]
			IntPtr Release();
		}
	}
}
