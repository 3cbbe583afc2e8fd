/* Stand-in helper for the Windows API stand-ins: Windows passes wide strings as UTF-16, while the
 * Linux file system takes UTF-8 paths. */
#include <stdint.h>
#include <stddef.h>

/* Converts a NUL-terminated UTF-16 string into out (size bytes, always terminated). */
static inline void utf16_to_utf8(const uint16_t *in, char *out, size_t size) {
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Converts NUL-terminated UTF-8 into out (size units at most, terminator included); returns the
 * units needed, terminator included, and writes nothing when that exceeds size. */
static inline size_t utf8_to_utf16(const char *in, uint16_t *out, size_t size) {
    uint16_t units[4096]; size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)in; *p && n + 2 < sizeof units / 2; ) {
        uint32_t c = *p++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; units[n++] = (uint16_t)(0xD800 + (c >> 10)); units[n++] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
        else units[n++] = (uint16_t)c;
    }
    units[n++] = 0;
    if (n <= size) for (size_t i = 0; i < n; i++) out[i] = units[i];
    return n;
}
