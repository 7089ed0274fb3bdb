/* Stand-in for the Windows kernel32.dll's MoveFileExW, built as libkernel32.so. The installer's
   cleanup copy asks with it to be deleted at the next reboot; no reboot comes here, so the request
   is taken and nothing is done. Mono maps kernel32.dll onto its own runtime, so this is found only
   when LD_PRELOAD names it, as stubs/start does. */
#include <stdint.h>

int MoveFileExW(const uint16_t *existingFileName, const uint16_t *newFileName, uint32_t flags)
{
    return 1;
}
