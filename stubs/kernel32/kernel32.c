/*
 * Stand-in for Windows' kernel32.dll: only GetDiskFreeSpaceExW, the one call that Mono lacks and a job
 * needs (frmGwan.TryGetAvailableFreeBytes, DllImport "kernel32.dll", CharSet.Unicode).
 * LORVOTRA.exe.config maps kernel32.dll to this library off Windows; it is found through LD_LIBRARY_PATH.
 * Build: gcc -shared -fPIC -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/statvfs.h>

/* The path arrives as UTF-16; it is turned into UTF-8, reading '\' as '/'. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c == '\\') c = '/';
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

int GetDiskFreeSpaceExW(const uint16_t *directory, uint64_t *freeBytesAvailable,
                        uint64_t *totalNumberOfBytes, uint64_t *totalNumberOfFreeBytes)
{
    struct statvfs st;
    char *path = directory ? to_utf8(directory) : NULL;
    int ok = path && statvfs(path, &st) == 0;
    free(path);
    if (!ok) return 0;
    if (freeBytesAvailable) *freeBytesAvailable = (uint64_t)st.f_bavail * st.f_frsize;
    if (totalNumberOfBytes) *totalNumberOfBytes = (uint64_t)st.f_blocks * st.f_frsize;
    if (totalNumberOfFreeBytes) *totalNumberOfFreeBytes = (uint64_t)st.f_bfree * st.f_frsize;
    return 1;
}
