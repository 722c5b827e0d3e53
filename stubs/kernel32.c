/*
 * Stand-in for the two Windows private-profile calls that IniFile imports from kernel32, built as
 * libkernel32.so beside the assemblies that use IniFile. It reads and writes real ini files, kept
 * in UTF-8; strings come and go as UTF-16, buffer sizes are in characters, and section and key
 * names match without regard to case. Only the cases IniFile uses are covered: a value with a
 * default, the key list of a section, the section list, writing a value, deleting a key and
 * deleting a section.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t char16;

/* One line of the file as read, and what it holds: a section header, a key and value, or neither. */
typedef struct {
    char *text, *work, *section, *key, *value;
} Line;

static char *to_utf8(const char16 *s)
{
    if (!s)
        return NULL;
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* Writes s as UTF-16 into buf from pos, up to but not including limit; returns the new position. */
static int emit(char16 *buf, int limit, int pos, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    while (*p && pos < limit) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        while (extra-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (pos + 1 >= limit)
                break;
            c -= 0x10000;
            buf[pos++] = 0xD800 | c >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        buf[pos++] = c;
    }
    return pos;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

static Line make_line(char *text)
{
    Line line = { text, strdup(text), NULL, NULL, NULL };
    char *s = trim(line.work), *end;
    if (*s == '[' && (end = strchr(s, ']'))) {
        *end = 0;
        line.section = trim(s + 1);
    } else if (*s && *s != ';' && *s != '#' && (end = strchr(s, '='))) {
        *end = 0;
        line.key = trim(s);
        line.value = trim(end + 1);
    }
    return line;
}

static int load(const char *path, Line **out)
{
    FILE *f = fopen(path, "r");
    Line *lines = NULL;
    int count = 0;
    char *text = NULL;
    size_t size = 0;
    ssize_t length;
    while (f && (length = getline(&text, &size, f)) >= 0) {
        while (length && (text[length - 1] == '\n' || text[length - 1] == '\r'))
            text[--length] = 0;
        lines = realloc(lines, (count + 1) * sizeof *lines);
        lines[count++] = make_line(strdup(text));
    }
    free(text);
    if (f)
        fclose(f);
    *out = lines;
    return count;
}

static Line *insert(Line *lines, int *count, int at, char *text)
{
    lines = realloc(lines, (*count + 1) * sizeof *lines);
    memmove(lines + at + 1, lines + at, (*count - at) * sizeof *lines);
    lines[at] = make_line(text);
    (*count)++;
    return lines;
}

static void drop(Line *lines, int *count, int from, int to)
{
    for (int i = from; i < to; i++) {
        free(lines[i].text);
        free(lines[i].work);
    }
    memmove(lines + from, lines + to, (*count - to) * sizeof *lines);
    *count -= to - from;
}

/*
 * With a section and a key, copies the value, or the default, and returns its length. With no key,
 * copies the section's key names, and with no section the section names, each ending in a null
 * character with one more at the end; a list cut short still ends in two.
 */
int GetPrivateProfileStringW(const char16 *wsection, const char16 *wkey, const char16 *wdefault,
                             char16 *buf, int size, const char16 *wfile)
{
    char *section = to_utf8(wsection), *key = to_utf8(wkey), *fallback = to_utf8(wdefault), *file = to_utf8(wfile);
    Line *lines;
    int count = load(file, &lines), found = 0, in_section = 0, n = 0;
    const char *value = fallback ? fallback : "";
    const char **items = malloc((count + 1) * sizeof *items);
    for (int i = 0; i < count; i++) {
        if (lines[i].section) {
            in_section = section && !strcasecmp(lines[i].section, section);
            if (!section)
                items[found++] = lines[i].section;
        } else if (in_section && lines[i].key) {
            if (!key) {
                items[found++] = lines[i].key;
            } else if (!strcasecmp(lines[i].key, key)) {
                value = lines[i].value;
                break;
            }
        }
    }
    if (size >= 2 && section && key) {
        n = emit(buf, size - 1, 0, value);
        buf[n] = 0;
    } else if (size >= 2) {
        for (int i = 0; i < found && n < size - 1; i++) {
            n = emit(buf, size - 2, n, items[i]);
            buf[n++] = 0;
        }
        buf[n] = 0;
    }
    free(items);
    drop(lines, &count, 0, count);
    free(lines);
    free(section);
    free(key);
    free(fallback);
    free(file);
    return n;
}

/* Writes key=value into the section, adding either where missing; no value deletes the key, and no
 * key deletes the whole section. Returns 0 when the file cannot be written. */
long WritePrivateProfileStringW(const char16 *wsection, const char16 *wkey, const char16 *wvalue, const char16 *wfile)
{
    char *section = to_utf8(wsection), *key = to_utf8(wkey), *value = to_utf8(wvalue), *file = to_utf8(wfile), *text;
    Line *lines;
    int count = load(file, &lines), start = -1, end = count, last = -1, found = -1;
    for (int i = 0; i < count && end == count; i++) {
        if (lines[i].section) {
            if (start >= 0)
                end = i;
            else if (section && !strcasecmp(lines[i].section, section))
                start = last = i;
        } else if (start >= 0 && lines[i].key) {
            last = i;
            if (found < 0 && key && !strcasecmp(lines[i].key, key))
                found = i;
        }
    }
    if (!key) {
        if (start >= 0)
            drop(lines, &count, start, end);
    } else if (!value) {
        if (found >= 0)
            drop(lines, &count, found, found + 1);
    } else {
        asprintf(&text, "%s=%s", key, value);
        if (found >= 0) {
            drop(lines, &count, found, found + 1);
            last = found - 1;
        } else if (start < 0) {
            char *header;
            asprintf(&header, "[%s]", section);
            lines = insert(lines, &count, count, header);
            last = count - 1;
        }
        lines = insert(lines, &count, last + 1, text);
    }
    FILE *f = fopen(file, "w");
    for (int i = 0; f && i < count; i++)
        fprintf(f, "%s\n", lines[i].text);
    long ok = f && fclose(f) == 0;
    drop(lines, &count, 0, count);
    free(lines);
    free(section);
    free(key);
    free(value);
    free(file);
    return ok;
}
