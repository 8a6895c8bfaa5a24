/*
 * Stand-in for the Windows print spooler API (winspool.drv) on a machine that has CUPS instead.
 * It is not part of the product: SpoolApi (src/SpoolApi.cs) P/Invokes "winspool.drv", and under
 * Mono that name loads this library (libwinspool.drv.so beside Printer.exe). It exports exactly the
 * functions SpoolApi imports -- OpenPrinterW, ClosePrinter, EnumJobsW (level 1), GetPrinterW
 * (level 2) and SetJobW (cancel / delete) -- with the Windows x64 structure layouts and UTF-16
 * strings, and does the real work against the local CUPS server through libcups: the queue's
 * active jobs (cupsGetJobs2), the queue's state and state reasons as PRINTER_STATUS_* bits (a
 * stopped queue is offline, "paused" is PRINTER_STATUS_PAUSED), and job cancel (cupsCancelJob2).
 * Errors are reported as Windows error codes through errno (Marshal.GetLastWin32Error).
 * Built by src/Printer.csproj: gcc -shared -fPIC winspool.c -lcups -o libwinspool.drv.so
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    DWORD Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1W;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

_Static_assert(sizeof(JOB_INFO_1W) == 96, "JOB_INFO_1W must match Windows x64");
_Static_assert(sizeof(PRINTER_INFO_2W) == 136, "PRINTER_INFO_2W must match Windows x64");

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_ACCESS_DENIED 5

#define JOB_CONTROL_CANCEL 3
#define JOB_CONTROL_DELETE 5
#define PRINTER_ATTRIBUTE_LOCAL 0x40

#define HANDLE_MAGIC 0x57535031u

typedef struct { uint32_t magic; char name[256]; } PrinterHandle;

static BOOL fail(int code) { errno = code; return 0; }

static PrinterHandle *handle_of(void *h)
{
    PrinterHandle *p = (PrinterHandle *)h;
    return (p != NULL && p->magic == HANDLE_MAGIC) ? p : NULL;
}

/* ---- UTF-8 <-> UTF-16 ---- */

static size_t utf16_units(const char *s)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (p && *p) {
        if (*p < 0x80) p += 1;
        else if ((*p & 0xE0) == 0xC0) p += 2;
        else if ((*p & 0xF0) == 0xE0) p += 3;
        else { p += 4; n++; }           /* outside the BMP: a surrogate pair */
        n++;
    }
    return n;
}

/* Writes s as UTF-16 with a terminating 0 at dst; returns the number of units written. */
static size_t to_utf16(const char *s, WCHAR *dst)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (p && *p) {
        uint32_t c;
        if (*p < 0x80) c = *p++;
        else if ((*p & 0xE0) == 0xC0) { c = (uint32_t)(p[0] & 0x1F) << 6 | (p[1] & 0x3F); p += 2; }
        else if ((*p & 0xF0) == 0xE0) { c = (uint32_t)(p[0] & 0x0F) << 12 | (uint32_t)(p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else { c = (uint32_t)(p[0] & 0x07) << 18 | (uint32_t)(p[1] & 0x3F) << 12 | (uint32_t)(p[2] & 0x3F) << 6 | (p[3] & 0x3F); p += 4; }
        if (c >= 0x10000) { c -= 0x10000; dst[n++] = (WCHAR)(0xD800 | (c >> 10)); dst[n++] = (WCHAR)(0xDC00 | (c & 0x3FF)); }
        else dst[n++] = (WCHAR)c;
    }
    dst[n] = 0;
    return n;
}

/* Converts a UTF-16 string to UTF-8 into out (size cap); false when it does not fit. */
static int from_utf16(const WCHAR *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (n + 5 > cap) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return 1;
}

/* Strings are packed at the end of the caller's buffer, below the fixed structures, as Windows does. */
typedef struct { unsigned char *base; size_t top; } Packer;

static WCHAR *pack(Packer *pk, const char *s)
{
    if (s == NULL) return NULL;
    size_t units = utf16_units(s) + 1;
    pk->top -= units * sizeof(WCHAR);
    pk->top &= ~(size_t)1;
    WCHAR *dst = (WCHAR *)(pk->base + pk->top);
    to_utf16(s, dst);
    return dst;
}

static size_t wbytes(const char *s) { return s == NULL ? 0 : (utf16_units(s) + 1) * sizeof(WCHAR); }

/* ---- CUPS queries ---- */

/* Get-Printer-Attributes for one queue; NULL when the queue does not exist or CUPS cannot be reached. */
static ipp_t *printer_attrs(const char *name)
{
    static const char *const want[] = { "printer-state", "printer-state-reasons", "printer-info",
        "printer-location", "device-uri", "printer-make-and-model", "queued-job-count" };
    char uri[HTTP_MAX_URI];
    httpAssembleURIf(HTTP_URI_CODING_ALL, uri, sizeof(uri), "ipp", NULL, "localhost", ippPort(), "/printers/%s", name);
    ipp_t *req = ippNewRequest(IPP_OP_GET_PRINTER_ATTRIBUTES);
    ippAddString(req, IPP_TAG_OPERATION, IPP_TAG_URI, "printer-uri", NULL, uri);
    ippAddStrings(req, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "requested-attributes",
                  (int)(sizeof(want) / sizeof(want[0])), NULL, want);
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, req, "/");
    if (resp != NULL && ippGetStatusCode(resp) > IPP_STATUS_OK_CONFLICTING) { ippDelete(resp); resp = NULL; }
    return resp;
}

