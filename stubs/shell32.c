/* Stand-in for Windows' shell32.dll: SHChangeNotify only reports the call on standard error. */
#include <stdio.h>

void SHChangeNotify(int evento, unsigned int flags, void *item1, void *item2) {
    fprintf(stderr, "SHChangeNotify(0x%x, %u)\n", evento, flags);
}
