/* Stand-in for the phone's coredll.dll. The file `power` holds "ac state": the mains line status
 * (0 offline, 1 online) and the backlight's D-state (0 to 4). The file `windows` holds one window a
 * line, "class|title", the first being the foreground one; a window's handle is its line number. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>
#include "state.h"

#define ERROR_ALREADY_EXISTS 183

/* Holds an exclusive lock on <name>.mutex for the life of the process. */
void *CreateMutex(void *attributes, int initialOwner, const char *name)
{
    char path[4096];
    snprintf(path, sizeof path, "%s.mutex", name);
    int fd = open(path, O_CREAT | O_RDWR | O_CLOEXEC, 0644);
    if (fd < 0)
        return 0;
    if (flock(fd, LOCK_EX | LOCK_NB) != 0) {
        close(fd);
        errno = ERROR_ALREADY_EXISTS;
        return (void *)1;
    }
    errno = 0;
    return (void *)(intptr_t)(fd + 1);
}

int GetDevicePower(const char *device, int flags, int *state)
{
    int power[2] = { 0, 0 };
    read_ints("power", power, 2);
    *state = power[1];
    return 0;
}

/* Only the first byte, ACLineStatus, is set. */
int GetSystemPowerStatusEx2(unsigned char *status, int length, int update)
{
    int power[2] = { 0, 0 };
    read_ints("power", power, 2);
    memset(status, 0, length);
    status[0] = (unsigned char)power[0];
    return length;
}

/* Reads window line `number` (1-based) into line and splits it; returns 0 when there is none. */
static int window(int number, char *line, int size, char **cls, char **title)
{
    FILE *f = fopen("windows", "r");
    int found = 0;
    if (!f)
        return 0;
    for (int i = 1; !found && fgets(line, size, f); i++)
        found = i == number;
    fclose(f);
    if (!found)
        return 0;
    line[strcspn(line, "\r\n")] = 0;
    char *bar = strchr(line, '|');
    *cls = bar ? line : "";
    *title = bar ? bar + 1 : line;
    if (bar)
        *bar = 0;
    return 1;
}

void *FindWindowW(const char *className, const char *windowName)
{
    char line[4096], *cls, *title;
    for (int i = 1; window(i, line, sizeof line, &cls, &title); i++)
        if ((!className || !strcmp(className, cls)) && (!windowName || !strcmp(windowName, title)))
            return (void *)(intptr_t)i;
    return 0;
}

void *GetForegroundWindow(void)
{
    char line[4096], *cls, *title;
    return (void *)(intptr_t)window(1, line, sizeof line, &cls, &title);
}

/* Copies the window's title, cut to fit the buffer, and returns its length. */
int GetWindowTextW(void *hwnd, char *text, int size)
{
    char line[4096], *cls, *title = "";
    window((int)(intptr_t)hwnd, line, sizeof line, &cls, &title);
    int length = strlen(title);
    if (length > size - 1)
        length = size - 1;
    while (length > 0 && (title[length] & 0xC0) == 0x80)
        length--;
    memcpy(text, title, length);
    text[length] = 0;
    return length;
}
