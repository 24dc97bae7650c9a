/* Replacement, for Mono on Linux, of the Windows kernel32 calls the launcher makes:
 * GetPrivateProfileString and WritePrivateProfileString (IniFile) and SetThreadExecutionState
 * (ScreenSaverDisabler). The build compiles it into libkernel32.so beside Launcher.exe, which Mono
 * loads for DllImport("kernel32"). Strings come as UTF-16, as Mono passes them for CharSet.Unicode;
 * ini files are read and written as UTF-8 text, names matched without regard to case. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar16;

/* UTF-16 to a new UTF-8 string; NULL stays NULL */
static char *to_utf8(const wchar16 *s)
{
    size_t n = 0, o = 0;
    if (!s)
        return NULL;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[o++] = c;
        } else if (c < 0x800) {
            out[o++] = 0xC0 | c >> 6;
            out[o++] = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            out[o++] = 0xE0 | c >> 12;
            out[o++] = 0x80 | (c >> 6 & 0x3F);
            out[o++] = 0x80 | (c & 0x3F);
        } else {
            out[o++] = 0xF0 | c >> 18;
            out[o++] = 0x80 | (c >> 12 & 0x3F);
            out[o++] = 0x80 | (c >> 6 & 0x3F);
            out[o++] = 0x80 | (c & 0x3F);
        }
    }
    out[o] = 0;
    return out;
}

/* UTF-8 into a UTF-16 buffer of size units, NUL-terminated; returns the units written */
static int from_utf8(const char *s, wchar16 *out, int size)
{
    const unsigned char *p = (const unsigned char *)s;
    int o = 0;
    if (size <= 0)
        return 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 > size - 1)
                break;
            out[o++] = 0xD800 + ((c - 0x10000) >> 10);
            out[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (o + 1 > size - 1)
                break;
            out[o++] = c;
        }
    }
    out[o] = 0;
    return o;
}

/* the file's lines, without their line ends */
typedef struct {
    char **line;
    int count;
    const char *eol;
} ini_t;

static void ini_load(ini_t *ini, const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text = NULL;
    long len = 0;
    ini->line = NULL;
    ini->count = 0;
    ini->eol = "\r\n";
    if (f) {
        fseek(f, 0, SEEK_END);
        len = ftell(f);
        fseek(f, 0, SEEK_SET);
        text = malloc(len + 1);
        len = fread(text, 1, len, f);
        fclose(f);
        text[len] = 0;
        if (len && !strstr(text, "\r\n"))
            ini->eol = "\n";
    }
    for (char *p = text; p && *p;) {
        char *end = strchr(p, '\n');
        size_t n = end ? (size_t)(end - p) : strlen(p);
        char *l = malloc(n + 1);
        memcpy(l, p, n);
        l[n] = 0;
        if (n && l[n - 1] == '\r')
            l[n - 1] = 0;
        ini->line = realloc(ini->line, sizeof(char *) * (ini->count + 1));
        ini->line[ini->count++] = l;
        p = end ? end + 1 : p + n;
    }
    free(text);
}

static int ini_save(ini_t *ini, const char *path)
{
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    for (int i = 0; i < ini->count; i++)
        fprintf(f, "%s%s", ini->line[i], ini->eol);
    fclose(f);
    return 1;
}

static void ini_free(ini_t *ini)
{
    for (int i = 0; i < ini->count; i++)
        free(ini->line[i]);
    free(ini->line);
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t')
        s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t'))
        *--e = 0;
    return s;
}

/* whether line is the header of section name */
static int is_section(const char *line, const char *name)
{
    char buf[1024];
    snprintf(buf, sizeof buf, "%s", line);
    char *s = trim(buf);
    size_t n = strlen(s);
    if (n < 2 || s[0] != '[' || s[n - 1] != ']')
        return 0;
    s[n - 1] = 0;
    return name == NULL || strcasecmp(trim(s + 1), name) == 0;
}

