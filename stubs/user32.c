/* Stand-in for the two functions of Windows' User32.dll that UpdateClient imports (not User32 itself):
   Mono on Linux has no User32.dll, and finds this library, built as libUser32.so beside UpdateClient.dll.
   Windows have no activation here, so both report success. */
int SetForegroundWindow(void *hWnd)
{
    (void)hWnd;
    return 1;
}

int ShowWindowAsync(void *hWnd, int cmdShow)
{
    (void)hWnd;
    (void)cmdShow;
    return 1;
}
