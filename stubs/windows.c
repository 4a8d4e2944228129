/* Stand-in for the Windows DLLs that setup calls (user32.dll, kernel32.dll, msi.dll), built as
 * libwindows.so in builds on this machine and mapped by stubs/dllmap.config; a Windows build
 * ships neither. Only the functions the program calls are here.
 *
 * user32: there are no windows and no icons. kernel32: a process handle is its pid, and its image
 * is the executable of /proc/<pid>/exe.
 *
 * msi: a package is a text file of the messages an install sends, one a line:
 *   ProductCode <code>     the package's product code, as the Property table would hold it
 *   <kind> <text>          a message of that kind, sent to the handler and written to the log;
 *                          kind is one of the names in Kinds (their index is the INSTALLMESSAGE type)
 *   wait <ms>              a pause, as a real action takes time
 *   exit <code>            what MsiInstallProductW returns (0 without this line)
 * Lines starting with # and unknown kinds are skipped. Strings are UTF-16 both ways. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t wchar;

/* --- strings --- */

static char *to_utf8(const wchar *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
    return out;
}

static wchar *to_utf16(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    wchar *out = malloc((strlen(s) * 2 + 1) * sizeof(wchar)), *o = out;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) { *o++ = 0xD800 + ((c - 0x10000) >> 10); *o++ = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        else *o++ = c;
    }
    *o = 0;
    return out;
}

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }

/* --- user32 --- */

typedef int (*EnumWindowsProc)(void *hwnd, void *param);
int EnumWindows(EnumWindowsProc proc, void *param) { return 1; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { *pid = 0; return 0; }
int IsWindowVisible(void *hwnd) { return 0; }
int IsWindowEnabled(void *hwnd) { return 1; }
uint32_t PrivateExtractIcons(const wchar *file, int index, int cx, int cy, void **icons, int *ids, uint32_t count, uint32_t flags) { return 0; }
int DestroyIcon(void *icon) { return 1; }

/* --- kernel32 --- */

void *OpenProcess(uint32_t rights, int inherit, int pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

int QueryFullProcessImageNameW(void *process, int flags, wchar *name, int *size)
{
    char link[32], target[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)process);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n < 0) return 0;
    target[n] = 0;
    wchar *wide = to_utf16(target);
    int length = (int)wlen(wide), fits = length < *size;
    if (fits) { memcpy(name, wide, (length + 1) * sizeof(wchar)); *size = length; }
    free(wide);
    return fits;
}

int CloseHandle(void *handle) { return 1; }

/* --- msi --- */

typedef int (*InstallUiHandler)(void *context, uint32_t type, const wchar *message);
static const char *Kinds[] = { "fatalexit", "error", "warning", "user", "info", "filesinuse", "resolvesource",
    "outofdiskspace", "actionstart", "actiondata", "progress", "commondata" };
static InstallUiHandler handler;
static uint32_t handlerFilter, logMode;
static void *handlerContext;
static char *logPath;
static char installed[64][64];
static int installedCount;

int MsiSetInternalUI(int level, void **owner) { return 5; /* INSTALLUILEVEL_FULL, the default before */ }

InstallUiHandler MsiSetExternalUIW(InstallUiHandler newHandler, uint32_t filter, void *context)
{
    InstallUiHandler previous = handler;
    handler = newHandler;
    handlerFilter = filter;
    handlerContext = context;
    return previous;
}

uint32_t MsiEnableLogW(uint32_t mode, const wchar *file, uint32_t attributes)
{
    free(logPath);
    logPath = file ? to_utf8(file) : NULL;
    logMode = mode;
    return 0;
}

static void log_line(const char *text)
{
    FILE *log = logPath ? fopen(logPath, "a") : NULL;
    if (log) { fprintf(log, "MSI (stand-in): %s\n", text); fclose(log); }
}

/* The package's ProductCode, or an empty string when it names none; NULL when it can't be read. */
static char *product_code(const char *package, char *code, size_t size)
{
    FILE *file = fopen(package, "r");
    char line[1024];
    if (!file) return NULL;
    code[0] = 0;
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "ProductCode %63s", code) == 1) break;
    fclose(file);
    return code;
}

