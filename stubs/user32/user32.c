/* Stand-in for Windows' user32, non-Windows builds only: built into the program's output folder as
   libuser32.dll.so, the name .NET probes for "user32.dll". IsWindow answers through the function
   that the UI Automation stand-in registers, since only it reads the desktop file. */
#include <stdint.h>
static int (*window_exists)(intptr_t);
void RegisterIsWindow(int (*callback)(intptr_t)) { window_exists = callback; }
int IsWindow(intptr_t handle) { return window_exists && window_exists(handle); }
