/* Stand-in for the Windows print spooler (winspool.drv): only the entry points that RawPrinter
   calls. A printer exists when its folder $WINSPOOL_DIR/<name>/ does (default /var/spool/winspool),
   and each RAW document is written there as one .prn file. stubs/install builds it to
   /usr/lib/libwinspool.drv.so, where Mono looks for winspool.drv. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804

typedef struct { char dir[4096]; FILE *document; } printer;
typedef struct { const uint16_t *name, *output_file, *datatype; } doc_info_1;

static unsigned jobs;

/* Windows passes UTF-16 strings; the folders are named in UTF-8. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 5 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, printer **handle, void *defaults)
{
    const char *root = getenv("WINSPOOL_DIR");
    char utf8[1024];
    struct stat info;
    printer *p = calloc(1, sizeof *p);
    to_utf8(name, utf8, sizeof utf8);
    snprintf(p->dir, sizeof p->dir, "%s/%s", root && *root ? root : "/var/spool/winspool", utf8);
    *handle = NULL;
    if (!*utf8 || strchr(utf8, '/') || stat(p->dir, &info) != 0 || !S_ISDIR(info.st_mode)) {
        free(p);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *handle = p;
    return 1;
}

uint32_t StartDocPrinterW(printer *p, uint32_t level, const doc_info_1 *info)
{
    char datatype[64], path[4200];
    to_utf8(info->datatype, datatype, sizeof datatype);
    if (level != 1 || p->document || (*datatype && strcasecmp(datatype, "RAW") != 0)) {
        errno = ERROR_INVALID_DATATYPE;
        return 0;
    }
    snprintf(path, sizeof path, "%s/%ld-%d-%u.prn", p->dir, (long)time(NULL), (int)getpid(), ++jobs);
    p->document = fopen(path, "wb");
    return p->document ? jobs : 0;
}

int WritePrinter(printer *p, const void *bytes, uint32_t count, uint32_t *written)
{
    *written = p->document ? (uint32_t)fwrite(bytes, 1, count, p->document) : 0;
    return p->document && *written == count;
}

int EndDocPrinter(printer *p)
{
    int closed = p->document && fclose(p->document) == 0;
    p->document = NULL;
    return closed;
}

int ClosePrinter(printer *p)
{
    if (p->document) fclose(p->document);
    free(p);
    return 1;
}
