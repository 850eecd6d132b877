/* Stand-in for Windows' user32.dll and gdi32.dll under Mono, built with gcc into libuser32.so and
   libgdi32.so beside Launcher.exe. Only the functions that src/ calls. There is no Windows desktop
   here: no key is ever down, there is no foreground window, GetWindowRect fails, and the region
   calls succeed on plain handles. */
#include <stdint.h>

static intptr_t regions;

short GetAsyncKeyState(int key) { return 0; }
int GetCursorPos(void *point) { return 0; }
int GetWindowRect(void *window, void *rect) { return 0; }
void *GetForegroundWindow(void) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t w, intptr_t l) { return 0; }
int SetWindowRgn(void *window, void *region, int redraw) { return 1; }
void *CreateRectRgn(int left, int top, int right, int bottom) { return (void *)++regions; }
int CombineRgn(void *dest, void *a, void *b, int mode) { return 2; /* SIMPLEREGION */ }
int DeleteObject(void *object) { return 1; }
