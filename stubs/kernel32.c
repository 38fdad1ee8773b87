/* Stand-in for Windows' kernel32: LoadLibraryA, on dlopen, for the static constructor's x64/ and lib/x64/ lookup. */
#include <dlfcn.h>

void *LoadLibraryA(const char *fileName) { return dlopen(fileName, RTLD_NOW | RTLD_GLOBAL); }
