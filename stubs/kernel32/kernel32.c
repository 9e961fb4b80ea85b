/* Stand-in for the one kernel32.dll call that fenvania makes, which Mono does not have: the system UI
   language is the hex id in KERNEL32_UI_LANGUAGE when that is set, else 0x0409. fenvania.dll.config
   maps kernel32.dll to the libkernel32.so built from this file. */
#include <stdlib.h>

unsigned int GetSystemDefaultUILanguage(void)
{
    const char *language = getenv("KERNEL32_UI_LANGUAGE");
    return language ? (unsigned int) strtoul(language, NULL, 16) : 0x0409;
}
