/*
 * Stand-in for the GPU vendor's native WeldaTixLibrary.dll, with the exports that WeldaTix.GPUCPlusClass binds.
 * Built as a shared library under that name into <InstalledDir>x64/. It keeps the offsets last applied, as the
 * device's state, in $WINSTUB_DIR/gpu (default /var/lib/winstub/gpu), and answers 0 for success.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

typedef struct {
    unsigned int version;
    int vendor, lastError;
} GPU_CONTROL;

int CreateGPUControlClassInstance(unsigned int version, GPU_CONTROL **handle, int vendor)
{
    *handle = calloc(1, sizeof **handle);
    if (!*handle)
        return 0;
    (*handle)->version = version;
    (*handle)->vendor = vendor;
    return 1;
}

void DeleteGPUControlClassInstance(GPU_CONTROL *handle)
{
    free(handle);
}

int ConfigureGPUOverClock(GPU_CONTROL *handle, int processorClockOffset, int memoryClockOffset, int voltageOffset)
{
    const char *dir = getenv("WINSTUB_DIR");
    char path[4096], temp[4100];
    FILE *file;
    dir = dir && *dir ? dir : "/var/lib/winstub";
    mkdir(dir, 0755);
    snprintf(path, sizeof path, "%s/gpu", dir);
    snprintf(temp, sizeof temp, "%s.tmp", path);
    if (!(file = fopen(temp, "w")))
        return handle->lastError = errno;
    fprintf(file, "ProcessorClockOffset=%d\nMemoryClockOffset=%d\nVoltageOffset=%d\n",
            processorClockOffset, memoryClockOffset, voltageOffset);
    /* written aside, then renamed, so that a reader never sees the state half written */
    handle->lastError = fclose(file) == 0 && rename(temp, path) == 0 ? 0 : errno;
    return handle->lastError;
}

int GetLastErrorStatus(GPU_CONTROL *handle)
{
    return handle ? handle->lastError : -1;
}
