/* Stand-in for user32's ReleaseCapture, SendMessage and FlashWindow, which Mono on Linux lacks:
   built as libuser32.so, it moves and flashes nothing and answers as Windows does when nothing
   happened. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *window, int msg, int wp, int lp) { return 0; }

int FlashWindow(void *window, int invert) { return 0; }
