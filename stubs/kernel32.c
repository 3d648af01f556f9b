/* Stand-in for kernel32.dll's MoveFileExW under Mono, which has no kernel32: Transport's
   atomic writes call it. Paths come as UTF-16; the file is renamed with rename(), which
   replaces an existing target as MOVEFILE_REPLACE_EXISTING asks. Built beside the exe. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static char *utf8(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = (char)(0xC0 | c >> 6); *at++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *at++ = (char)(0xE0 | c >> 12); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
        else { *at++ = (char)(0xF0 | c >> 18); *at++ = (char)(0x80 | (c >> 12 & 0x3F)); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
    }
    *at = 0;
    return out;
}

int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags) {
    (void)flags;
    char *source = utf8(from), *target = utf8(to);
    int moved = source && target && rename(source, target) == 0;
    free(source);
    free(target);
    return moved;
}
