/*
 * Stand-in for the Windows API on this machine: the kernel32, user32 and advapi32 calls that
 * BriveriaWin32API declares, with a small service control manager. Built as libwinstub.so, which
 * CSHELPER_.dll.config maps kernel32.dll, user32.dll and advapi32.dll to. Built with -DSC_MAIN it
 * is `sc`, the command that sends controls to a running service (see main at the bottom).
 *
 * The stand-in machine's state lives in $WINSTUB_DIR (default /var/lib/winstub):
 *   power          the power source, "AC" or "DC" (no file: AC)
 *   services/NAME  an installed service: display name, type, start type and binary path
 *   NAME.lock      the lock file of the running service, written by mono-service, holding its pid
 *   ctl.PID        the socket on which process PID takes the controls for its handler
 */
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;

static const char *state_dir(void)
{
    const char *dir = getenv("WINSTUB_DIR");
    return dir && *dir ? dir : "/var/lib/winstub";
}

static void windows_path(char *path)
{
    for (; *path; path++)
        if (*path == '\\')
            *path = '/';
}

/* kernel32 */

void *LoadLibrary(const char *file)
{
    char path[4096];
    snprintf(path, sizeof path, "%s", file);
    windows_path(path);
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

BOOL FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    uint32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    char path[4096], source[3] = "AC";
    snprintf(path, sizeof path, "%s/power", state_dir());
    FILE *file = fopen(path, "r");
    if (file) {
        if (!fgets(source, sizeof source, file))
            strcpy(source, "AC");
        fclose(file);
    }
    status->ACLineStatus = strcmp(source, "DC") != 0;
    status->BatteryFlag = 255;          /* unknown */
    status->BatteryLifePercent = 255;   /* unknown */
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = status->BatteryFullLifeTime = (uint32_t)-1;
    return 1;
}

/* user32: notification handles, 1 to 64 */

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static uint64_t g_handles;

static void *new_handle(void)
{
    void *handle = NULL;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < 64 && !handle; i++)
        if (!(g_handles >> i & 1)) {
            g_handles |= 1ull << i;
            handle = (void *)(intptr_t)(i + 1);
        }
    pthread_mutex_unlock(&g_lock);
    return handle;
}

static BOOL free_handle(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    BOOL live;
    pthread_mutex_lock(&g_lock);
    live = i >= 0 && i < 64 && (g_handles >> i & 1);
    if (live)
        g_handles &= ~(1ull << i);
    pthread_mutex_unlock(&g_lock);
    return live;
}

void *RegisterDeviceNotification(void *recipient, const void *filter, int flags)
{
    return filter ? new_handle() : NULL;
}

BOOL UnregisterDeviceNotification(void *handle)
{
    return free_handle(handle);
}

void *RegisterPowerSettingNotification(void *recipient, const void *setting, int flags)
{
    return setting ? new_handle() : NULL;
}

BOOL UnregisterPowerSettingNotification(void *handle)
{
    return free_handle(handle);
}

/* advapi32: the control handler, reached through the socket ctl.PID */

typedef int (*HANDLER_FUNCTION_EX)(int control, int eventType, void *eventData, void *context);

struct control_message {
    int control, eventType, length;
    unsigned char data[1024];
};

static HANDLER_FUNCTION_EX g_handler;
static void *g_context;
static int g_listening;

static void control_socket(struct sockaddr_un *address, int pid)
{
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    snprintf(address->sun_path, sizeof address->sun_path, "%s/ctl.%d", state_dir(), pid);
}

static void remove_control_socket(void)
{
    struct sockaddr_un address;
    control_socket(&address, getpid());
    unlink(address.sun_path);
}

/* Calls the handler with one control, on a thread of its own: Mono waits at exit for a thread that ran managed code and still runs. */
static void *handle_control(void *connection)
{
    struct control_message message;
    int result = -1;
    if (recv((int)(intptr_t)connection, &message, sizeof message, MSG_WAITALL) == sizeof message && g_handler)
        result = g_handler(message.control, message.eventType, message.length ? message.data : NULL, g_context);
    send((int)(intptr_t)connection, &result, sizeof result, MSG_NOSIGNAL);
    close((int)(intptr_t)connection);
    return NULL;
}

