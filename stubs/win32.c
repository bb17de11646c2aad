/*
 * Stand-in for kernel32.dll and fltlib.dll on Linux (not the real Windows libraries).
 *
 * Mono loads this library for the memory reader and the filter helper through the dllmap lines
 * in their .config files. It does the real work with what Linux has: process memory through
 * /proc/PID/maps and /proc/PID/mem, events with pthreads, and the filter driver's communication
 * port as a Unix socket. Processes, events and ports share one handle table. Win32 error codes go
 * to errno, where Mono's SetLastError reads them.
 *
 * Settings (environment):
 *   ZENRIVIK_PORT_DIR     folder of the port sockets (default TMPDIR, else /tmp);
 *                         port "\Name" is the socket "<folder>/Name.sock"
 *   ZENRIVIK_DOS_DEVICES  the drive table QueryDosDevice answers from, for example
 *                         "C:=\Device\HarddiskVolume3;D:=\Device\HarddiskVolume4"
 *                         (default "C:=\Device\HarddiskVolume3")
 *
 * Wire format on the port, both ways: a 4-byte little-endian length, then that many bytes.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>
#include "port.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_PARTIAL_COPY 299
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define ERROR_NOACCESS 998
#define ERROR_BROKEN_PIPE 109
#define HRESULT_FROM_WIN32(x) ((int32_t)(((x) & 0xFFFF) | 0x80070000))

#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_MAPPED 0x40000
#define MEM_IMAGE 0x1000000
#define USER_SPACE_END 0x800000000000ULL

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

typedef uint16_t WCHAR;

typedef struct
{
    void *BaseAddress;
    void *AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State;
    uint32_t Protect;
    uint32_t Type;
} MEMORY_BASIC_INFORMATION;

typedef struct
{
    uintptr_t Internal;
    uintptr_t InternalHigh;
    uint32_t Offset;
    uint32_t OffsetHigh;
    void *hEvent;
} OVERLAPPED;

enum kind { FREE_SLOT, PROCESS, EVENT, PORT };

typedef struct
{
    pthread_mutex_t lock;
    pthread_cond_t changed;
    int manual;
    int signalled;
} event_t;

typedef struct
{
    int fd;
    int references;          /* the handle and a pending read each hold one */
    pthread_mutex_t lock;
    int pending;             /* a read has been started and not yet reported */
    int done;                /* the pending read has ended */
    int error;               /* its Win32 error, 0 on success */
    uint32_t transferred;
    uint8_t *target;
    uint32_t capacity;
    void *event;
} port_t;

typedef struct
{
    enum kind kind;
    int pid;
    int fd;
    event_t *event;
    port_t *port;
} object_t;

#define MAX_HANDLES 1024
static object_t table[MAX_HANDLES];
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

static void *new_handle(object_t object)
{
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (table[i].kind == FREE_SLOT)
        {
            table[i] = object;
            pthread_mutex_unlock(&table_lock);
            return (void *)(uintptr_t)((i + 1) * 4);
        }
    }
    pthread_mutex_unlock(&table_lock);
    errno = 4; /* ERROR_TOO_MANY_OPEN_FILES */
    return NULL;
}

/* Copies the object behind a handle; 0, with ERROR_INVALID_HANDLE, when the handle is not one of
   ours or not of that kind. */
static int lookup(void *handle, enum kind kind, object_t *out)
{
    uintptr_t value = (uintptr_t)handle;
    out->kind = FREE_SLOT;
    if (value != 0 && value % 4 == 0 && value / 4 <= MAX_HANDLES)
    {
        pthread_mutex_lock(&table_lock);
        *out = table[value / 4 - 1];
        pthread_mutex_unlock(&table_lock);
    }
    if (out->kind == kind) return 1;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

static void release_port(port_t *port)
{
    pthread_mutex_lock(&port->lock);
    int left = --port->references;
    pthread_mutex_unlock(&port->lock);
    if (left > 0) return;
    pthread_mutex_destroy(&port->lock);
    free(port);
}

int CloseHandle(void *handle)
{
    uintptr_t value = (uintptr_t)handle;
    if (value == 0 || value % 4 != 0 || value / 4 > MAX_HANDLES)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    pthread_mutex_lock(&table_lock);
    object_t object = table[value / 4 - 1];
    table[value / 4 - 1].kind = FREE_SLOT;
    pthread_mutex_unlock(&table_lock);
    switch (object.kind)
    {
    case PROCESS:
        close(object.fd);
        return 1;
    case EVENT:
        pthread_cond_destroy(&object.event->changed);
        pthread_mutex_destroy(&object.event->lock);
        free(object.event);
        return 1;
    case PORT:
        /* Wakes a read still blocked on the socket; it then drops its own reference. */
        shutdown(object.port->fd, SHUT_RDWR);
        close(object.port->fd);
        release_port(object.port);
        return 1;
    default:
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
}

uint32_t GetCurrentProcessId(void)
{
    return (uint32_t)getpid();
}

/* ---- process memory ------------------------------------------------------------------------ */

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char path[64];
    struct stat info;
    (void)access;
    (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || stat(path, &info) != 0)
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0)
    {
        errno = (errno == ENOENT || errno == ESRCH) ? ERROR_INVALID_PARAMETER : ERROR_ACCESS_DENIED;
        return NULL;
    }
    object_t object = { PROCESS, pid, fd, NULL, NULL };
    void *handle = new_handle(object);
    if (handle == NULL) close(fd);
    return handle;
}

