/* Stand-in for Windows' wininet.dll: the per-connection proxy options (InternetSetOption /
 * InternetQueryOption with INTERNET_OPTION_PER_CONNECTION_OPTION) that LegacyProxySetting uses.
 * The LAN connection's options live in a small text file (QUARIREL_WININET_FILE, default
 * $HOME/.config/quarirel-wininet.txt), so a later run sees them as the real system setting
 * persists. Returned strings are malloc'd UTF-16; the kernel32 stand-in's GlobalFree frees them. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { DWORD dwOption; union { DWORD dwValue; WCHAR *pszValue; struct { DWORD lo, hi; } ftValue; } Value; } PER_CONN_OPTION;
typedef struct { DWORD dwSize; WCHAR *pszConnection; DWORD dwOptionCount; DWORD dwOptionError; PER_CONN_OPTION *pOptions; } PER_CONN_OPTION_LIST;

enum { OPTION_REFRESH = 37, OPTION_SETTINGS_CHANGED = 39, OPTION_PER_CONNECTION = 75 };
enum { CONN_FLAGS = 1, CONN_SERVER = 2, CONN_BYPASS = 3, CONN_PAC = 4, CONN_FLAGS_UI = 10 };
enum { ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_INTERNET_INVALID_OPTION = 12009 };
static const char *Keys[] = { "server", "bypass", "pac" };

/* flags plus the three strings (UTF-8, NULL when unset). Windows starts with PROXY_TYPE_DIRECT. */
typedef struct { DWORD flags; char *text[3]; } State;

static const char *StatePath(char *buffer, size_t size)
{
    const char *path = getenv("QUARIREL_WININET_FILE"), *home = getenv("HOME");
    if (path && *path) return path;
    snprintf(buffer, size, "%s/.config", home ? home : ".");
    mkdir(buffer, 0700);
    snprintf(buffer, size, "%s/.config/quarirel-wininet.txt", home ? home : ".");
    return buffer;
}

/* One "key=value" a line; a backslash escapes a newline (\n) or itself in a value. */
static void Load(State *state)
{
    char path[4096], line[65536];
    memset(state, 0, sizeof *state);
    state->flags = 1;
    FILE *file = fopen(StatePath(path, sizeof path), "r");
    if (!file) return;
    while (fgets(line, sizeof line, file))
    {
        line[strcspn(line, "\n")] = 0;
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        char *out = value;
        for (char *in = value; *in; in++) *out++ = *in == '\\' && in[1] ? (*++in == 'n' ? '\n' : *in) : *in;
        *out = 0;
        if (!strcmp(line, "flags")) state->flags = (DWORD)strtoul(value, NULL, 10);
        for (int i = 0; i < 3; i++) if (!strcmp(line, Keys[i]) && *value) state->text[i] = strdup(value);
    }
    fclose(file);
}

static int Save(const State *state)
{
    char buffer[4096], temporary[4200];
    const char *path = StatePath(buffer, sizeof buffer);
    snprintf(temporary, sizeof temporary, "%s.%d.tmp", path, (int)getpid());
    FILE *file = fopen(temporary, "w");
    if (!file) return 0;
    fprintf(file, "flags=%u\n", state->flags);
    for (int i = 0; i < 3; i++)
    {
        fprintf(file, "%s=", Keys[i]);
        for (const char *c = state->text[i] ? state->text[i] : ""; *c; c++)
            if (*c == '\n') fputs("\\n", file); else { if (*c == '\\') fputc('\\', file); fputc(*c, file); }
        fputc('\n', file);
    }
    int ok = fclose(file) == 0 && rename(temporary, path) == 0;
    if (!ok) remove(temporary);
    return ok;
}

static void Release(State *state) { for (int i = 0; i < 3; i++) free(state->text[i]); }

/* UTF-16 (surrogate pairs included) to UTF-8; an empty string counts as unset, as in WinINet. */
static char *FromWide(const WCHAR *text)
{
    if (!text || !*text) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xF0 | c >> 18); *out++ = (char)(0x80 | (c >> 12 & 0x3F)); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
    return result;
}

static WCHAR *ToWide(const char *text)
{
    if (!text) return NULL;
    WCHAR *result = malloc((strlen(text) + 1) * sizeof(WCHAR)), *out = result;
    for (const unsigned char *in = (const unsigned char *)text; *in;)
    {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*in & 0xC0) == 0x80; more--) c = c << 6 | (*in++ & 0x3F);
        if (c >= 0x10000) { *out++ = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); *out++ = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else *out++ = (WCHAR)c;
    }
    *out = 0;
    return result;
}

static int Fail(int code) { errno = code; return 0; }

/* Checks the list header and each option number; on a bad option its index goes to dwOptionError. */
static int Valid(PER_CONN_OPTION_LIST *list)
{
    if (!list || list->dwSize != sizeof *list || (list->dwOptionCount && !list->pOptions)) return 0;
    for (DWORD i = 0; i < list->dwOptionCount; i++)
    {
        DWORD kind = list->pOptions[i].dwOption;
        if (kind != CONN_FLAGS && kind != CONN_FLAGS_UI && (kind < CONN_SERVER || kind > CONN_PAC)) { list->dwOptionError = i; return 0; }
    }
    return 1;
}

int InternetSetOption(void *handle, DWORD option, void *buffer, DWORD size)
{
    if (option == OPTION_REFRESH || option == OPTION_SETTINGS_CHANGED) return 1; /* the file is always current */
    if (option != OPTION_PER_CONNECTION) return Fail(ERROR_INTERNET_INVALID_OPTION);
    PER_CONN_OPTION_LIST *list = buffer;
    if (handle || size < sizeof *list || !Valid(list)) return Fail(ERROR_INVALID_PARAMETER);
    State state;
    Load(&state);
    for (DWORD i = 0; i < list->dwOptionCount; i++)
    {
        PER_CONN_OPTION *item = &list->pOptions[i];
        if (item->dwOption == CONN_FLAGS || item->dwOption == CONN_FLAGS_UI) state.flags = item->Value.dwValue;
        else { free(state.text[item->dwOption - 2]); state.text[item->dwOption - 2] = FromWide(item->Value.pszValue); }
    }
    int ok = Save(&state);
    Release(&state);
    return ok ? 1 : Fail(EIO);
}

int InternetQueryOption(void *handle, DWORD option, void *buffer, DWORD *size)
{
    if (option != OPTION_PER_CONNECTION) return Fail(ERROR_INTERNET_INVALID_OPTION);
    PER_CONN_OPTION_LIST *list = buffer;
    if (!size) return Fail(ERROR_INVALID_PARAMETER);
    if (!list || *size < sizeof *list) { *size = sizeof *list; return Fail(ERROR_INSUFFICIENT_BUFFER); }
    if (handle || !Valid(list)) return Fail(ERROR_INVALID_PARAMETER);
    State state;
    Load(&state);
    for (DWORD i = 0; i < list->dwOptionCount; i++)
    {
        PER_CONN_OPTION *item = &list->pOptions[i];
        if (item->dwOption == CONN_FLAGS || item->dwOption == CONN_FLAGS_UI) item->Value.dwValue = state.flags;
        else item->Value.pszValue = ToWide(state.text[item->dwOption - 2]);
    }
    Release(&state);
    *size = sizeof *list;
    return 1;
}
