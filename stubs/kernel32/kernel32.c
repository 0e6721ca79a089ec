/* Stand-in for the Windows kernel32.dll calls DorreTix makes: WritePrivateProfileString really edits
   the INI file; Begin/Update/EndUpdateResource are plain stand-ins that edit no PE resources. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static int is_blank(const char *s, const char *e)
{
    for (; s < e; s++)
        if (*s != ' ' && *s != '\t' && *s != '\r')
            return 0;
    return 1;
}

/* Does [s, e) equal name once surrounding blanks are left out (case-insensitive)? */
static int same_name(const char *s, const char *e, const char *name)
{
    while (s < e && (*s == ' ' || *s == '\t')) s++;
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r')) e--;
    return (size_t)(e - s) == strlen(name) && strncasecmp(s, name, e - s) == 0;
}

int WritePrivateProfileString(const char *app, const char *key, const char *value, const char *file)
{
    char *buf = NULL;
    long len = 0;
    FILE *f = fopen(file, "rb");
    if (f) {
        fseek(f, 0, SEEK_END);
        len = ftell(f);
        fseek(f, 0, SEEK_SET);
        buf = malloc(len + 1);
        len = (long)fread(buf, 1, len, f);
        fclose(f);
    } else {
        buf = malloc(1);
    }

    /* Find the section, the value of the key inside it, and the end of the section's last non-blank line. */
    long repl_s = -1, repl_e = -1, insert = -1;
    int in_section = 0;
    for (long s = 0; s < len;) {
        long e = s;
        while (e < len && buf[e] != '\n') e++;
        long next = e < len ? e + 1 : len;
        const char *ls = buf + s, *le = buf + e;
        while (ls < le && (*ls == ' ' || *ls == '\t')) ls++;
        if (ls < le && *ls == '[') {
            if (in_section)
                break;
            const char *close = memchr(ls, ']', le - ls);
            if (close && same_name(ls + 1, close, app)) {
                in_section = 1;
                insert = next;
            }
        } else if (in_section && !is_blank(ls, le)) {
            const char *eq = memchr(ls, '=', le - ls);
            if (eq && same_name(ls, eq, key)) {
                repl_s = eq + 1 - buf;
                repl_e = (e > s && buf[e - 1] == '\r') ? e - 1 : e;
                break;
            }
            insert = next;
        }
        s = next;
    }

    f = fopen(file, "wb");
    if (!f) {
        free(buf);
        return 0;
    }
    if (repl_s >= 0) {
        fwrite(buf, 1, repl_s, f);
        fputs(value, f);
        fwrite(buf + repl_e, 1, len - repl_e, f);
    } else if (insert >= 0) {
        fwrite(buf, 1, insert, f);
        if (insert > 0 && buf[insert - 1] != '\n')
            fputs("\r\n", f);
        fprintf(f, "%s=%s\r\n", key, value);
        fwrite(buf + insert, 1, len - insert, f);
    } else {
        fwrite(buf, 1, len, f);
        if (len > 0 && buf[len - 1] != '\n')
            fputs("\r\n", f);
        fprintf(f, "[%s]\r\n%s=%s\r\n", app, key, value);
    }
    free(buf);
    return fclose(f) == 0;
}

void *BeginUpdateResource(const char *file, int delete_existing)
{
    if (access(file, F_OK) != 0)
        return NULL;
    return strdup(file);
}

int UpdateResource(void *handle, unsigned type, unsigned name, unsigned short lang, void *data, unsigned size)
{
    return 1;
}

int EndUpdateResource(void *handle, int discard)
{
    free(handle);
    return 1;
}
