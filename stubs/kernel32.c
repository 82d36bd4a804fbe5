/* Stand-in for the three kernel32.dll calls of WS_WorkerDriver (the Windows OS), preloaded with
 * LD_PRELOAD: Mono maps kernel32.dll to the process's own symbols. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <string.h>

int Beep(int freq, int duration)
{
    (void)freq;
    (void)duration;
    return 1;
}

void *GetModuleHandle(const char *name)
{
    return dlopen(name, RTLD_LAZY | RTLD_NOLOAD);
}

/* The module's path as Windows gives it, with backslashes, cut to size characters with the terminator. */
unsigned int GetModuleFileName(void *module, char *fileName, int size)
{
    struct link_map *map;
    unsigned int i, n;
    if (module == NULL || size <= 0 || dlinfo(module, RTLD_DI_LINKMAP, &map) != 0)
        return 0;
    n = strlen(map->l_name);
    if (n >= (unsigned int)size)
        n = size - 1;
    for (i = 0; i < n; i++)
        fileName[i] = map->l_name[i] == '/' ? '\\' : map->l_name[i];
    fileName[n] = '\0';
    return n;
}
