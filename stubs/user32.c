/* Stand-in for Windows' user32.dll: the keyboard of this machine is the one-line file
   named by $KEYBOARD, such as "040D 1": the language id in hex, then Caps Lock 0 or 1. */
#include <stdio.h>
#include <stdlib.h>

static int read_keyboard(unsigned *language)
{
    int caps = 0;
    const char *name = getenv("KEYBOARD");
    FILE *file = name ? fopen(name, "r") : NULL;
    *language = 0x0409;
    if (file) {
        fscanf(file, "%x %d", language, &caps);
        fclose(file);
    }
    return caps;
}

unsigned GetKeyboardLayout(unsigned thread)
{
    unsigned language;
    read_keyboard(&language);
    return language;
}

short GetKeyState(int key)
{
    unsigned language;
    return key == 0x14 && read_keyboard(&language);
}

void *GetForegroundWindow(void) { return 0; }

unsigned GetWindowThreadProcessId(void *window, void *process) { return 0; }
