/*
 * Stand-in for the Windows DLLs that the starter calls, for machines without Windows: user32.dll,
 * gdi32.dll, kernel32.dll, ole32.dll and WindowsCodecs.dll. Mono maps them to this library through
 * nwbc.exe.config. Only the functions the starter calls are here.
 *
 * user32 and gdi32 are a plain stand-in of the desktop: no pixels are drawn. Windows, classes, DCs,
 * fonts and brushes are kept as handles, the window procedure is called as Windows would, and each
 * visible effect prints one line on stderr.
 * kernel32, ole32 and WindowsCodecs are small working replacements: global memory blocks, resources
 * read from the program's PE file, an IStream over a block, and PNG decoding done by libpng.
 */
#include <ctype.h>
#include <png.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define WINCODEC_ERR_WRONGSTATE ((HRESULT)0x88982F04)
#define WINCODEC_ERR_NOTINITIALIZED ((HRESULT)0x88982F0C)
#define WINCODEC_ERR_BADIMAGE ((HRESULT)0x88982F60)
#define WINCODEC_ERR_UNSUPPORTEDPIXELFORMAT ((HRESULT)0x88982F80)

/* UTF-16 text of n units (n < 0: up to its zero) as UTF-8, line breaks written as \n; free it. */
static char *utf8(const WCHAR *s, int n)
{
    size_t length = 0;
    while (s && (n < 0 ? s[length] != 0 : length < (size_t)n))
        length++;
    char *out = malloc(4 * length + 1), *o = out;
    for (size_t i = 0; out && i < length; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c == '\n') {
            *o++ = '\\';
            *o++ = 'n';
        } else if (c < 0x80) {
            if (c != '\r')
                *o++ = c;
        } else if (c < 0x800) {
            *o++ = 0xC0 | c >> 6;
            *o++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *o++ = 0xE0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        } else {
            *o++ = 0xF0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3F);
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        }
    }
    if (out)
        *o = 0;
    return out;
}

/* ---------------- kernel32: global memory ---------------- */

/* A block keeps its size in front of its bytes; the handle is the address of the bytes. */
void *GlobalAlloc(uint32_t flags, uint32_t bytes)
{
    size_t *block = calloc(1, 2 * sizeof(size_t) + bytes);
    if (!block)
        return NULL;
    block[0] = bytes;
    return block + 2;
}

void *GlobalLock(void *hMem) { return hMem; }

void *GlobalUnlock(void *hMem) { return NULL; }

void *GlobalFree(void *hMem)
{
    if (hMem)
        free((size_t *)hMem - 2);
    return NULL;
}

static size_t GlobalSize(void *hMem) { return ((size_t *)hMem)[-2]; }

void *CopyMemory(void *destination, const void *source, uint32_t length)
{
    return memmove(destination, source, length);
}

void ZeroMemory(void *pointer, int size) { memset(pointer, 0, size); }

/* ---------------- kernel32: resources ---------------- */

typedef struct { const unsigned char *data; uint32_t size; } resource;

static uint16_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return u16(p) | (uint32_t)u16(p + 2) << 16; }

/* The file offset of an address in the image, found through the section table, or 0. */
static uint32_t file_offset(const unsigned char *sections, unsigned count, uint32_t rva)
{
    for (unsigned i = 0; i < count; i++) {
        const unsigned char *s = sections + 40 * i;
        uint32_t start = u32(s + 12), size = u32(s + 8) > u32(s + 16) ? u32(s + 8) : u32(s + 16);
        if (rva >= start && rva < start + size)
            return u32(s + 20) + rva - start;
    }
    return 0;
}

/* The target of the entry in a resource directory whose name (ASCII, any case) or id matches,
 * or of the first entry when neither is given; 0 when none matches. */
