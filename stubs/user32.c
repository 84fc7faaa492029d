/* Stand-in for the two calls of Windows' user32.dll that GrayForm makes when it is dragged
 * (Windows is the host program, not rebuilt here). There is no window manager to hand the
 * move to, so both calls only answer as Windows does when nothing is captured.
 * Built with gcc into libuser32.so, which Mono loads for [DllImport("user32.dll")]. */
int ReleaseCapture(void) { return 1; }

/* WM_SYSCOMMAND is processed and answered with 0. */
int SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
