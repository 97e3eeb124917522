/* Stand-in for Windows' kernel32 on Linux: LoadLibrary, as PythonConfiguration calls it, is dlopen. */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
