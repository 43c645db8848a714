/*
 * Stand-in for the Windows system DLLs that the module calls (shlwapi.dll, shell32.dll and
 * gdi32.dll), mapped to this library by DirListModule.dll.config. It holds only the entry points
 * the code calls, working through libgdiplus, the library Mono's System.Drawing itself uses:
 * the byte size text, and a shell desktop folder whose thumbnail provider decodes and scales
 * any image libgdiplus can read. An HBITMAP here is a GpBitmap.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)

/* libgdiplus */
typedef struct { uint32_t version; void *debugEventCallback; int32_t suppressBackgroundThread, suppressExternalCodecs; } GdiplusStartupInput;
extern int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
extern int GdipCreateBitmapFromFile(const WCHAR *filename, void **bitmap);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
extern int GdipGetImageWidth(void *image, uint32_t *width);
extern int GdipGetImageHeight(void *image, uint32_t *height);
extern int GdipGetImageGraphicsContext(void *image, void **graphics);
extern int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
extern int GdipDeleteGraphics(void *graphics);
extern int GdipCreateHBITMAPFromBitmap(void *bitmap, void **hbitmap, uint32_t background);
extern int GdipDisposeImage(void *image);
#define PixelFormat32bppARGB 0x0026200A

/* shlwapi.dll: below 1024 "N bytes", else three significant digits and the unit. */
char *StrFormatByteSize(int64_t size, char *buffer, uint32_t length)
{
	static const char *units[] = { "KB", "MB", "GB", "TB", "PB", "EB" };
	if (size < 1024) {
		snprintf(buffer, length, "%lld bytes", (long long)size);
		return buffer;
	}
	int unit = 0;
	double value = size / 1024.0;
	while (value >= 1000 && unit < 5) {
		value /= 1024;
		unit++;
	}
	/* Digits past the third are cut off, not rounded. */
	if (value >= 100)
		snprintf(buffer, length, "%d %s", (int)value, units[unit]);
	else if (value >= 10)
		snprintf(buffer, length, "%.1f %s", (int)(value * 10) / 10.0, units[unit]);
	else
		snprintf(buffer, length, "%.2f %s", (int)(value * 100) / 100.0, units[unit]);
	return buffer;
}

/*
 * The COM objects: a vtable pointer, a reference count and a path. The desktop folder has no
 * path; a folder's path is the folder, a thumbnail provider's the file. An item id is the item's
 * whole path as a malloc'ed UTF-16 string.
 */
