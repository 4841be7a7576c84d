/* Stand-in for the OpenGL entry points the add-in's OverlayMesh reaches first, written from its
   caller: there is no OpenGL context in the render event here, so it refuses to draw before any
   other call. */
#include <stdint.h>

intptr_t wglGetCurrentContext(void) { return 0; }
intptr_t wglGetProcAddress(const char *name) { return 0; }
unsigned glGetError(void) { return 0; }
intptr_t glGetString(unsigned name) { return 0; }