static const char *attr_text(ipp_t *resp, const char *name)
{
    ipp_attribute_t *a = ippFindAttribute(resp, name, IPP_TAG_ZERO);
    return a == NULL ? NULL : ippGetString(a, 0, NULL);
}

/* printer-state-reasons keyword (without -report/-warning/-error) -> PRINTER_STATUS_* bit. */
static const struct { const char *reason; DWORD bit; } reason_bits[] = {
    { "paused", 0x1 },              /* PRINTER_STATUS_PAUSED */
    { "media-jam", 0x8 },           /* PAPER_JAM */
    { "media-empty", 0x10 },        /* PAPER_OUT */
    { "media-needed", 0x40 },       /* PAPER_PROBLEM */
    { "offline", 0x80 },            /* OFFLINE */
    { "shutdown", 0x80 },
    { "output-area-full", 0x800 },  /* OUTPUT_BIN_FULL */
    { "toner-low", 0x20000 },       /* TONER_LOW */
    { "marker-supply-low", 0x20000 },
    { "toner-empty", 0x40000 },     /* NO_TONER */
    { "marker-supply-empty", 0x40000 },
    { "spool-area-full", 0x200000 },/* OUT_OF_MEMORY */
    { "door-open", 0x400000 },      /* DOOR_OPEN */
    { "cover-open", 0x400000 },
    { "interlock-open", 0x400000 },
};

static DWORD status_bits(ipp_t *resp)
{
    DWORD bits = 0;
    ipp_attribute_t *st = ippFindAttribute(resp, "printer-state", IPP_TAG_ENUM);
    int state = st == NULL ? IPP_PSTATE_IDLE : ippGetInteger(st, 0);
    ipp_attribute_t *rs = ippFindAttribute(resp, "printer-state-reasons", IPP_TAG_KEYWORD);
    for (int i = 0; rs != NULL && i < ippGetCount(rs); i++) {
        char kw[128];
        strncpy(kw, ippGetString(rs, i, NULL), sizeof(kw) - 1);
        kw[sizeof(kw) - 1] = 0;
        size_t len = strlen(kw);
        int is_error = len > 6 && strcmp(kw + len - 6, "-error") == 0;
        char *dash;
        if (is_error || (len > 8 && strcmp(kw + len - 8, "-warning") == 0) || (len > 7 && strcmp(kw + len - 7, "-report") == 0))
            if ((dash = strrchr(kw, '-')) != NULL) *dash = 0;
        DWORD found = 0;
        for (size_t k = 0; k < sizeof(reason_bits) / sizeof(reason_bits[0]); k++)
            if (strcmp(kw, reason_bits[k].reason) == 0) found = reason_bits[k].bit;
        bits |= found ? found : (is_error ? 0x2 : 0);   /* an unlisted "...-error" is PRINTER_STATUS_ERROR */
    }
    if (state == IPP_PSTATE_STOPPED) {
        bits |= 0x80;                                    /* a stopped queue prints nothing: offline */
        if ((bits & ~(0x80u | 0x20000u)) == 0) bits |= 0x2;   /* stopped with no fault named: error */
    }
    else if (state == IPP_PSTATE_PROCESSING) bits |= 0x400;   /* PRINTER_STATUS_PRINTING */
    return bits;
}

