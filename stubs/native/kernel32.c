/* Stand-in for kernel32's GetPrivateProfileStringW and WritePrivateProfileStringW, which Mono on
   Linux lacks: built as libkernel32.so, it reads and writes real INI files. Strings come as UTF-16;
   section and key names match without regard to case, as on Windows. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wch;

static char *to8(const wch *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return s;
}

/* Copies at most size-1 UTF-16 units of s into out and ends it with a NUL; returns the count. */
static int to16(const char *s, wch *out, uint32_t size)
{
    const unsigned char *p = (const unsigned char *)s;
    uint32_t n = 0;
    if (size == 0) return 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            out[n++] = 0xD800 + ((c - 0x10000) >> 10);
            out[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (n + 1 > size - 1) break;
            out[n++] = c;
        }
    }
    out[n] = 0;
    return n;
}

typedef struct { char *buf; char **line; int count; } ini;

static void load(ini *f, const char *path)
{
    FILE *h = fopen(path, "rb");
    long len = 0;
    f->buf = NULL; f->line = NULL; f->count = 0;
    if (h) { fseek(h, 0, SEEK_END); len = ftell(h); fseek(h, 0, SEEK_SET); }
    f->buf = malloc(len + 1);
    if (h) { len = fread(f->buf, 1, len, h); fclose(h); }
    f->buf[len] = 0;
    f->line = malloc(sizeof(char *) * (len + 2));
    for (char *p = f->buf; *p; ) {
        char *e = strchr(p, '\n');
        if (e) *e = 0;
        size_t l = strlen(p);
        if (l && p[l - 1] == '\r') p[l - 1] = 0;
        f->line[f->count++] = p;
        if (!e) break;
        p = e + 1;
    }
}

/* Leading and trailing blanks cut off, in place. */
static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t')) *--e = 0;
    return s;
}

/* Whether line (already trimmed) opens the section named sec. */
static int is_section(const char *t, const char *sec)
{
    size_t l = strlen(t);
    if (t[0] != '[' || t[l - 1] != ']') return 0;
    char *in = strndup(t + 1, l - 2);
    int r = strcasecmp(trim(in), sec) == 0;
    free(in);
    return r;
}

/* The value when line (trimmed) sets key, else NULL. */
static char *key_value(char *t, const char *key)
{
    char *eq = strchr(t, '=');
    if (!eq) return NULL;
    *eq = 0;
    int hit = strcasecmp(trim(t), key) == 0;
    *eq = '=';
    return hit ? trim(eq + 1) : NULL;
}

/* Finds the section, the key's line in it, and the section's last non-blank line; -1 when absent. */
static void find(ini *f, const char *sec, const char *key, int *si, int *ki, int *last)
{
    int in = 0;
    *si = *ki = *last = -1;
    for (int i = 0; i < f->count; i++) {
        char *t = strdup(f->line[i]), *tt = trim(t);
        if (tt[0] == '[') { in = is_section(tt, sec) && *si < 0; if (in) *si = *last = i; }
        else if (in && tt[0]) { *last = i; if (*ki < 0 && key_value(tt, key)) *ki = i; }
        free(t);
    }
}

int GetPrivateProfileStringW(const wch *section, const wch *key, const wch *def, wch *ret, uint32_t size, const wch *file)
{
    char *s = to8(section), *k = to8(key), *p = to8(file), *out;
    ini f;
    int si, ki, last, n;
    load(&f, p);
    find(&f, s, k, &si, &ki, &last);
    if (ki >= 0) out = strdup(key_value(trim(f.line[ki]), k));
    else out = def ? to8(def) : strdup("");
    n = to16(out, ret, size);
    free(out); free(s); free(k); free(p); free(f.buf); free(f.line);
    return n;
}

int WritePrivateProfileStringW(const wch *section, const wch *key, const wch *value, const wch *file)
{
    char *s = to8(section), *k = to8(key), *v = to8(value), *p = to8(file);
    ini f;
    int si, ki, last, ok = 0;
    load(&f, p);
    find(&f, s, k, &si, &ki, &last);
    char *set = malloc(strlen(k) + strlen(v) + 2);
    sprintf(set, "%s=%s", k, v);
    FILE *h = fopen(p, "wb");
    if (h) {
        for (int i = 0; i < f.count; i++) {
            fprintf(h, "%s\r\n", i == ki ? set : f.line[i]);
            if (ki < 0 && i == last) fprintf(h, "%s\r\n", set);
        }
        if (si < 0) fprintf(h, "[%s]\r\n%s\r\n", s, set);
        ok = fclose(h) == 0;
    }
    free(set); free(s); free(k); free(v); free(p); free(f.buf); free(f.line);
    return ok;
}
