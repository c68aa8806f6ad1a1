/*
 * Stand-in for the Windows profile (INI) functions of kernel32, for Mono on Linux, where
 * DllImport("kernel32") loads libkernel32.so. Only the two functions that NORDALIO.Config.INIEntity
 * imports: GetPrivateProfileString and WritePrivateProfileString. They read and write the real
 * file; strings arrive as UTF-8, section and key names match without regard to case, and '\' in
 * the file name is a path separator, as on Windows.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { long start, end, next; } line_t;

static char *load(const char *file, char *path, long *len)
{
    size_t i;
    for (i = 0; file[i] && i < 4095; i++)
        path[i] = file[i] == '\\' ? '/' : file[i];
    path[i] = 0;
    *len = 0;
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(*len + 1);
    *len = (long)fread(buf, 1, *len, f);
    fclose(f);
    return buf;
}

static int next_line(const char *buf, long len, long pos, line_t *l)
{
    if (pos >= len)
        return 0;
    long e = pos;
    while (e < len && buf[e] != '\n')
        e++;
    l->start = pos;
    l->next = e < len ? e + 1 : e;
    if (e > pos && buf[e - 1] == '\r')
        e--;
    l->end = e;
    return 1;
}

static void trim(const char *buf, long *s, long *e)
{
    while (*s < *e && isspace((unsigned char)buf[*s]))
        (*s)++;
    while (*e > *s && isspace((unsigned char)buf[*e - 1]))
        (*e)--;
}

static int same(const char *buf, long s, long e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - s) == n && strncasecmp(buf + s, name, n) == 0;
}

/* A section header gives 1 and its name in [*ns, *ne); a "key=value" line gives 2, the key in
   [*ns, *ne) and the value in [*vs, *ve); anything else gives 0. */
static int parse(const char *buf, const line_t *l, long *ns, long *ne, long *vs, long *ve)
{
    long s = l->start, e = l->end, c;
    trim(buf, &s, &e);
    if (s < e && buf[s] == '[') {
        for (c = s + 1; c < e && buf[c] != ']'; c++)
            ;
        *ns = s + 1;
        *ne = c;
        trim(buf, ns, ne);
        return 1;
    }
    if (s == e || buf[s] == ';')
        return 0;
    for (c = s; c < e && buf[c] != '='; c++)
        ;
    if (c == e)
        return 0;
    *ns = s;
    *ne = c;
    *vs = c + 1;
    *ve = e;
    trim(buf, ns, ne);
    trim(buf, vs, ve);
    return 2;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret,
                            int size, const char *file)
{
    char path[4096];
    long len, pos = 0, ns, ne, vs, ve, n = 0;
    int in = 0, kind;
    line_t l;
    if (size <= 0)
        return 0;
    if (!def)
        def = "";
    char *buf = load(file, path, &len);
    char *out = malloc(2 * len + strlen(def) + 2);
    const char *value = NULL;
    while (buf && next_line(buf, len, pos, &l)) {
        pos = l.next;
        kind = parse(buf, &l, &ns, &ne, &vs, &ve);
        if (kind == 1) {
            in = section && same(buf, ns, ne, section);
            if (!section) {
                memcpy(out + n, buf + ns, ne - ns);
                n += ne - ns;
                out[n++] = 0;
            }
        } else if (kind == 2 && in && !key) {
            memcpy(out + n, buf + ns, ne - ns);
            n += ne - ns;
            out[n++] = 0;
        } else if (kind == 2 && in && same(buf, ns, ne, key)) {
            value = buf + vs;
            n = ve - vs;
            break;
        }
    }
    if (section && key) {
        /* one value, or the default, cut to the buffer */
        if (!value) {
            value = def;
            n = (long)strlen(def);
        }
        if (n > size - 1)
            n = size - 1;
        memcpy(ret, value, n);
        ret[n] = 0;
    } else if (n + 1 <= size) {
        /* a list of names, each ended by a NUL and the list by one more */
        memcpy(ret, out, n);
        ret[n] = 0;
    } else {
        n = size >= 2 ? size - 2 : 0;
        memcpy(ret, out, n);
        ret[n] = 0;
        if (size >= 2)
            ret[n + 1] = 0;
    }
    free(out);
    free(buf);
    return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *file)
{
    char path[4096];
    long len, pos = 0, ns, ne, vs, ve, at = -1, rs = -1, re = -1;
    int in = 0, kind;
    line_t l;
    if (!section || !key)
        return 0;
    if (!val)
        val = "";
    char *buf = load(file, path, &len);
    while (buf && next_line(buf, len, pos, &l)) {
        pos = l.next;
        kind = parse(buf, &l, &ns, &ne, &vs, &ve);
        if (kind == 1) {
            if (in)
                break;
            in = same(buf, ns, ne, section);
            if (in)
                at = l.next;
        } else if (in && l.end > l.start) {
            at = l.next;
            if (kind == 2 && same(buf, ns, ne, key)) {
                rs = l.start;
                re = l.end;
                break;
            }
        }
    }
    FILE *f = fopen(path, "wb");
    if (!f) {
        free(buf);
        return 0;
    }
    if (rs >= 0) {
        /* the key is there: its line takes the new value */
        fwrite(buf, 1, rs, f);
        fprintf(f, "%s=%s", key, val);
        fwrite(buf + re, 1, len - re, f);
    } else if (at >= 0) {
        /* the section is there: the key goes after its last line */
        fwrite(buf, 1, at, f);
        fprintf(f, "%s%s=%s\n", at > 0 && buf[at - 1] != '\n' ? "\n" : "", key, val);
        fwrite(buf + at, 1, len - at, f);
    } else {
        if (len > 0)
            fwrite(buf, 1, len, f);
        fprintf(f, "%s[%s]\n%s=%s\n", len > 0 && buf[len - 1] != '\n' ? "\n" : "", section, key,
                val);
    }
    fclose(f);
    free(buf);
    return 1;
}