static DWORD job_status(ipp_jstate_t s)
{
    switch (s) {
        case IPP_JSTATE_HELD: return 0x1;                 /* JOB_STATUS_PAUSED */
        case IPP_JSTATE_PROCESSING: return 0x10;          /* PRINTING */
        case IPP_JSTATE_STOPPED: return 0x2;              /* ERROR */
        case IPP_JSTATE_CANCELED: return 0x100;           /* DELETED */
        case IPP_JSTATE_ABORTED: return 0x2;
        case IPP_JSTATE_COMPLETED: return 0x80 | 0x1000;  /* PRINTED | COMPLETE */
        default: return 0;                                /* pending: waiting in the queue */
    }
}

/* ---- exported API ---- */

BOOL OpenPrinterW(const WCHAR *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    if (phPrinter == NULL) return fail(ERROR_INVALID_PARAMETER);
    *phPrinter = NULL;
    char name[256];
    if (pPrinterName == NULL || !from_utf16(pPrinterName, name, sizeof(name)) || name[0] == 0)
        return fail(ERROR_INVALID_PRINTER_NAME);
    ipp_t *resp = printer_attrs(name);
    if (resp == NULL) return fail(ERROR_INVALID_PRINTER_NAME);
    ippDelete(resp);
    PrinterHandle *h = calloc(1, sizeof(PrinterHandle));
    if (h == NULL) return fail(ENOMEM);
    h->magic = HANDLE_MAGIC;
    strcpy(h->name, name);
    *phPrinter = h;
    return 1;
}

BOOL ClosePrinter(void *hPrinter)
{
    PrinterHandle *h = handle_of(hPrinter);
    if (h == NULL) return fail(ERROR_INVALID_HANDLE);
    h->magic = 0;
    free(h);
    return 1;
}

BOOL EnumJobsW(void *hPrinter, DWORD FirstJob, DWORD NoJobs, DWORD Level, unsigned char *pJob, DWORD cbBuf,
               DWORD *pcbNeeded, DWORD *pcReturned)
{
    PrinterHandle *h = handle_of(hPrinter);
    if (h == NULL) return fail(ERROR_INVALID_HANDLE);
    if (Level != 1) return fail(ERROR_INVALID_LEVEL);
    if (pcbNeeded == NULL || pcReturned == NULL) return fail(ERROR_INVALID_PARAMETER);
    *pcbNeeded = 0;
    *pcReturned = 0;

    cups_job_t *jobs = NULL;
    int total = cupsGetJobs2(CUPS_HTTP_DEFAULT, &jobs, h->name, 0, CUPS_WHICHJOBS_ACTIVE);
    if (total < 0) return fail(ERROR_INVALID_HANDLE);
    char machine[300] = "\\\\";
    gethostname(machine + 2, sizeof(machine) - 3);
    machine[sizeof(machine) - 1] = 0;

    int first = FirstJob > (DWORD)total ? total : (int)FirstJob;
    int count = total - first;
    if ((DWORD)count > NoJobs) count = (int)NoJobs;

    size_t need = (size_t)count * sizeof(JOB_INFO_1W);
    for (int i = first; i < first + count; i++)
        need += wbytes(h->name) + wbytes(machine) + wbytes(jobs[i].user) + wbytes(jobs[i].title) + wbytes(jobs[i].format);
    *pcbNeeded = (DWORD)need;
    if (pJob == NULL || cbBuf < need) {
        cupsFreeJobs(total, jobs);
        return count == 0 ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
    }

    Packer pk = { pJob, need };
    JOB_INFO_1W *out = (JOB_INFO_1W *)pJob;
    for (int i = 0; i < count; i++) {
        cups_job_t *j = &jobs[first + i];
        JOB_INFO_1W *o = &out[i];
        memset(o, 0, sizeof(*o));
        o->JobId = (DWORD)j->id;
        o->pPrinterName = pack(&pk, h->name);
        o->pMachineName = pack(&pk, machine);
        o->pUserName = pack(&pk, j->user);
        o->pDocument = pack(&pk, j->title);
        o->pDatatype = pack(&pk, j->format);
        o->Status = job_status(j->state);
        o->Priority = (DWORD)j->priority;
        o->Position = (DWORD)(first + i + 1);
        o->TotalPages = 0;               /* CUPS does not count a job's pages until it is filtered */
        struct tm tm;
        time_t t = j->creation_time;
        gmtime_r(&t, &tm);               /* Windows gives Submitted in UTC */
        o->Submitted.wYear = (uint16_t)(tm.tm_year + 1900);
        o->Submitted.wMonth = (uint16_t)(tm.tm_mon + 1);
        o->Submitted.wDayOfWeek = (uint16_t)tm.tm_wday;
        o->Submitted.wDay = (uint16_t)tm.tm_mday;
        o->Submitted.wHour = (uint16_t)tm.tm_hour;
        o->Submitted.wMinute = (uint16_t)tm.tm_min;
        o->Submitted.wSecond = (uint16_t)tm.tm_sec;
    }
    *pcReturned = (DWORD)count;
    cupsFreeJobs(total, jobs);
    return 1;
}

