/*
 * Stand-in for the Windows API entry points that TelleVex and Finder import from shell32 and
 * user32 (DllImport), for running under Mono on Linux. The .config files beside TelleVex.dll and
 * Finder.exe map those DLL names onto this library with Mono's dllmap. Each function answers as
 * Windows does when it has nothing to report: no folder path, no windows, no message result.
 */
#include <stdint.h>

typedef uint16_t WCHAR;
typedef int (*EnumWindowsProc)(void *hwnd, int lParam);

/* shell32 */
int SHGetFolderPathW(void *hwndOwner, int nFolder, void *hToken, uint32_t dwFlags, WCHAR *pszPath)
{
    if (pszPath) pszPath[0] = 0;
    return (int)0x80004005; /* E_FAIL: no such folder */
}

/* user32 */
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }

int EnumWindows(EnumWindowsProc lpEnumFunc, int lParam) { return 1; /* no windows to enumerate */ }

int GetWindowTextW(void *hWnd, WCHAR *lpString, int nMaxCount)
{
    if (lpString && nMaxCount > 0) lpString[0] = 0;
    return 0;
}

int IsWindowVisible(void *hWnd) { return 0; }

uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *procId)
{
    if (procId) *procId = 0;
    return 0;
}

int IsZoomed(void *hWnd) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
int ShowWindowAsync(void *hWnd, int nCmdShow) { return 0; }
int IsIconic(void *hWnd) { return 0; }