static uint32_t directory_entry(const unsigned char *file, size_t length, uint32_t root, uint32_t directory,
                                const char *name, int id)
{
    if ((size_t)root + directory + 16 > length)
        return 0;
    const unsigned char *d = file + root + directory;
    unsigned count = u16(d + 12) + u16(d + 14);
    for (unsigned i = 0; i < count && (size_t)root + directory + 16 + 8 * (i + 1) <= length; i++) {
        const unsigned char *e = d + 16 + 8 * i;
        uint32_t entry = u32(e);
        int match = !name && id < 0;
        if (name && (entry & 0x80000000)) {
            size_t at = root + (entry & 0x7FFFFFFF);
            unsigned n = at + 2 <= length ? u16(file + at) : 0;
            match = n == strlen(name) && at + 2 + 2 * n <= length;
            for (unsigned k = 0; match && k < n; k++)
                match = u16(file + at + 2 + 2 * k) < 0x80 && tolower(u16(file + at + 2 + 2 * k)) == tolower(name[k]);
        } else if (!name && id >= 0) {
            match = entry == (uint32_t)id;
        }
        if (match)
            return u32(e + 4) & 0x7FFFFFFF;
    }
    return 0;
}

/* Finds a resource of the named type and integer id in a PE file held in memory. */
static int find_in_pe(const unsigned char *file, size_t length, const char *type, int id, resource *found)
{
    if (length < 0x40 || u16(file) != 0x5A4D)
        return 0;
    uint32_t nt = u32(file + 0x3C);
    if ((size_t)nt + 24 > length || u32(file + nt) != 0x4550)
        return 0;
    const unsigned char *coff = file + nt + 4, *optional = coff + 20;
    unsigned count = u16(coff + 2), optional_size = u16(coff + 16);
    unsigned directories = u16(optional) == 0x20B ? 112 : 96;
    if ((size_t)nt + 24 + optional_size + 40 * count > length || optional_size < directories + 24)
        return 0;
    const unsigned char *sections = optional + optional_size;
    uint32_t root = file_offset(sections, count, u32(optional + directories + 16));
    uint32_t names = root ? directory_entry(file, length, root, 0, type, -1) : 0;
    uint32_t languages = names ? directory_entry(file, length, root, names, NULL, id) : 0;
    uint32_t data = languages ? directory_entry(file, length, root, languages, NULL, -1) : 0;
    if (!data || (size_t)root + data + 8 > length)
        return 0;
    uint32_t at = file_offset(sections, count, u32(file + root + data));
    found->size = u32(file + root + data + 4);
    found->data = file + at;
    return at && (size_t)at + found->size <= length;
}

/* Mono hands (IntPtr)(-1) as the module handle of a managed program, so the resource is looked for
 * in the .exe files that this process has mapped. The file stays loaded, as a module does. */
void *FindResourceA(void *hModule, int lpName, const char *lpType)
{
    FILE *maps = fopen("/proc/self/maps", "r");
    char line[4096];
    resource *found = NULL;
    while (maps && !found && fgets(line, sizeof line, maps)) {
        char *path = strchr(line, '/');
        size_t n = path ? strcspn(path, "\n") : 0;
        if (n < 4 || strncasecmp(path + n - 4, ".exe", 4) != 0)
            continue;
        path[n] = 0;
        FILE *f = fopen(path, "rb");
        unsigned char *file = NULL;
        long length = f && fseek(f, 0, SEEK_END) == 0 ? ftell(f) : -1;
        if (length > 0 && (file = malloc(length)) && fseek(f, 0, SEEK_SET) == 0 && fread(file, 1, length, f) == (size_t)length
            && (found = malloc(sizeof *found)) && !find_in_pe(file, length, lpType, lpName, found)) {
            free(found);
            found = NULL;
        }
        if (!found)
            free(file);
        if (f)
            fclose(f);
    }
    if (maps)
        fclose(maps);
    return found;
}

uint32_t SizeofResource(void *hModule, resource *hResInfo) { return hResInfo ? hResInfo->size : 0; }

const void *LoadResource(void *hModule, resource *hResInfo) { return hResInfo ? hResInfo->data : NULL; }

const void *LockResource(const void *hResData) { return hResData; }

/* ---------------- ole32: a stream over a global block ---------------- */

