/* Stand-in for the few user32 calls the add-in makes (TaskPaneHost, PageMessage, AfsPage),
   written from its callers: they answer as a desktop without these windows would - no hook is
   set, a window has no parent, no children and no text, and no key or button is down. */
#include <stdint.h>

typedef intptr_t HANDLE;

HANDLE SetWindowsHookEx(int idHook, void *fn, HANDLE hMod, int threadId) { return 0; }
int UnhookWindowsHookEx(HANDLE hook) { return 0; }
HANDLE CallNextHookEx(HANDLE hook, int code, HANDLE wParam, HANDLE lParam) { return 0; }
int TranslateMessage(void *msg) { return 0; }
HANDLE DispatchMessage(void *msg) { return 0; }
int IsChild(HANDLE parent, HANDLE child) { return 0; }
HANDLE GetParent(HANDLE window) { return 0; }
int GetClientRect(HANDLE window, int32_t *rect) { rect[0] = rect[1] = rect[2] = rect[3] = 0; return 0; }
int EnumChildWindows(HANDLE parent, void *proc, HANDLE l) { return 0; }
int GetWindowText(HANDLE window, uint16_t *text, int n) { if (n > 0) text[0] = 0; return 0; }
int GetWindowTextW(HANDLE window, uint16_t *text, int n) { return GetWindowText(window, text, n); }
int IsWindowVisible(HANDLE window) { return 0; }
int RedrawWindow(HANDLE window, void *rect, HANDLE region, unsigned flags) { return 0; }
short GetAsyncKeyState(int key) { return 0; }
