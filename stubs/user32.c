/* Stand-in for the Windows user32.dll, built as libuser32.so: only SendMessageTimeoutW, with which
   both programs broadcast WM_SETTINGCHANGE after changing a user variable. No other window is
   there to tell, so the broadcast reaches nobody and succeeds. */
#include <stdint.h>

intptr_t SendMessageTimeoutW(void *window, uint32_t message, uintptr_t wParam, const uint16_t *lParam,
                             uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    *result = 0;
    return 1;
}