typedef struct {
    void **vtbl;
    uint32_t references;
    unsigned char *block;
    int delete_on_release;
    size_t position;
} stream;

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IStream = {0x0000000C, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ISequentialStream = {0x0C733A30, 0x2A1C, 0x11CE, {0xAD, 0xE5, 0x00, 0xAA, 0x00, 0x44, 0x77, 0x3D}};

static uint32_t stream_add_ref(stream *s) { return ++s->references; }

static uint32_t stream_release(stream *s)
{
    uint32_t left = --s->references;
    if (left == 0) {
        if (s->delete_on_release)
            GlobalFree(s->block);
        free(s);
    }
    return left;
}

static HRESULT stream_query_interface(stream *s, const GUID *iid, void **object)
{
    *object = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IStream, sizeof(GUID))
        && memcmp(iid, &IID_ISequentialStream, sizeof(GUID)))
        return E_NOINTERFACE;
    stream_add_ref(s);
    *object = s;
    return S_OK;
}

static HRESULT stream_read(stream *s, void *buffer, uint32_t count, uint32_t *read)
{
    size_t size = GlobalSize(s->block), n = s->position < size ? size - s->position : 0;
    if (n > count)
        n = count;
    memcpy(buffer, s->block + s->position, n);
    s->position += n;
    if (read)
        *read = n;
    return S_OK;
}

static HRESULT not_implemented(void *self) { return E_NOTIMPL; }

/* IUnknown, then IStream's Read, Write, Seek, SetSize, CopyTo, Commit, Revert, LockRegion,
 * UnlockRegion, Stat and Clone: only Read is called. */
static void *stream_vtbl[14] = {
    stream_query_interface, stream_add_ref, stream_release, stream_read, not_implemented, not_implemented,
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented};

HRESULT CreateStreamOnHGlobal(void *hGlobal, int fDeleteOnRelease, stream **ppstm)
{
    *ppstm = NULL;
    if (!hGlobal)
        return E_INVALIDARG;
    stream *s = calloc(1, sizeof *s);
    if (!s)
        return E_OUTOFMEMORY;
    s->vtbl = stream_vtbl;
    s->references = 1;
    s->block = hGlobal;
    s->delete_on_release = fDeleteOnRelease;
    *ppstm = s;
    return S_OK;
}

/* ---------------- WindowsCodecs ---------------- */

/* Every imaging object: the factory, a decoder with its pixels, and frames, converters and flip
 * rotators that pass on the rows of their source. */
typedef struct wic {
    void **vtbl;
    uint32_t references;
    struct wic *source;
    unsigned char *pixels; /* 32bpp BGRA rows, top-down */
    uint32_t width, height;
    int flip_vertical;
} wic;

static const GUID GUID_WICPixelFormat32bppBGRA = {0x6FDDC324, 0x4E03, 0x4BFE, {0xB1, 0x85, 0x3D, 0x77, 0x76, 0x8D, 0xC9, 0x0F}};

static uint32_t wic_add_ref(wic *w) { return ++w->references; }

static uint32_t wic_release(wic *w)
{
    uint32_t left = --w->references;
    if (left == 0) {
        if (w->source)
            wic_release(w->source);
        free(w->pixels);
        free(w);
    }
    return left;
}

static HRESULT wic_query_interface(wic *w, const GUID *iid, void **object)
{
    wic_add_ref(w);
    *object = w;
    return S_OK;
}

static void *wic_vtbl[3] = {wic_query_interface, wic_add_ref, wic_release};

static HRESULT wic_new(wic **object)
{
    *object = calloc(1, sizeof(wic));
    if (!*object)
        return E_OUTOFMEMORY;
    (*object)->vtbl = wic_vtbl;
    (*object)->references = 1;
    return S_OK;
}

static HRESULT wic_set_source(wic *w, wic *source)
{
    if (!source)
        return E_INVALIDARG;
    if (w->source)
        return WINCODEC_ERR_WRONGSTATE;
    w->source = source;
    wic_add_ref(source);
    w->width = source->width;
    w->height = source->height;
    return S_OK;
}

/* Row y of the object as its sources lay it out. */
static const unsigned char *wic_row(const wic *w, uint32_t y)
{
    for (; !w->pixels; w = w->source)
        if (w->flip_vertical)
            y = w->height - 1 - y;
    return w->pixels + (size_t)w->width * 4 * y;
}