static uint32_t page_protection(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (x) return w ? 0x40 : (r ? 0x20 : 0x10);   /* PAGE_EXECUTE_READWRITE, _READ, PAGE_EXECUTE */
    if (w) return 0x04;                            /* PAGE_READWRITE */
    if (r) return 0x02;                            /* PAGE_READONLY */
    return 0x01;                                   /* PAGE_NOACCESS */
}

static uint32_t region_type(const char *name)
{
    struct stat info;
    if (name[0] == '\0' || name[0] == '[') return MEM_PRIVATE;
    if (strstr(name, ".so") != NULL) return MEM_IMAGE;
    if (stat(name, &info) == 0 && S_ISREG(info.st_mode) && (info.st_mode & 0111) != 0) return MEM_IMAGE;
    return MEM_MAPPED;
}

/* Describes the mapping that holds address, or the free gap before the next one; 0 past the last. */
size_t VirtualQueryEx(void *process, void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    object_t object;
    if (!lookup(process, PROCESS, &object)) return 0;
    if (length < sizeof(MEMORY_BASIC_INFORMATION))
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    char path[64], line[4096 + 128];
    snprintf(path, sizeof path, "/proc/%d/maps", object.pid);
    FILE *maps = fopen(path, "r");
    if (maps == NULL)
    {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    unsigned long long wanted = (unsigned long long)(uintptr_t)address & ~0xFFFULL;
    size_t result = 0;
    while (fgets(line, sizeof line, maps) != NULL)
    {
        unsigned long long start, end;
        char perms[8] = "";
        int name_at = 0;
        if (sscanf(line, "%llx-%llx %7s %*s %*s %*s %n", &start, &end, perms, &name_at) < 3) continue;
        if (end <= wanted) continue;
        if (start >= USER_SPACE_END) break;
        char *name = line + name_at;
        name[strcspn(name, "\n")] = '\0';
        memset(info, 0, sizeof *info);
        info->BaseAddress = (void *)(uintptr_t)wanted;
        if (start > wanted)
        {
            info->RegionSize = (size_t)(start - wanted);
            info->State = MEM_FREE;
            info->Protect = 0x01;
        }
        else
        {
            info->AllocationBase = (void *)(uintptr_t)start;
            info->RegionSize = (size_t)(end - wanted);
            info->State = MEM_COMMIT;
            info->Protect = info->AllocationProtect = page_protection(perms);
            info->Type = region_type(name);
        }
        result = sizeof *info;
        break;
    }
    fclose(maps);
    if (result == 0) errno = ERROR_INVALID_PARAMETER;
    return result;
}

int ReadProcessMemory(void *process, const void *address, void *buffer, size_t size, size_t *read)
{
    object_t object;
    if (read != NULL) *read = 0;
    if (!lookup(process, PROCESS, &object)) return 0;
    size_t total = 0;
    while (total < size)
    {
        ssize_t got = pread(object.fd, (char *)buffer + total, size - total, (off_t)((uintptr_t)address + total));
        if (got <= 0) break;
        total += (size_t)got;
    }
    if (read != NULL) *read = total;
    if (total == size) return 1;
    errno = total > 0 ? ERROR_PARTIAL_COPY : ERROR_NOACCESS;
    return 0;
}

/* ---- events -------------------------------------------------------------------------------- */

void *CreateEvent(void *attributes, int manual, int initial, const WCHAR *name)
{
    (void)attributes;
    (void)name;
    event_t *event = calloc(1, sizeof *event);
    pthread_mutex_init(&event->lock, NULL);
    pthread_cond_init(&event->changed, NULL);
    event->manual = manual;
    event->signalled = initial;
    object_t object = { EVENT, 0, -1, event, NULL };
    void *handle = new_handle(object);
    if (handle == NULL) free(event);
    return handle;
}

static int set_event_state(void *handle, int state)
{
    object_t object;
    if (!lookup(handle, EVENT, &object)) return 0;
    pthread_mutex_lock(&object.event->lock);
    object.event->signalled = state;
    if (state) pthread_cond_broadcast(&object.event->changed);
    pthread_mutex_unlock(&object.event->lock);
    return 1;
}

int SetEvent(void *handle)
{
    return set_event_state(handle, 1);
}

int ResetEvent(void *handle)
{
    return set_event_state(handle, 0);
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    object_t object;
    if (!lookup(handle, EVENT, &object)) return WAIT_FAILED;
    event_t *event = object.event;
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    uint32_t result = WAIT_OBJECT_0;
    pthread_mutex_lock(&event->lock);
    while (!event->signalled)
    {
        int rc = milliseconds == INFINITE
            ? pthread_cond_wait(&event->changed, &event->lock)
            : pthread_cond_timedwait(&event->changed, &event->lock, &deadline);
        if (rc == ETIMEDOUT && !event->signalled)
        {
            result = WAIT_TIMEOUT;
            break;
        }
    }
    if (result == WAIT_OBJECT_0 && !event->manual) event->signalled = 0;
    pthread_mutex_unlock(&event->lock);
    return result;
}

/* ---- filter communication port ------------------------------------------------------------- */

static int read_all(int fd, void *buffer, size_t size)
{
    size_t total = 0;
    while (total < size)
    {
        ssize_t got = read(fd, (char *)buffer + total, size - total);
        if (got < 0 && errno == EINTR) continue;
        if (got <= 0) return 0;
        total += (size_t)got;
    }
    return 1;
}

static int write_all(int fd, const void *buffer, size_t size)
{
    size_t total = 0;
    while (total < size)
    {
        ssize_t put = send(fd, (const char *)buffer + total, size - total, MSG_NOSIGNAL);
        if (put < 0 && errno == EINTR) continue;
        if (put <= 0) return 0;
        total += (size_t)put;
    }
    return 1;
}

/* Reads one frame into target; returns a Win32 error, 0 on success, with the bytes in *copied. */
static int read_frame(int fd, uint8_t *target, uint32_t capacity, uint32_t *copied)
{
    uint8_t header[4];
    *copied = 0;
    if (!read_all(fd, header, 4)) return ERROR_BROKEN_PIPE;
    uint32_t length = header[0] | header[1] << 8 | header[2] << 16 | (uint32_t)header[3] << 24;
    uint8_t *frame = malloc(length ? length : 1);
    if (!read_all(fd, frame, length))
    {
        free(frame);
        return ERROR_BROKEN_PIPE;
    }
    *copied = length < capacity ? length : capacity;
    memcpy(target, frame, *copied);
    free(frame);
    return length > capacity ? ERROR_INSUFFICIENT_BUFFER : 0;
}

static void *pending_read(void *argument)
{
    port_t *port = argument;
    uint32_t copied;
    int error = read_frame(port->fd, port->target, port->capacity, &copied);
    pthread_mutex_lock(&port->lock);
    port->done = 1;
    port->error = error;
    port->transferred = copied;
    void *event = port->event;
    pthread_mutex_unlock(&port->lock);
    SetEvent(event);
    release_port(port);
    return NULL;
}

int FilterConnectCommunicationPort(const WCHAR *name, uint32_t options, const void *context, uint16_t context_size,
                                   void *security, void **port_handle)
{
    (void)options;
    (void)context;
    (void)context_size;
    (void)security;
    *port_handle = NULL;
    struct sockaddr_un address;
    char ascii[sizeof address.sun_path];
    size_t length = 0;
    for (; name[length] && length + 1 < sizeof ascii; length++) ascii[length] = name[length] > 0x7E ? '_' : (char)name[length];
    ascii[length] = '\0';
    port_address(&address, ascii);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) return HRESULT_FROM_WIN32(ERROR_ACCESS_DENIED);
    if (connect(fd, (struct sockaddr *)&address, sizeof address) != 0)
    {
        int missing = errno == ENOENT || errno == ECONNREFUSED;
        close(fd);
        return HRESULT_FROM_WIN32(missing ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED);
    }
    port_t *port = calloc(1, sizeof *port);
    port->fd = fd;
    port->references = 1;
    pthread_mutex_init(&port->lock, NULL);
    object_t object = { PORT, 0, -1, NULL, port };
    *port_handle = new_handle(object);
    if (*port_handle == NULL)
    {
        close(fd);
        release_port(port);
        return HRESULT_FROM_WIN32(4);
    }
    return 0;
}

