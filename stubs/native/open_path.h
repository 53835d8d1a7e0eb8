/* Stand-in helper shared by the native stand-ins: opens a file the callers name with
 * Windows separators by turning each backslash into a slash. */
#include <stdio.h>

static FILE *open_path(const char *path, const char *mode)
{
    char name[4096];
    snprintf(name, sizeof name, "%s", path);
    for (char *p = name; *p; p++)
        if (*p == '\\')
            *p = '/';
    return fopen(name, mode);
}
