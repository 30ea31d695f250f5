/*
 * Stand-in for Windows' kernel32.dll on Linux: WriteFile, which SignedCmsHelper's stream callback
 * calls with a FileStream's handle. Under Mono that handle is the file's descriptor. Mono loads
 * this for "kernel32.dll" as libkernel32.so.
 */
#include <errno.h>
#include <stdint.h>
#include <unistd.h>

int WriteFile(intptr_t hFile, const void *lpBuffer, uint32_t nNumberOfBytesToWrite, uint32_t *lpNumberOfBytesWritten,
              void *lpOverlapped)
{
    uint32_t written = 0;
    while (written < nNumberOfBytesToWrite) {
        ssize_t count = write((int)hFile, (const char *)lpBuffer + written, nNumberOfBytesToWrite - written);
        if (count < 0 && errno == EINTR)
            continue;
        if (count < 0)
            break;
        written += (uint32_t)count;
    }
    if (lpNumberOfBytesWritten != NULL)
        *lpNumberOfBytesWritten = written;
    return written == nNumberOfBytesToWrite;
}