uint32_t MsiInstallProductW(const wchar *package, const wchar *commandLine)
{
    static const wchar none[1];
    char *path = to_utf8(package), *arguments = to_utf8(commandLine ? commandLine : none);
    char line[4096], code[64] = "";
    int result = 0, value;
    FILE *file = fopen(path, "r");
    snprintf(line, sizeof line, "installing %s %s", path, arguments);
    log_line(line);
    if (!file) { free(path); free(arguments); return 1619; /* ERROR_INSTALL_PACKAGE_OPEN_FAILED */ }
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *text = strchr(line, ' ');
        text = text ? text + 1 : line + strlen(line);
        if (sscanf(line, "ProductCode %63s", code) == 1) continue;
        if (sscanf(line, "exit %d", &value) == 1) result = value;
        else if (sscanf(line, "wait %d", &value) == 1) usleep(value * 1000);
        else for (uint32_t kind = 0; kind < sizeof Kinds / sizeof *Kinds; kind++) {
            if (strncmp(line, Kinds[kind], strlen(Kinds[kind])) != 0 || line[strlen(Kinds[kind])] != ' ') continue;
            if (logMode & 1u << kind) log_line(line);
            if (handler && handlerFilter & 1u << kind) {
                wchar *wide = to_utf16(text);
                handler(handlerContext, kind << 24, wide);
                free(wide);
            }
        }
    }
    fclose(file);
    if ((result == 0 || result == 3010) && code[0] && installedCount < 64)
        strcpy(installed[installedCount++], code);
    snprintf(line, sizeof line, "exit code %d", result);
    log_line(line);
    free(path);
    free(arguments);
    return result;
}

int MsiQueryProductStateW(const wchar *productCode)
{
    char *code = to_utf8(productCode);
    int state = -1; /* INSTALLSTATE_UNKNOWN */
    for (int i = 0; i < installedCount; i++)
        if (strcmp(installed[i], code) == 0) state = 5; /* INSTALLSTATE_DEFAULT */
    free(code);
    return state;
}

/* A database, view or record handle holds the ProductCode that it leads to. */
typedef struct { char code[64]; int fetched; } Handle;

uint32_t MsiOpenDatabaseW(const wchar *path, void *persist, Handle **database)
{
    char *file = to_utf8(path);
    Handle *h = calloc(1, sizeof *h);
    int ok = product_code(file, h->code, sizeof h->code) != NULL;
    free(file);
    if (!ok) { free(h); return 110; /* ERROR_OPEN_FAILED */ }
    *database = h;
    return 0;
}

uint32_t MsiDatabaseOpenViewW(Handle *database, const wchar *query, Handle **view)
{
    char *text = to_utf8(query);
    int known = strstr(text, "FROM `Property`") && strstr(text, "='ProductCode'");
    free(text);
    if (!known) return 1615; /* ERROR_BAD_QUERY_SYNTAX: only the ProductCode query is answered */
    *view = malloc(sizeof **view);
    **view = *database;
    return 0;
}

uint32_t MsiViewExecute(Handle *view, void *record) { view->fetched = 0; return 0; }

uint32_t MsiViewFetch(Handle *view, Handle **record)
{
    if (view->fetched || !view->code[0]) return 259; /* ERROR_NO_MORE_ITEMS */
    view->fetched = 1;
    *record = malloc(sizeof **record);
    **record = *view;
    return 0;
}

uint32_t MsiRecordGetStringW(Handle *record, uint32_t field, wchar *value, uint32_t *size)
{
    wchar *wide = to_utf16(record->code);
    uint32_t length = (uint32_t)wlen(wide), result = 0;
    if (field != 1) length = 0, wide[0] = 0;
    if (length >= *size) result = 234; /* ERROR_MORE_DATA */
    else memcpy(value, wide, (length + 1) * sizeof(wchar));
    *size = length;
    free(wide);
    return result;
}

uint32_t MsiCloseHandle(Handle *handle) { free(handle); return 0; }
