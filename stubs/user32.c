/* Stand-in for user32's RegisterHotKey/UnregisterHotKey (built to libuser32.so beside the exe):
   records the registration on stderr and answers true, as Windows does for a free hotkey. */
#include <stdio.h>

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    fprintf(stderr, "user32: RegisterHotKey id=%#x mods=%#x vk=%#x\n", id, modifiers, vk);
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    fprintf(stderr, "user32: UnregisterHotKey id=%#x\n", id);
    return 1;
}
