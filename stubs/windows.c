/*
 * Stand-in for the parts of Windows' user32.dll and gdi32.dll that Native.cs calls, for running
 * under Mono. The build compiles this file once and ships it in the output folder as user32.dll
 * and as gdi32.dll. Hotkeys and DPI awareness only report success: no hotkey message is ever
 * sent. The screen is a device and is not rebuilt: BitBlt succeeds and leaves the target bitmap as
 * it is.
 */
#include <stdint.h>

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
int SetProcessDPIAware(void) { return 1; }
int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }
/* Any non-null value will do: the handle is only handed back to BitBlt and ReleaseDC. */
void *GetDC(void *window) { return (void *)1; }
int ReleaseDC(void *window, void *dc) { return 1; }
int BitBlt(void *target, int x, int y, int width, int height, void *source, int sourceX, int sourceY, unsigned operation) { return 1; }
