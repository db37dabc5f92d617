/*
 * Stand-in for kernel32's private-profile calls (GetPrivateProfileString,
 * WritePrivateProfileString, GetPrivateProfileInt) on systems other than Windows.
 * Mono loads it as libkernel32.so for DllImport("kernel32"); strings arrive as 8-bit text.
 * Sections and keys match ignoring case and the spaces around them.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct {
    char **items;
    size_t count;
} Lines;

static void lines_insert(Lines *lines, size_t at, const char *text)
{
    lines->items = realloc(lines->items, (lines->count + 1) * sizeof(char *));
    memmove(lines->items + at + 1, lines->items + at, (lines->count - at) * sizeof(char *));
    lines->items[at] = strdup(text);
    lines->count++;
}

static void lines_remove(Lines *lines, size_t at, size_t n)
{
    for (size_t i = at; i < at + n; i++)
        free(lines->items[i]);
    memmove(lines->items + at, lines->items + at + n, (lines->count - at - n) * sizeof(char *));
    lines->count -= n;
}

static void lines_free(Lines *lines)
{
    lines_remove(lines, 0, lines->count);
    free(lines->items);
}

/* Reads the file's lines without their line ends; a missing file gives no lines. */
static int lines_read(const char *file, Lines *lines)
{
    FILE *f = fopen(file, "rb");
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;

    lines->items = NULL;
    lines->count = 0;
    if (!f)
        return 0;
    while ((length = getline(&line, &capacity, f)) >= 0) {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
            line[--length] = '\0';
        lines_insert(lines, lines->count, line);
    }
    free(line);
    fclose(f);
    return 1;
}

static int lines_write(const char *file, const Lines *lines)
{
    FILE *f = fopen(file, "wb");
    if (!f)
        return 0;
    for (size_t i = 0; i < lines->count; i++)
        fprintf(f, "%s\r\n", lines->items[i]);
    return fclose(f) == 0;
}

/* Compares text of length n with name, ignoring case and the spaces around the text. */
static int name_equals(const char *text, size_t n, const char *name)
{
    while (n > 0 && isspace((unsigned char)*text)) {
        text++;
        n--;
    }
    while (n > 0 && isspace((unsigned char)text[n - 1]))
        n--;
    while (isspace((unsigned char)*name))
        name++;
    size_t m = strlen(name);
    while (m > 0 && isspace((unsigned char)name[m - 1]))
        m--;
    return n == m && strncasecmp(text, name, n) == 0;
}

/* Gives the section's name and its length when the line is a section header. */
static int is_section(const char *line, const char **name, size_t *length)
{
    while (isspace((unsigned char)*line))
        line++;
    const char *end = strchr(line, ']');
    if (*line != '[' || !end)
        return 0;
    *name = line + 1;
    *length = (size_t)(end - line - 1);
    return 1;
}

/* Finds the section's header and the line after its last line; returns 0 when it is absent. */
static int find_section(const Lines *lines, const char *section, size_t *header, size_t *end)
{
    const char *name;
    size_t length;

    for (size_t i = 0; i < lines->count; i++) {
        if (!is_section(lines->items[i], &name, &length) || !name_equals(name, length, section))
            continue;
        *header = i;
        for (*end = i + 1; *end < lines->count; (*end)++)
            if (is_section(lines->items[*end], &name, &length))
                break;
        return 1;
    }
    return 0;
}

/* Finds the key's line in the lines from begin to end; returns 0 when it is absent. */
static int find_key(const Lines *lines, size_t begin, size_t end, const char *key, size_t *at)
{
    for (size_t i = begin; i < end; i++) {
        const char *equals = strchr(lines->items[i], '=');
        if (equals && name_equals(lines->items[i], (size_t)(equals - lines->items[i]), key)) {
            *at = i;
            return 1;
        }
    }
    return 0;
}

/* Copies the key's value, trimmed, into value; returns 0 when the file, section or key is missing. */
static int read_value(const char *section, const char *key, const char *file, char **value)
{
    Lines lines;
    size_t header, end, at;
    int found = 0;

    if (section && key && lines_read(file, &lines)) {
        if (find_section(&lines, section, &header, &end) && find_key(&lines, header + 1, end, key, &at)) {
            const char *text = strchr(lines.items[at], '=') + 1;
            while (isspace((unsigned char)*text))
                text++;
            *value = strdup(text);
            size_t n = strlen(*value);
            while (n > 0 && isspace((unsigned char)(*value)[n - 1]))
                (*value)[--n] = '\0';
            found = 1;
        }
        lines_free(&lines);
    }
    return found;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
                                     char *buffer, unsigned int size, const char *file)
{
    char *value = NULL;
    const char *text = defaultValue ? defaultValue : "";

    if (!buffer || size == 0)
        return 0;
    if (read_value(section, key, file, &value))
        text = value;
    size_t n = strlen(text);
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, text, n);
    buffer[n] = '\0';
    free(value);
    return (unsigned int)n;
}

unsigned int GetPrivateProfileInt(const char *section, const char *key, int defaultValue, const char *file)
{
    char *value = NULL;
    unsigned int result = 0;

    if (!read_value(section, key, file, &value))
        return (unsigned int)defaultValue;
    for (const char *c = value; isdigit((unsigned char)*c); c++)
        result = result * 10 + (unsigned int)(*c - '0');
    free(value);
    return result;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    Lines lines;
    size_t header, end, at;
    int ok;

    if (!section || !file)
        return 0;
    lines_read(file, &lines);
    int hasSection = find_section(&lines, section, &header, &end);

    if (!key) {
        if (hasSection)
            lines_remove(&lines, header, end - header);
    } else {
        int hasKey = hasSection && find_key(&lines, header + 1, end, key, &at);
        if (hasKey)
            lines_remove(&lines, at, 1);
        if (value) {
            if (!hasKey) {
                if (!hasSection) {
                    char *headerLine = malloc(strlen(section) + 3);
                    sprintf(headerLine, "[%s]", section);
                    lines_insert(&lines, lines.count, headerLine);
                    free(headerLine);
                    end = lines.count;
                }
                /* A new key goes after the section's last line that is not blank. */
                for (at = end; lines.items[at - 1][0] == '\0'; at--)
                    ;
            }
            char *line = malloc(strlen(key) + strlen(value) + 2);
            sprintf(line, "%s=%s", key, value);
            lines_insert(&lines, at, line);
            free(line);
        }
    }
    ok = lines_write(file, &lines);
    lines_free(&lines);
    return ok;
}
