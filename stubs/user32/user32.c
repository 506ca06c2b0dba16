/* A plain stand-in for the Windows user32.dll functions that Native calls, for running under
   Mono off Windows. It only lets the program's code run: there is no Windows menu or window
   manager behind it. */
#include <stdint.h>
#include <stdio.h>

void *GetSystemMenu(void *window, int revert) { return window; }

/* prints each menu item it gets, so a run shows the system menu being built */
int AppendMenuW(void *menu, int flags, uintptr_t id, const uint16_t *item)
{
    fprintf(stderr, "system menu: 0x%lx ", (unsigned long)id);
    for (; item && *item; item++) fputc(*item < 128 ? *item : '?', stderr);
    fputc('\n', stderr);
    return 1;
}

int IsIconic(void *window) { return 0; }
int ShowWindow(void *window, int show) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
