/* Stand-in for the Win32 calls of App.cs (kernel32.dll, user32.dll) under Mono: each does nothing and answers success. */
int SetProcessDpiAwarenessContext(void *v) { return 1; }
int SetProcessWorkingSetSize(void *p, void *a, void *b) { return 1; }
unsigned SetThreadExecutionState(unsigned f) { return 0x80000000u; } /* 前の状態（ES_CONTINUOUS） */
int FlashWindow(void *h, int invert) { return 1; }