static void *take_controls(void *listener)
{
    for (;;) {
        pthread_t thread;
        int connection = accept((int)(intptr_t)listener, NULL, NULL);
        if (connection >= 0 && pthread_create(&thread, NULL, handle_control, (void *)(intptr_t)connection) == 0)
            pthread_join(thread, NULL);
        else if (connection >= 0)
            close(connection);
    }
    return NULL;
}

/* As for a service of its own process, the name is not checked: the handler takes every control sent to this process. */
void *RegisterServiceCtrlHandlerEx(const char *name, HANDLER_FUNCTION_EX handler, void *context)
{
    void *status_handle = NULL;
    pthread_mutex_lock(&g_lock);
    g_handler = handler;
    g_context = context;
    if (!g_listening) {
        struct sockaddr_un address;
        pthread_t thread;
        int listener = socket(AF_UNIX, SOCK_STREAM, 0);
        mkdir(state_dir(), 0755);
        control_socket(&address, getpid());
        unlink(address.sun_path);
        if (listener >= 0 && bind(listener, (struct sockaddr *)&address, sizeof address) == 0 && listen(listener, 8) == 0
            && pthread_create(&thread, NULL, take_controls, (void *)(intptr_t)listener) == 0) {
            pthread_detach(thread);
            atexit(remove_control_socket);
            g_listening = 1;
        }
    }
    if (g_listening)
        status_handle = (void *)(intptr_t)getpid();
    pthread_mutex_unlock(&g_lock);
    return status_handle;
}

/* Sends a control to the handler of process pid and returns what the handler returns, or -1 where it is not reached. */
int SendServiceControl(int pid, int control, int eventType, const void *data, int length)
{
    struct control_message message = { control, eventType, length };
    struct sockaddr_un address;
    int result = -1, connection = socket(AF_UNIX, SOCK_STREAM, 0);
    if (length < 0 || length > (int)sizeof message.data || connection < 0)
        return -1;
    if (length)
        memcpy(message.data, data, length);
    control_socket(&address, pid);
    if (connect(connection, (struct sockaddr *)&address, sizeof address) != 0
        || send(connection, &message, sizeof message, MSG_NOSIGNAL) != sizeof message
        || recv(connection, &result, sizeof result, MSG_WAITALL) != sizeof result)
        result = -1;
    close(connection);
    return result;
}

/* advapi32: the service control manager */

static char g_manager;  /* its address is the manager's handle; a service's handle is its name */