HRESULT WICCreateImagingFactory_Proxy(uint32_t SDKVersion, wic **ppIImagingFactory)
{
    return wic_new(ppIImagingFactory);
}

/* Reads the stream to its end through its own Read and decodes it as a PNG. */
HRESULT IWICImagingFactory_CreateDecoderFromStream_Proxy(wic *factory, void ***pIStream, const GUID *pguidVendor,
                                                         int metadataOptions, wic **ppIDecoder)
{
    HRESULT (*read)(void *, void *, uint32_t, uint32_t *) = (*pIStream)[3];
    unsigned char *data = NULL, *grown;
    size_t length = 0;
    uint32_t got = 0;
    do {
        length += got;
        got = 0;
        if (!(grown = realloc(data, length + 65536)))
            break;
        data = grown;
    } while (read(pIStream, data + length, 65536, &got) >= 0 && got > 0);

    png_image image;
    memset(&image, 0, sizeof image);
    image.version = PNG_IMAGE_VERSION;
    wic *decoder = NULL;
    HRESULT hr = WINCODEC_ERR_BADIMAGE;
    if (data && png_image_begin_read_from_memory(&image, data, length)) {
        image.format = PNG_FORMAT_BGRA;
        if ((hr = wic_new(&decoder)) == S_OK && !(decoder->pixels = malloc(PNG_IMAGE_SIZE(image))))
            hr = E_OUTOFMEMORY;
        else if (hr == S_OK && !png_image_finish_read(&image, NULL, decoder->pixels, 0, NULL))
            hr = WINCODEC_ERR_BADIMAGE;
        if (hr == S_OK) {
            decoder->width = image.width;
            decoder->height = image.height;
        }
    }
    png_image_free(&image);
    free(data);
    if (hr != S_OK && decoder) {
        wic_release(decoder);
        decoder = NULL;
    }
    *ppIDecoder = decoder;
    return hr;
}

HRESULT IWICImagingFactory_CreateFormatConverter_Proxy(wic *factory, wic **ppIFormatConverter)
{
    return wic_new(ppIFormatConverter);
}

HRESULT IWICImagingFactory_CreateBitmapFlipRotator_Proxy(wic *factory, wic **ppIBitmapFlipRotator)
{
    return wic_new(ppIBitmapFlipRotator);
}

HRESULT IWICBitmapDecoder_GetFrameCount_Proxy(wic *decoder, uint32_t *pFrameCount)
{
    *pFrameCount = 1;
    return S_OK;
}

HRESULT IWICBitmapDecoder_GetFrame_Proxy(wic *decoder, uint32_t index, wic **ppIFrameDecode)
{
    *ppIFrameDecode = NULL;
    if (index != 0)
        return E_INVALIDARG;
    HRESULT hr = wic_new(ppIFrameDecode);
    return hr == S_OK ? wic_set_source(*ppIFrameDecode, decoder) : hr;
}

/* The decoder gives 32bpp BGRA already, so the converter passes its source on. */
HRESULT IWICFormatConverter_Initialize_Proxy(wic *converter, wic *pISource, const GUID *dstFormat, int dither,
                                             void *pIPalette, double alphaThresholdPercent, int paletteTranslate)
{
    if (memcmp(dstFormat, &GUID_WICPixelFormat32bppBGRA, sizeof(GUID)))
        return WINCODEC_ERR_UNSUPPORTEDPIXELFORMAT;
    return wic_set_source(converter, pISource);
}

/* Only WICBitmapTransformRotate0 (0) and WICBitmapTransformFlipVertical (0x10) are done. */
HRESULT IWICBitmapFlipRotator_Initialize_Proxy(wic *rotator, wic *pISource, int options)
{
    if (options != 0 && options != 0x10)
        return E_NOTIMPL;
    rotator->flip_vertical = options == 0x10;
    return wic_set_source(rotator, pISource);
}

