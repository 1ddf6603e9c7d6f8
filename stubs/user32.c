/* Stand-in for user32's FlashWindowEx off Windows, where there is no taskbar button to flash:
   it writes one line to stderr saying whether a flash starts or stops, and for which window. */
#include <stdint.h>
#include <stdio.h>

typedef struct { uint32_t cbSize; void *hwnd; uint32_t dwFlags, uCount, dwTimeout; } FLASHWINFO;

int FlashWindowEx(const FLASHWINFO *info)
{
    fprintf(stderr, "FlashWindowEx: %s flashing window %p\n", info->dwFlags ? "starts" : "stops", info->hwnd);
    return 1;
}