typedef struct { void **vtbl; int refs; WCHAR *path; } Obj;

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellFolder = { 0x000214E6, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IThumbnailProvider = { 0xE357FCCD, 0xA995, 0x4576, { 0xB0, 0x1F, 0x23, 0x46, 0x30, 0x15, 0x4E, 0x96 } };

static size_t wlen(const WCHAR *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	return n;
}

/* dir + '/' + name, or name alone when there is no dir. */
static WCHAR *wjoin(const WCHAR *dir, const WCHAR *name)
{
	size_t d = dir ? wlen(dir) : 0, n = wlen(name);
	WCHAR *s = malloc((d + 1 + n + 1) * sizeof(WCHAR));
	if (d) {
		memcpy(s, dir, d * sizeof(WCHAR));
		s[d++] = '/';
	}
	memcpy(s + d, name, (n + 1) * sizeof(WCHAR));
	return s;
}

static void gdiplus(void)
{
	static uintptr_t token;
	if (!token) {
		GdiplusStartupInput input = { 1, NULL, 0, 0 };
		GdiplusStartup(&token, &input, NULL);
	}
}

static Obj *newObj(void **vtbl, WCHAR *path)
{
	Obj *o = malloc(sizeof(Obj));
	o->vtbl = vtbl;
	o->refs = 1;
	o->path = path;
	return o;
}

static uint32_t AddRef(Obj *self)
{
	return ++self->refs;
}

static uint32_t Release(Obj *self)
{
	int refs = --self->refs;
	if (refs == 0) {
		free(self->path);
		free(self);
	}
	return refs;
}

static HRESULT query(Obj *self, const GUID *riid, const GUID *iid, void **ppv)
{
	if (!memcmp(riid, &IID_IUnknown, sizeof(GUID)) || !memcmp(riid, iid, sizeof(GUID))) {
		AddRef(self);
		*ppv = self;
		return S_OK;
	}
	*ppv = NULL;
	return E_NOINTERFACE;
}

/* IThumbnailProvider */
static HRESULT ThumbnailQueryInterface(Obj *self, const GUID *riid, void **ppv)
{
	return query(self, riid, &IID_IThumbnailProvider, ppv);
}

/* The file scaled so that its longer side is at most squareLength, its proportions kept. */
static HRESULT GetThumbnail(Obj *self, int squareLength, void **hBitmap, int *bitmapType, intptr_t *result)
{
	void *source, *scaled, *graphics;
	uint32_t width, height;
	*hBitmap = NULL;
	gdiplus();
	if (GdipCreateBitmapFromFile(self->path, &source))
		return E_FAIL;
	GdipGetImageWidth(source, &width);
	GdipGetImageHeight(source, &height);
	uint32_t longer = width > height ? width : height;
	if (longer > (uint32_t)squareLength) {
		width = (uint32_t)((double)width * squareLength / longer);
		height = (uint32_t)((double)height * squareLength / longer);
	}
	int status = GdipCreateBitmapFromScan0(width ? width : 1, height ? height : 1, 0, PixelFormat32bppARGB, NULL, &scaled);
	if (!status) {
		GdipGetImageGraphicsContext(scaled, &graphics);
		GdipDrawImageRectI(graphics, source, 0, 0, width, height);
		GdipDeleteGraphics(graphics);
		status = GdipCreateHBITMAPFromBitmap(scaled, hBitmap, 0);
		GdipDisposeImage(scaled);
	}
	GdipDisposeImage(source);
	*bitmapType = 2; /* WTSAT_ARGB */
	*result = S_OK;
	return status ? E_FAIL : S_OK;
}

static void *thumbnailVtbl[] = { ThumbnailQueryInterface, AddRef, Release, GetThumbnail };

/* IShellFolder */
static HRESULT FolderQueryInterface(Obj *self, const GUID *riid, void **ppv)
{
	return query(self, riid, &IID_IShellFolder, ppv);
}

static HRESULT ParseDisplayName(Obj *self, void *hwnd, void *pbc, const WCHAR *name, uint32_t *pchEaten, WCHAR **ppidl, void *pdwAttributes)
{
	*pchEaten = wlen(name);
	*ppidl = wjoin(self->path, name);
	return S_OK;
}

static void *folderVtbl[];

static HRESULT BindToObject(Obj *self, const WCHAR *pidl, void *pbc, const GUID *riid, void **ppv)
{
	*ppv = newObj(folderVtbl, wjoin(NULL, pidl));
	return S_OK;
}

/* A thumbnail provider for an item that libgdiplus can decode; an error otherwise, as the shell
 * answers for a file type without a thumbnail handler. */
static HRESULT GetUIObjectOf(Obj *self, void *hwndOwner, int cidl, WCHAR **apidl, const GUID *riid, int *prgfInOut, void **ppvOut)
{
	void *image;
	if (memcmp(riid, &IID_IThumbnailProvider, sizeof(GUID)))
		return E_NOINTERFACE;
	gdiplus();
	if (GdipCreateBitmapFromFile(apidl[0], &image))
		return E_FAIL;
	GdipDisposeImage(image);
	*ppvOut = newObj(thumbnailVtbl, wjoin(NULL, apidl[0]));
	return S_OK;
}

static HRESULT NotImplemented(void)
{
	return E_FAIL;
}

static void *folderVtbl[] = {
	FolderQueryInterface, AddRef, Release, ParseDisplayName, NotImplemented, BindToObject,
	NotImplemented, NotImplemented, NotImplemented, NotImplemented, GetUIObjectOf,
	NotImplemented, NotImplemented
};

/* shell32.dll */
HRESULT SHGetDesktopFolder(void **ppshf)
{
	*ppshf = newObj(folderVtbl, NULL);
	return S_OK;
}

/* gdi32.dll */
intptr_t DeleteObject(void *hObject)
{
	return GdipDisposeImage(hObject) == 0;
}
