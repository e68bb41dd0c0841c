/*
 * Stand-in for user32.dll, the Windows window manager's API, which Linux does not have.
 * PopWindow imports SetForegroundWindow from it; Mono finds this library as libuser32.so
 * beside CDM.dll. It does nothing: here the X server decides which window is in front.
 */
void SetForegroundWindow(void *hwnd)
{
    (void)hwnd;
}