BOOL GetPrinterW(void *hPrinter, DWORD Level, unsigned char *pPrinter, DWORD cbBuf, DWORD *pcbNeeded)
{
    PrinterHandle *h = handle_of(hPrinter);
    if (h == NULL) return fail(ERROR_INVALID_HANDLE);
    if (Level != 2) return fail(ERROR_INVALID_LEVEL);
    if (pcbNeeded == NULL) return fail(ERROR_INVALID_PARAMETER);
    ipp_t *resp = printer_attrs(h->name);
    if (resp == NULL) return fail(ERROR_INVALID_PRINTER_NAME);

    const char *port = attr_text(resp, "device-uri"), *driver = attr_text(resp, "printer-make-and-model");
    const char *comment = attr_text(resp, "printer-info"), *location = attr_text(resp, "printer-location");
    size_t need = sizeof(PRINTER_INFO_2W) + wbytes(h->name) + wbytes(port) + wbytes(driver)
                  + wbytes(comment) + wbytes(location);
    *pcbNeeded = (DWORD)need;
    if (pPrinter == NULL || cbBuf < need) { ippDelete(resp); return fail(ERROR_INSUFFICIENT_BUFFER); }

    Packer pk = { pPrinter, need };
    PRINTER_INFO_2W *o = (PRINTER_INFO_2W *)pPrinter;
    memset(o, 0, sizeof(*o));
    o->pPrinterName = pack(&pk, h->name);
    o->pPortName = pack(&pk, port);
    o->pDriverName = pack(&pk, driver);
    o->pComment = pack(&pk, comment);
    o->pLocation = pack(&pk, location);
    o->Attributes = PRINTER_ATTRIBUTE_LOCAL;
    o->Priority = 1;
    o->Status = status_bits(resp);
    ipp_attribute_t *q = ippFindAttribute(resp, "queued-job-count", IPP_TAG_INTEGER);
    o->cJobs = q == NULL ? 0 : (DWORD)ippGetInteger(q, 0);
    ippDelete(resp);
    return 1;
}

BOOL SetJobW(void *hPrinter, DWORD JobId, DWORD Level, unsigned char *pJob, DWORD Command)
{
    (void)pJob;
    PrinterHandle *h = handle_of(hPrinter);
    if (h == NULL) return fail(ERROR_INVALID_HANDLE);
    if (Level != 0) return fail(ERROR_INVALID_LEVEL);
    if (Command != JOB_CONTROL_CANCEL && Command != JOB_CONTROL_DELETE) return fail(ERROR_NOT_SUPPORTED);
    if (cupsCancelJob2(CUPS_HTTP_DEFAULT, h->name, (int)JobId, 0) == IPP_STATUS_OK) return 1;
    ipp_status_t st = cupsLastError();
    return fail(st == IPP_STATUS_ERROR_FORBIDDEN || st == IPP_STATUS_ERROR_NOT_AUTHORIZED
                ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER);   /* unknown or finished job */
}
