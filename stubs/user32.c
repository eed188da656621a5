/* Stand-in for Windows' user32.dll under Mono (built to libuser32.so by stubs/host).
   Only RegisterWindowMessage, which MainWindow's static constructor calls: it gives each
   name one message id in 0xC000-0xFFFF, the same id for the same name in every process. */
#include <stdint.h>

int RegisterWindowMessage(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    for (; name != 0 && *name != 0; name++)
        hash = (hash ^ *name) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}
