/*
 * Stand-in for the kernel32 named-pipe calls that the library declares (CreateFile on
 * \\.\PIPE\NAME, ReadFile, WriteFile, FlushFileBuffers, CreateNamedPipe, ConnectNamedPipe,
 * DisconnectNamedPipe), for Mono on Linux. Each pipe name is a Unix-domain socket in the folder
 * named by AGENT_PIPE_DIR (default: TMPDIR or /tmp, then agent-pipes). One listening socket serves
 * a name; each CreateNamedPipe hands out a placeholder descriptor for one instance, and
 * ConnectNamedPipe accepts a client onto that same descriptor. Failures leave errno set, which
 * Mono reports as the last Win32 error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

typedef intptr_t HANDLE;
#define INVALID_HANDLE ((HANDLE)-1)
#define MAX_PIPES 64
#define MAX_FDS 4096

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { char name[108]; int listener; } pipes[MAX_PIPES];
static int pipeCount;
static int listenerOf[MAX_FDS];   /* instance descriptor -> listening socket + 1 */

/* Copies the name after \\.\PIPE\ out of a UTF-16 path into the socket address. */
static int socket_address(const uint16_t *path, struct sockaddr_un *address, char *name, size_t size)
{
    char ascii[512];
    size_t i = 0;
    for (; path[i] && i < sizeof(ascii) - 1; i++) {
        ascii[i] = (char)path[i];
    }
    ascii[i] = 0;
    if (strncasecmp(ascii, "\\\\.\\pipe\\", 9) != 0 || !ascii[9]) {
        errno = ENOENT;
        return -1;
    }
    snprintf(name, size, "%s", ascii + 9);

    const char *dir = getenv("AGENT_PIPE_DIR");
    char fallback[256];
    if (!dir || !*dir) {
        const char *tmp = getenv("TMPDIR");
        snprintf(fallback, sizeof(fallback), "%s/agent-pipes", tmp && *tmp ? tmp : "/tmp");
        dir = fallback;
    }
    mkdir(dir, 0777);
    memset(address, 0, sizeof(*address));
    address->sun_family = AF_UNIX;
    if (snprintf(address->sun_path, sizeof(address->sun_path), "%s/%s", dir, name) >= (int)sizeof(address->sun_path)) {
        errno = ENAMETOOLONG;
        return -1;
    }
    return 0;
}

HANDLE CreateFile(const uint16_t *fileName, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, HANDLE templateFile)
{
    struct sockaddr_un address;
    char name[108];
    if (socket_address(fileName, &address, name, sizeof(name)) != 0) {
        return INVALID_HANDLE;
    }
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) {
        return INVALID_HANDLE;
    }
    if (connect(fd, (struct sockaddr *)&address, sizeof(address)) != 0) {
        int error = errno;
        close(fd);
        errno = error;
        return INVALID_HANDLE;
    }
    return fd;
}

HANDLE CreateNamedPipe(const uint16_t *pipeName, uint32_t openMode, uint32_t pipeMode, uint32_t maxInstances,
                       uint32_t outBufferSize, uint32_t inBufferSize, uint32_t defaultTimeout, void *security)
{
    struct sockaddr_un address;
    char name[108];
    if (socket_address(pipeName, &address, name, sizeof(name)) != 0) {
        return INVALID_HANDLE;
    }

    pthread_mutex_lock(&lock);
    int listener = -1;
    for (int i = 0; i < pipeCount; i++) {
        if (strcmp(pipes[i].name, name) == 0) {
            listener = pipes[i].listener;
        }
    }
    if (listener < 0 && pipeCount < MAX_PIPES) {
        listener = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        unlink(address.sun_path);
        if (listener >= 0 && (bind(listener, (struct sockaddr *)&address, sizeof(address)) != 0 || listen(listener, 16) != 0)) {
            int error = errno;
            close(listener);
            listener = -1;
            errno = error;
        }
        if (listener >= 0) {
            snprintf(pipes[pipeCount].name, sizeof(pipes[pipeCount].name), "%s", name);
            pipes[pipeCount++].listener = listener;
        }
    }

    int instance = listener < 0 ? -1 : socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (instance >= MAX_FDS) {
        close(instance);
        instance = -1;
        errno = EMFILE;
    }
    if (instance >= 0) {
        listenerOf[instance] = listener + 1;
    }
    pthread_mutex_unlock(&lock);
    return instance < 0 ? INVALID_HANDLE : instance;
}

int ConnectNamedPipe(HANDLE pipe, void *overlapped)
{
    int listener = (pipe >= 0 && pipe < MAX_FDS) ? listenerOf[pipe] - 1 : -1;
    if (listener < 0) {
        errno = EBADF;
        return 0;
    }
    int client;
    do {
        client = accept4(listener, NULL, NULL, SOCK_CLOEXEC);
    } while (client < 0 && errno == EINTR);
    if (client < 0) {
        return 0;
    }
    dup2(client, (int)pipe);
    close(client);
    return 1;
}

int DisconnectNamedPipe(HANDLE pipe)
{
    if (pipe >= 0 && pipe < MAX_FDS) {
        listenerOf[pipe] = 0;
    }
    shutdown((int)pipe, SHUT_RDWR);
    return close((int)pipe) == 0;
}

int ReadFile(HANDLE file, uint8_t *buffer, uint32_t toRead, uint32_t *bytesRead, void *overlapped)
{
    uint32_t total = 0;
    while (total < toRead) {
        ssize_t got = recv((int)file, buffer + total, toRead - total, 0);
        if (got < 0 && errno == EINTR) {
            continue;
        }
        if (got < 0) {
            *bytesRead = total;
            return 0;
        }
        if (got == 0) {
            break;
        }
        total += (uint32_t)got;
    }
    *bytesRead = total;
    return 1;
}

int WriteFile(HANDLE file, const uint8_t *buffer, uint32_t toWrite, uint32_t *bytesWritten, void *overlapped)
{
    uint32_t total = 0;
    while (total < toWrite) {
        ssize_t sent = send((int)file, buffer + total, toWrite - total, MSG_NOSIGNAL);
        if (sent < 0 && errno == EINTR) {
            continue;
        }
        if (sent < 0) {
            *bytesWritten = total;
            return 0;
        }
        total += (uint32_t)sent;
    }
    *bytesWritten = total;
    return 1;
}

int FlushFileBuffers(HANDLE file)
{
    return 1;
}
