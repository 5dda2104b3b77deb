/*
 * Stand-in for the Windows user32.dll, which does not exist under Mono on Linux.
 * Built into libuser32.so beside EasyPaste.exe, where Mono finds it for DllImport("user32.dll").
 * Each function does the least that lets the program run; keybd_event, SetForegroundWindow and
 * RegisterHotKey write one line to stderr, so a run shows what would have been sent.
 * No key is pressed and no window is focused system-wide.
 */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

static void *foreground_window;

void *GetForegroundWindow(void)
{
    return foreground_window;
}

int SetForegroundWindow(void *hwnd)
{
    foreground_window = hwnd;
    fprintf(stderr, "user32: SetForegroundWindow %p\n", hwnd);
    return 1;
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    fprintf(stderr, "user32: keybd_event vk=0x%02X %s\n", vk, (flags & 0x0002) ? "up" : "down");
}

/* Every window belongs to this process. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *process_id)
{
    if (process_id)
        *process_id = (uint32_t)getpid();
    return (uint32_t)getpid();
}

int RegisterHotKey(void *hwnd, int id, uint32_t modifiers, uint32_t vk)
{
    fprintf(stderr, "user32: RegisterHotKey id=%d modifiers=0x%X vk=0x%02X\n", id, modifiers, vk);
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    return 1;
}

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}