/* Without an OVERLAPPED, waits for the next message; with one, answers ERROR_IO_PENDING and a
   thread fills the buffer and signals the OVERLAPPED's event when the message arrives. */
int FilterGetMessage(void *port_handle, uint8_t *buffer, uint32_t size, OVERLAPPED *overlapped)
{
    object_t object;
    if (!lookup(port_handle, PORT, &object)) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    port_t *port = object.port;
    if (overlapped == NULL)
    {
        uint32_t copied;
        int error = read_frame(port->fd, buffer, size, &copied);
        return error ? HRESULT_FROM_WIN32(error) : 0;
    }
    pthread_mutex_lock(&port->lock);
    if (port->pending && !port->done)
    {
        pthread_mutex_unlock(&port->lock);
        return HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    }
    port->pending = 1;
    port->done = 0;
    port->error = 0;
    port->transferred = 0;
    port->target = buffer;
    port->capacity = size;
    port->event = overlapped->hEvent;
    port->references++;
    pthread_mutex_unlock(&port->lock);
    overlapped->Internal = 0x103; /* STATUS_PENDING */
    pthread_t thread;
    if (pthread_create(&thread, NULL, pending_read, port) != 0)
    {
        release_port(port);
        return HRESULT_FROM_WIN32(8);
    }
    pthread_detach(thread);
    return HRESULT_FROM_WIN32(ERROR_IO_PENDING);
}

