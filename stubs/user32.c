/* Stand-in for the four Windows calls of Native (user32.dll and kernel32.dll), which Mono on
 * Linux lacks. Built as libuser32.so by stubs/run: Mono finds user32.dll under that name on
 * LD_LIBRARY_PATH, and kernel32.dll in the process itself through LD_PRELOAD. */
#include <unistd.h>

/* Makes the real hard link; nonzero (TRUE) only when link(2) succeeded. */
int CreateHardLink(const char *fileName, const char *existingFileName, void *securityAttributes)
{
    return link(existingFileName, fileName) == 0;
}

/* On Windows these move the window and broadcast the PATH change; here there is nothing to
 * tell, so they answer as a successful call would. */
int ReleaseCapture(void)
{
    return 1;
}

long SendMessage(void *hWnd, int msg, void *wParam, void *lParam)
{
    return 0;
}

long SendMessageTimeout(void *hWnd, unsigned msg, void *wParam, const char *lParam, unsigned flags, unsigned timeout, unsigned long *result)
{
    *result = 0;
    return 1;
}
