/* Stand-in for Windows' user32.dll and dwmapi.dll, which don't exist here: Garvadex's build
   compiles this file into libuser32.so and libdwmapi.so beside Garvadex.exe, where Mono finds
   them for user32.dll and dwmapi.dll. There is no window manager to ask, so each function
   answers as Windows would for a window it knows nothing about. */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;

int SetWindowPos(intptr_t h, intptr_t apres, int x, int y, int l, int ht, uint32_t options) { return 1; }

/* Windows' metrics at 96 DPI, scaled: SM_CYSIZEFRAME (33) and SM_CXPADDEDBORDER (92) are 4. */
int GetSystemMetricsForDpi(int indice, uint32_t dpi)
{
    int base = indice == 33 || indice == 92 ? 4 : 0;
    return (int)(base * dpi / 96);
}

int IsZoomed(intptr_t h) { return 0; }
int IsIconic(intptr_t h) { return 0; }
intptr_t WindowFromPoint(POINT p) { return 0; }
intptr_t GetAncestor(intptr_t h, uint32_t quoi) { return h; }

uint32_t GetWindowThreadProcessId(intptr_t h, int32_t *processus)
{
    if (processus) *processus = 0;
    return 0;
}

/* WM_SETICON and the like: nothing receives them here. */
intptr_t SendMessageW(intptr_t h, uint32_t message, intptr_t w, intptr_t l) { return 0; }

int32_t DwmSetWindowAttribute(intptr_t h, uint32_t attribut, const void *valeur, uint32_t taille) { return 0; }