HRESULT IWICBitmapSource_GetSize_Proxy(wic *source, uint32_t *puiWidth, uint32_t *puiHeight)
{
    if (!source->pixels && !source->source)
        return WINCODEC_ERR_NOTINITIALIZED;
    *puiWidth = source->width;
    *puiHeight = source->height;
    return S_OK;
}

HRESULT IWICBitmapSource_CopyPixels_Proxy(wic *source, const int32_t *prc, uint32_t cbStride, uint32_t cbPixelsSize,
                                          unsigned char *pvPixels)
{
    if (!source->pixels && !source->source)
        return WINCODEC_ERR_NOTINITIALIZED;
    int64_t x = prc ? prc[0] : 0, y = prc ? prc[1] : 0, cx = prc ? prc[2] : source->width, cy = prc ? prc[3] : source->height;
    uint64_t row = (uint64_t)cx * 4;
    if (x < 0 || y < 0 || cx < 0 || cy < 0 || x + cx > source->width || y + cy > source->height || cbStride < row
        || (cy > 0 && (uint64_t)cbStride * (cy - 1) + row > cbPixelsSize))
        return E_INVALIDARG;
    for (int64_t i = 0; i < cy; i++)
        memcpy(pvPixels + (size_t)cbStride * i, wic_row(source, y + i) + x * 4, row);
    return S_OK;
}

/* ---------------- user32 and gdi32: the desktop ---------------- */

enum { BRUSH = 1, FONT };

typedef struct { int kind; int32_t width, height; uint16_t bit_count; } brush;
typedef struct { int kind; int height, weight; char face[32]; } font;
typedef struct { font *font; int text_color, background_color; } dc;
typedef int (*window_proc)(void *hWnd, int Msg, intptr_t wParam, intptr_t lParam);

typedef struct window_class {
    struct window_class *next;
    char *name;
    window_proc procedure;
    brush *background;
} window_class;

typedef struct { window_class *window_class; } window;

/* WNDCLASSEXW as the starter lays it out. */
typedef struct {
    uint32_t cbSize, style;
    window_proc lpfnWndProc;
    int cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor;
    brush *hbrBackground;
    const WCHAR *lpszMenuName, *lpszClassName;
    void *hIconSm;
} WNDCLASSEXW;

typedef struct { int32_t left, top, right, bottom; } RECT;

static window_class *classes;
static uint16_t next_atom = 0xC000;

uint16_t RegisterClassExW(const WNDCLASSEXW *lpWndClass)
{
    if (!lpWndClass || lpWndClass->cbSize != sizeof(WNDCLASSEXW))
        return 0;
    char *name = utf8(lpWndClass->lpszClassName, -1);
    for (window_class *c = classes; name && c; c = c->next)
        if (strcmp(c->name, name) == 0) {
            free(name);
            return 0;
        }
    window_class *c = name ? malloc(sizeof *c) : NULL;
    if (!c) {
        free(name);
        return 0;
    }
    *c = (window_class){classes, name, lpWndClass->lpfnWndProc, lpWndClass->hbrBackground};
    classes = c;
    return next_atom++;
}

window *CreateWindowExW(uint32_t dwExStyle, const WCHAR *lpClassName, const WCHAR *lpWindowName, uint32_t dwStyle,
                        int x, int y, int nWidth, int nHeight, void *hWndParent, void *hMenu, void *hInstance,
                        void *lpParam)
{
    char *name = utf8(lpClassName, -1);
    window_class *c = classes;
    while (name && c && strcmp(c->name, name) != 0)
        c = c->next;
    free(name);
    window *w = c ? malloc(sizeof *w) : NULL;
    if (!w)
        return NULL;
    w->window_class = c;
    fprintf(stderr, "win32: window \"%s\" created at %d,%d, %dx%d\n", c->name, x, y, nWidth, nHeight);
    return w;
}

int DestroyWindow(window *hWnd)
{
    if (!hWnd)
        return 0;
    fprintf(stderr, "win32: window \"%s\" destroyed\n", hWnd->window_class->name);
    free(hWnd);
    return 1;
}

