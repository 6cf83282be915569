/* Stand-in for the Windows INI reader in kernel32.dll (GetPrivateProfileString), which Mono lacks.
 * Only that entry point, in the form WelvaLix.cs declares; Mono hands its ANSI strings over as UTF-8.
 * It reads the file for real: section and key names match whatever their case, the value after '='
 * comes back with surrounding blanks trimmed, and a missing file, section or key gives the default.
 * The copy is cut to size-1 characters and ends with NUL; the return value counts the characters copied. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s) {
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

uint32_t GetPrivateProfileString(const char *section, const char *key, const char *def,
                                 char *buffer, uint32_t size, const char *file) {
    char line[4096];
    const char *value = def ? def : "";
    int in_section = 0;
    FILE *f = file ? fopen(file, "r") : NULL;
    uint32_t n;

    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *s = trim(line), *end;
            if (*s == '[' && (end = strchr(s, ']')) != NULL) {
                *end = '\0';
                in_section = section && strcasecmp(trim(s + 1), section) == 0;
            } else if (in_section && key && (end = strchr(s, '=')) != NULL) {
                *end = '\0';
                if (strcasecmp(trim(s), key) == 0) {
                    value = trim(end + 1);
                    break;
                }
            }
        }
        fclose(f);
    }
    if (size == 0)
        return 0;
    n = strlen(value);
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, value, n);
    buffer[n] = '\0';
    return n;
}