typedef struct {
    int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode;
    int dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

static void service_file(char *path, size_t size, const char *name, const char *suffix)
{
    snprintf(path, size, "%s/%s%s%s", state_dir(), *suffix == '.' ? "" : "services/", name, suffix);
}

static int alive(int pid)
{
    char path[64], stat[512];
    FILE *file;
    char *state;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (pid <= 0 || !(file = fopen(path, "r")))
        return 0;
    state = fgets(stat, sizeof stat, file) ? strrchr(stat, ')') : NULL;
    fclose(file);
    return state && state[1] == ' ' && state[2] != 'Z';
}

/* The pid of the running service, from mono-service's lock file, or 0 */
static int running_pid(const char *name)
{
    char path[4096];
    int pid = 0;
    service_file(path, sizeof path, name, ".lock");
    FILE *file = fopen(path, "r");
    if (file) {
        if (fscanf(file, "%d", &pid) != 1)
            pid = 0;
        fclose(file);
    }
    return alive(pid) ? pid : 0;
}

void *OpenSCManager(const char *machine, const char *database, int access)
{
    char path[4096];
    mkdir(state_dir(), 0755);
    snprintf(path, sizeof path, "%s/services", state_dir());
    mkdir(path, 0755);
    return &g_manager;
}

void *OpenService(void *manager, const char *name, int desiredAccess)
{
    char path[4096];
    service_file(path, sizeof path, name, "");
    if (manager != &g_manager || access(path, F_OK) != 0)
        return NULL;
    return strdup(name);
}

void *CreateService(void *manager, const char *name, const char *displayName, int desiredAccess, int serviceType, int startType,
                    int errorControl, const char *binaryPath, const char *loadOrderGroup, void *tagId,
                    const char *dependencies, const char *startName, const char *password)
{
    char path[4096];
    FILE *file;
    service_file(path, sizeof path, name, "");
    if (manager != &g_manager || access(path, F_OK) == 0 || !(file = fopen(path, "w")))
        return NULL;
    fprintf(file, "DisplayName=%s\nServiceType=%d\nStartType=%d\nBinaryPath=%s\n",
            displayName ? displayName : name, serviceType, startType, binaryPath);
    fclose(file);
    return strdup(name);
}

/* Runs the service's binary with mono-service, and returns once mono-service has written its lock file. */
BOOL StartService(void *service, int argc, const char **argv)
{
    char record[4096], line[4096], binary[4096] = "", lock[4096], lockOption[4200];
    FILE *file;
    pid_t pid;
    service_file(record, sizeof record, service, "");
    service_file(lock, sizeof lock, service, ".lock");
    if (running_pid(service) || !(file = fopen(record, "r")))
        return 0;
    while (fgets(line, sizeof line, file))
        if (strncmp(line, "BinaryPath=", 11) == 0)
            sscanf(line + 11, "%4095[^\n]", binary);
    fclose(file);
    windows_path(binary);
    char *slash = strrchr(binary, '/');
    if (!slash)
        return 0;
    *slash = 0;
    snprintf(lockOption, sizeof lockOption, "-l:%s", lock);
    unlink(lock);
    pid = fork();
    if (pid == 0) {
        setsid();
        freopen("/dev/null", "r", stdin);
        freopen("/dev/null", "w", stdout);
        freopen("/dev/null", "w", stderr);
        setenv("MONO_IOMAP", "all", 1);
        /* --no-daemon: mono-service stays this child, so that a start that fails is seen */
        if (chdir(binary) == 0)
            execlp("mono-service", "mono-service", "--no-daemon", lockOption, slash + 1, (char *)NULL);
        _exit(127);
    }
    for (int i = 0; pid > 0 && i < 200; i++) {
        if (running_pid(service))
            return 1;
        if (waitpid(pid, NULL, WNOHANG) == pid)
            return 0;
        usleep(50000);
    }
    return 0;
}

static void stop_process(int pid)
{
    SendServiceControl(pid, 1, 0, NULL, 0);
    kill(pid, SIGTERM);
    /* a child of this process is waited for until it is reaped (a killed mono's main thread is a zombie
       before its other threads end), any other process until it is gone */
    for (int i = 0; i < 300 && (waitpid(pid, NULL, WNOHANG) == 0 || alive(pid)); i++)
        usleep(50000);
}

/* A stop goes to the service's handler, then mono-service is ended; any other control goes to the handler. */
BOOL ControlService(void *service, int control, SERVICE_STATUS *status)
{
    int pid = running_pid(service), result = -1;
    if (pid && control == 1)
        stop_process(pid), result = 0;
    else if (pid)
        result = SendServiceControl(pid, control, 0, NULL, 0);
    memset(status, 0, sizeof *status);
    status->dwServiceType = 0x10;
    status->dwCurrentState = running_pid(service) ? 4 : 1;   /* SERVICE_RUNNING, SERVICE_STOPPED */
    return result == 0;
}

BOOL DeleteService(void *service)
{
    char path[4096];
    service_file(path, sizeof path, service, "");
    return unlink(path) == 0;
}

BOOL CloseServiceHandle(void *handle)
{
    if (handle && handle != &g_manager)
        free(handle);
    return handle != NULL;
}

#ifdef SC_MAIN
/* sc: sends controls to a running service, named as installed or by its process id */

static int target(const char *service)
{
    return strspn(service, "0123456789") == strlen(service) ? atoi(service) : running_pid(service);
}

static int parse_guid(const char *text, uint8_t guid[16])
{
    unsigned int data1, data2, data3, b[8];
    if (sscanf(text, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &data1, &data2, &data3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    memcpy(guid, &data1, 4);   /* the Windows layout: the first three fields little-endian */
    guid[4] = data2, guid[5] = data2 >> 8, guid[6] = data3, guid[7] = data3 >> 8;
    for (int i = 0; i < 8; i++)
        guid[8 + i] = b[i];
    return 1;
}

int main(int argc, char **argv)
{
    const char *command = argc > 1 ? argv[1] : "";
    int pid = argc > 2 ? target(argv[2]) : 0, result = -1;
    if (!strcmp(command, "ac") || !strcmp(command, "battery")) {
        char path[4096];
        int ac = !strcmp(command, "ac");
        struct { uint8_t PowerSetting[16]; uint32_t DataLength, Data; } setting = { {0}, 4, ac ? 0 : 1 };
        snprintf(path, sizeof path, "%s/power", state_dir());
        mkdir(state_dir(), 0755);
        FILE *file = fopen(path, "w");
        if (!file || fputs(ac ? "AC" : "DC", file) < 0 || fclose(file) != 0)
            return perror(path), 1;
        if (argc == 2)
            return 0;
        parse_guid("{5D3E9A59-E9D5-4B00-A6BD-FF34FF516548}", setting.PowerSetting);   /* GUID_ACDC_POWER_SOURCE */
        result = pid ? SendServiceControl(pid, 13, 0x8013, &setting, sizeof setting) : -1;  /* PBT_POWERSETTINGCHANGE */
    } else if (!strcmp(command, "stop") && pid) {
        stop_process(pid);
        result = alive(pid) ? -1 : 0;
    } else if (!strcmp(command, "control") && argc == 4 && pid) {
        result = SendServiceControl(pid, (int)strtol(argv[3], NULL, 0), 0, NULL, 0);
    } else if (!strcmp(command, "resume") && pid) {
        result = SendServiceControl(pid, 13, 18, NULL, 0);   /* PBT_APMRESUMEAUTOMATIC */
    } else if ((!strcmp(command, "arrival") || !strcmp(command, "removal")) && argc == 5 && pid) {
        /* DEV_BROADCAST_DEVICEINTERFACE_W. Mono reads a ByValArray of char as 8-bit text whatever the CharSet,
           so the name goes one byte a character, in the room that the UTF-16 name takes on Windows. */
        struct { int32_t dbcc_size, dbcc_devicetype, dbcc_reserved; uint8_t dbcc_classguid[16]; char dbcc_name[510]; } device = { 0, 5 };
        size_t length = strlen(argv[4]);
        if (!parse_guid(argv[3], device.dbcc_classguid) || length >= 255)
            return fprintf(stderr, "sc: a class GUID such as {5B45201D-F2F2-4F3B-85BB-30FF1F953599} and a shorter device name\n"), 2;
        for (size_t i = 0; i < length; i++)
            device.dbcc_name[i] = argv[4][i];
        device.dbcc_size = 28 + 2 * (length + 1);
        result = SendServiceControl(pid, 11, command[0] == 'a' ? 0x8000 : 0x8004, &device, sizeof device);  /* DBT_DEVICEARRIVAL, DBT_DEVICEREMOVECOMPLETE */
    } else if (argc < 3 || !pid) {
        fprintf(stderr, "usage: sc ac|battery [SERVICE]\n"
                        "       sc stop|resume SERVICE\n"
                        "       sc control SERVICE CODE\n"
                        "       sc arrival|removal SERVICE {CLASS-GUID} DEVICE-NAME\n"
                        "SERVICE is an installed service's name or a process id; it must be running\n");
        return 2;
    }
    if (result != 0)
        fprintf(stderr, "sc: %s was not delivered\n", command);
    return result != 0;
}
#endif
