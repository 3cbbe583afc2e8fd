/* Stand-in for Windows' SetupAPI (setupapi.dll), built as libsetupapi.so by stubs/build.
 * SetupGetInfDriverStoreLocation maps a published INF/oemN.inf to its Driver Store INF through
 * the record oemN.pnf that the stand-in pnputil writes beside it: the full path of that INF. */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include "utf16.h"

int SetupGetInfDriverStoreLocation(const uint16_t *filename, void *platform, const uint16_t *locale, uint16_t *store, int size, int *required) {
    (void)platform; (void)locale;
    char path[4096], location[4096];
    utf16_to_utf8(filename, path, sizeof path);
    char *dot = strrchr(path, '.');
    if (!dot || strcasecmp(dot, ".inf") != 0) { errno = 2; return 0; }
    strcpy(dot, ".pnf");
    FILE *record = fopen(path, "r");
    if (!record) { errno = 2; return 0; }
    size_t length = fread(location, 1, sizeof location - 1, record);
    fclose(record);
    while (length && (location[length - 1] == '\n' || location[length - 1] == '\r')) length--;
    location[length] = 0;
    size_t capacity = size < 0 ? 0 : (size_t)size, units = utf8_to_utf16(location, store, capacity);
    if (required) *required = (int)units;
    if (units > capacity) { errno = 122; return 0; }
    return 1;
}
