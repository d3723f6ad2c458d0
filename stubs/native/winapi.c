/* Stand-in for the few kernel32.dll and user32.dll functions that the launcher calls and that
   Mono has no entry points for (PatchActivity's process snapshot, Launcher.Drag's window move).
   Built with gcc as build/stubs/libwinapi.so; ./run.sh maps both DLL names to it with a dllmap in
   ~/.mono/config. There is no Windows process list here: the snapshot reports none by answering
   the invalid handle, so the post-install step shows its stage time. The window manager moves
   windows, so ReleaseCapture and SendMessage do nothing. */
#include <stdint.h>

intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t process_id) { return -1; }

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t window, int message, intptr_t w_param, intptr_t l_param) { return 0; }
