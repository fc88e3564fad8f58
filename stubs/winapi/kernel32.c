/* Stand-in for Windows' kernel32.dll: GlobalFree, which LegacyProxySetting calls on the strings
 * that the wininet stand-in returns (allocated there with malloc). */
#include <stdlib.h>

/* Like the real call: NULL on success. */
void *GlobalFree(void *memory)
{
    free(memory);
    return NULL;
}