/* With RDW_UPDATENOW the window procedure gets WM_PAINT at once. */
int RedrawWindow(window *hWnd, const RECT *lprcUpdate, void *hrgnUpdate, uint32_t flags)
{
    if (!hWnd)
        return 0;
    if (flags & 0x0100)
        hWnd->window_class->procedure(hWnd, 0x000F, 0, 0);
    return 1;
}

/* On WM_PAINT the class brush paints the background. */
int DefWindowProcW(window *hWnd, int Msg, intptr_t wParam, intptr_t lParam)
{
    brush *b = hWnd->window_class->background;
    if (Msg == 0x000F && b)
        fprintf(stderr, "win32: background of \"%s\" painted with a DIB brush of %dx%d, %u bits\n",
                hWnd->window_class->name, b->width, b->height, b->bit_count);
    return 0;
}

void *LoadCursorW(void *hInstance, const WCHAR *lpCursorName)
{
    static int cursor;
    return &cursor;
}

/* A 1920 x 1080 screen. */
int GetSystemMetrics(int nIndex) { return nIndex == 0 ? 1920 : nIndex == 1 ? 1080 : 0; }

dc *GetDC(void *hWnd)
{
    return calloc(1, sizeof(dc));
}

int ReleaseDC(void *hWnd, dc *hDC)
{
    free(hDC);
    return 1;
}

int DrawTextW(dc *hdc, const WCHAR *lpStr, int nCount, RECT *lpRect, int wFormat)
{
    char *text = utf8(lpStr, nCount);
    font *f = hdc->font;
    fprintf(stderr, "win32: text \"%s\" drawn in %d,%d,%d,%d with %s %d weight %d, colour %06x on %06x\n", text,
            lpRect->left, lpRect->top, lpRect->right, lpRect->bottom, f ? f->face : "the system font",
            f ? f->height : 16, f ? f->weight : 400, hdc->text_color, hdc->background_color);
    free(text);
    return f ? f->height : 16;
}

/* The box is answered at once with IDOK. */
int MessageBoxW(void *hWnd, const WCHAR *text, const WCHAR *caption, uint32_t type)
{
    char *t = utf8(text, -1), *c = utf8(caption, -1);
    fprintf(stderr, "win32: message box \"%s\": %s\n", c, t);
    free(t);
    free(c);
    return 1;
}

font *CreateFontA(int nHeight, int nWidth, int nEscapement, int nOrientation, int fnWeight, uint32_t fdwItalic,
                  uint32_t fdwUnderline, uint32_t fdwStrikeOut, uint32_t fdwCharSet, uint32_t fdwOutputPrecision,
                  uint32_t fdwClipPrecision, uint32_t fdwQuality, uint32_t fdwPitchAndFamily, const char *lpszFace)
{
    font *f = calloc(1, sizeof *f);
    if (f) {
        *f = (font){FONT, nHeight, fnWeight};
        snprintf(f->face, sizeof f->face, "%s", lpszFace ? lpszFace : "");
    }
    return f;
}

/* Selecting a font returns the one it replaces. */
void *SelectObject(dc *hdc, font *hgdiobj)
{
    if (!hdc || !hgdiobj || hgdiobj->kind != FONT)
        return NULL;
    font *previous = hdc->font;
    hdc->font = hgdiobj;
    return previous;
}

int SetTextColor(dc *hdc, int crColor)
{
    int previous = hdc->text_color;
    hdc->text_color = crColor;
    return previous;
}

int SetBkColor(dc *hdc, int crColor)
{
    int previous = hdc->background_color;
    hdc->background_color = crColor;
    return previous;
}

int DeleteObject(void *hGdiObject)
{
    free(hGdiObject);
    return hGdiObject != NULL;
}

/* The block starts with the DIB's BITMAPINFOHEADER. */
brush *CreateDIBPatternBrush(void *hPackedDIB, uint32_t wUsage)
{
    const unsigned char *header = GlobalLock(hPackedDIB);
    brush *b = header ? calloc(1, sizeof *b) : NULL;
    if (b)
        *b = (brush){BRUSH, (int32_t)u32(header + 4), (int32_t)u32(header + 8), u16(header + 14)};
    return b;
}