/* the value of line when it sets key, else NULL (points into buf) */
static char *key_value(const char *line, const char *key, char *buf, size_t size)
{
    snprintf(buf, size, "%s", line);
    char *eq = strchr(buf, '=');
    if (!eq)
        return NULL;
    *eq = 0;
    return strcasecmp(trim(buf), key) == 0 ? trim(eq + 1) : NULL;
}

/* the line of section's header (-1 when missing) and the line after its last entry */
static int find_section(ini_t *ini, const char *section, int *end)
{
    int start = -1;
    for (int i = 0; i < ini->count; i++) {
        if (start < 0 && is_section(ini->line[i], section)) {
            start = i;
        } else if (start >= 0 && is_section(ini->line[i], NULL)) {
            break;
        }
        if (start >= 0 && ini->line[i][strspn(ini->line[i], " \t")])
            *end = i + 1;
    }
    return start;
}

int GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *def,
                            wchar16 *ret, int size, const wchar16 *path)
{
    char *s = to_utf8(section), *k = to_utf8(key), *d = to_utf8(def), *p = to_utf8(path);
    char buf[4096];
    const char *value = d ? d : "";
    ini_t ini;
    int end = 0, n;
    ini_load(&ini, p);
    if (s && k) {
        int start = find_section(&ini, s, &end);
        for (int i = start + 1; start >= 0 && i < end; i++) {
            char *v = key_value(ini.line[i], k, buf, sizeof buf);
            if (v) {
                value = v;
                break;
            }
        }
    }
    n = from_utf8(value, ret, size);
    ini_free(&ini);
    free(s), free(k), free(d), free(p);
    return n;
}

long WritePrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *value,
                               const wchar16 *path)
{
    char *s = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value), *p = to_utf8(path);
    char buf[4096];
    ini_t ini;
    int end = 0, done = 0;
    long ok = 0;
    if (s) {
        ini_load(&ini, p);
        int start = find_section(&ini, s, &end);
        if (start < 0 && k && v) {
            char *header = malloc(strlen(s) + 3);
            sprintf(header, "[%s]", s);
            ini.line = realloc(ini.line, sizeof(char *) * (ini.count + 1));
            ini.line[ini.count++] = header;
            start = ini.count - 1;
            end = ini.count;
        }
        if (start >= 0 && !k) { /* no key: the section goes */
            for (int i = start; i < end; i++)
                free(ini.line[i]);
            memmove(ini.line + start, ini.line + end, sizeof(char *) * (ini.count - end));
            ini.count -= end - start;
            done = 1;
        }
        for (int i = start + 1; !done && start >= 0 && i < end; i++) {
            if (!key_value(ini.line[i], k, buf, sizeof buf))
                continue;
            free(ini.line[i]);
            if (v) { /* the value is replaced */
                ini.line[i] = malloc(strlen(k) + strlen(v) + 2);
                sprintf(ini.line[i], "%s=%s", k, v);
            } else { /* no value: the key goes */
                memmove(ini.line + i, ini.line + i + 1, sizeof(char *) * (ini.count - i - 1));
                ini.count--;
            }
            done = 1;
        }
        if (!done && start >= 0 && v) { /* a new key at the end of its section */
            ini.line = realloc(ini.line, sizeof(char *) * (ini.count + 1));
            memmove(ini.line + end + 1, ini.line + end, sizeof(char *) * (ini.count - end));
            ini.line[end] = malloc(strlen(k) + strlen(v) + 2);
            sprintf(ini.line[end], "%s=%s", k, v);
            ini.count++;
        }
        ok = ini_save(&ini, p);
        ini_free(&ini);
    }
    free(s), free(k), free(v), free(p);
    return ok;
}

/* no power manager to tell here: the state is kept and the previous one returned */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    static uint32_t state = 0x80000000u;
    uint32_t previous = state;
    state = flags;
    return previous;
}
