/*
 * Stand-in for two functions of Windows' kernel32.dll, GetStdHandle and ReadFile,
 * so that DortaVia.exe can read its request on standard input under Mono on Linux.
 * Not part of the product: DortaVia.exe.config maps kernel32.dll here only where
 * the OS is not Windows. Every other kernel32 function stays missing.
 *
 * A handle is the file descriptor plus one, so that NULL keeps meaning "no handle".
 * A failed call returns FALSE with the Windows error code in errno, which is where
 * Mono takes Marshal.GetLastWin32Error() from.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <unistd.h>

#define STD_INPUT_HANDLE (-10)
#define STD_ERROR_HANDLE (-12)
#define ERROR_INVALID_HANDLE 6
#define ERROR_READ_FAULT 30
#define ERROR_INVALID_PARAMETER 87

void *GetStdHandle(int32_t kind)
{
    if (kind > STD_INPUT_HANDLE || kind < STD_ERROR_HANDLE) {
        errno = ERROR_INVALID_PARAMETER;
        return (void *)(intptr_t)-1;
    }
    int fd = STD_INPUT_HANDLE - kind;
    if (fcntl(fd, F_GETFD) < 0) return NULL;
    return (void *)(intptr_t)(fd + 1);
}

int32_t ReadFile(void *handle, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    intptr_t fd = (intptr_t)handle - 1;
    ssize_t done;
    if (read_count) *read_count = 0;
    if (fd < 0 || overlapped != NULL || read_count == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    do done = read((int)fd, buffer, count); while (done < 0 && errno == EINTR);
    if (done < 0) {
        errno = errno == EBADF ? ERROR_INVALID_HANDLE : ERROR_READ_FAULT;
        return 0;
    }
    *read_count = (uint32_t)done;
    return 1;
}
