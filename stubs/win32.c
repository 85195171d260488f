/* Stand-in for the Windows DLLs (kernel32, user32, shell32) that the program calls by P/Invoke.
   Built into one shared library: preloaded for kernel32 (Mono maps it into its own process) and
   found as libuser32.so / libshell32.so for the others. Strings are UTF-16 (the W functions). */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

typedef uint16_t wchar16;

/* This file system has no 8.3 names: an existing path's short form is the path itself. Returns the
   length copied, the needed length (with the terminator) when the buffer is too small, and 0 for a
   path that does not exist. */
uint32_t GetShortPathNameW(const wchar16 *path, wchar16 *buffer, uint32_t size) {
    uint32_t n = 0, i;
    char *utf8;
    struct stat st;
    int found;
    if (!path) return 0;
    while (path[n]) n++;
    utf8 = malloc(n * 3 + 1);
    if (!utf8) return 0;
    char *o = utf8;
    for (i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00); }
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    found = stat(utf8, &st) == 0;
    free(utf8);
    if (!found) return 0;
    if (!buffer || size <= n) return n + 1;
    for (i = 0; i <= n; i++) buffer[i] = path[i];
    return n;
}

/* Nothing here to notify of changed file associations. */
void SHChangeNotify(uint32_t eventId, uint32_t flags, void *item1, void *item2) { }

/* No window of another process can be found or shown from here. */
void *FindWindowW(const wchar16 *cls, const wchar16 *title) { return 0; }
int ShowWindow(void *window, int command) { return 0; }
int SetForegroundWindow(void *window) { return 0; }
intptr_t SendMessageTimeoutW(void *window, int msg, intptr_t wparam, void *data, uint32_t flags, uint32_t timeout, intptr_t *result) { return 0; }