int GetOverlappedResult(void *file, OVERLAPPED *overlapped, uint32_t *transferred, int wait)
{
    object_t object;
    *transferred = 0;
    if (!lookup(file, PORT, &object)) return 0;
    port_t *port = object.port;
    if (wait && overlapped->hEvent != NULL) WaitForSingleObject(overlapped->hEvent, INFINITE);
    pthread_mutex_lock(&port->lock);
    int done = port->pending && port->done;
    int error = port->error;
    uint32_t bytes = port->transferred;
    if (done) port->pending = 0;
    pthread_mutex_unlock(&port->lock);
    if (!done)
    {
        errno = ERROR_IO_INCOMPLETE;
        return 0;
    }
    overlapped->Internal = 0;
    overlapped->InternalHigh = bytes;
    *transferred = bytes;
    if (error)
    {
        errno = error;
        return 0;
    }
    return 1;
}

int FilterReplyMessage(void *port_handle, const uint8_t *reply, uint32_t size)
{
    object_t object;
    if (!lookup(port_handle, PORT, &object)) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    uint8_t header[4] = { (uint8_t)size, (uint8_t)(size >> 8), (uint8_t)(size >> 16), (uint8_t)(size >> 24) };
    if (!write_all(object.port->fd, header, 4) || !write_all(object.port->fd, reply, size))
        return HRESULT_FROM_WIN32(ERROR_BROKEN_PIPE);
    return 0;
}

int FilterCloseHandle(void *port_handle)
{
    object_t object;
    if (!lookup(port_handle, PORT, &object)) return HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
    CloseHandle(port_handle);
    return 0;
}

/* ---- drive letters ------------------------------------------------------------------------- */

uint32_t QueryDosDevice(const WCHAR *device, WCHAR *target, uint32_t max)
{
    const char *table = getenv("ZENRIVIK_DOS_DEVICES");
    if (table == NULL || *table == '\0') table = "C:=\\Device\\HarddiskVolume3";
    char wanted[16];
    size_t length = 0;
    for (; device != NULL && device[length] && length + 1 < sizeof wanted; length++)
        wanted[length] = (char)device[length];
    wanted[length] = '\0';
    while (device != NULL && *table)
    {
        const char *end = strchr(table, ';');
        size_t entry = end ? (size_t)(end - table) : strlen(table);
        const char *equals = memchr(table, '=', entry);
        if (equals != NULL && (size_t)(equals - table) == length && strncasecmp(table, wanted, length) == 0)
        {
            size_t chars = entry - (size_t)(equals + 1 - table);
            if (chars + 2 > max)
            {
                errno = ERROR_INSUFFICIENT_BUFFER;
                return 0;
            }
            for (size_t i = 0; i < chars; i++) target[i] = (unsigned char)equals[1 + i];
            target[chars] = 0;
            target[chars + 1] = 0;
            return (uint32_t)(chars + 2);
        }
        table += entry + (end ? 1 : 0);
    }
    errno = ERROR_FILE_NOT_FOUND;
    return 0;
}
