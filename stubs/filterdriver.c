/*
 * Stand-in for the ZenriVik file-system filter driver (a kernel device, not rebuilt here).
 *
 * It plays the driver's side of the communication port that stubs/win32.c connects to: it
 * listens on the Unix socket of the port (same folder setting, ZENRIVIK_PORT_DIR), takes one
 * helper, and sends it one message per line of its standard input, in the driver's layout:
 * FILTER_MESSAGE_HEADER (ReplyLength, MessageId), then protocol version, message type, sequence,
 * pid, thread id, desired access, share access, disposition, path length in bytes and the UTF-16
 * NT path, 2100 bytes in all. For a request it waits for the reply and prints it.
 *
 *   usage: zenrivik-filterdriver [--port \ZenriVikFilterPort] [--version 2]
 *   input lines:  request <pid> <NT path>     (a reply is wanted)
 *                 notify <pid> <NT path>      (ReplyLength 0, no reply)
 *   output lines: listening <socket path>
 *                 connected
 *                 reply id=<message id> status=0x<status> verdict=<verdict> seq=<sequence>
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>
#include "port.h"

#define MESSAGE_SIZE 2100
#define PATH_OFFSET 52

static void put32(uint8_t *at, uint32_t value)
{
    for (int i = 0; i < 4; i++) at[i] = (uint8_t)(value >> (8 * i));
}

static uint32_t get32(const uint8_t *at)
{
    return at[0] | at[1] << 8 | at[2] << 16 | (uint32_t)at[3] << 24;
}

static int transfer(int fd, uint8_t *buffer, size_t size, int sending)
{
    size_t done = 0;
    while (done < size)
    {
        ssize_t n = sending ? send(fd, buffer + done, size - done, MSG_NOSIGNAL) : read(fd, buffer + done, size - done);
        if (n <= 0) return 0;
        done += (size_t)n;
    }
    return 1;
}

int main(int argc, char **argv)
{
    const char *name = "\\ZenriVikFilterPort";
    uint32_t version = 2;
    for (int i = 1; i + 1 < argc; i++)
    {
        if (strcmp(argv[i], "--port") == 0) name = argv[++i];
        else if (strcmp(argv[i], "--version") == 0) version = (uint32_t)atoi(argv[++i]);
    }
    struct sockaddr_un address;
    port_address(&address, name);

    int listener = socket(AF_UNIX, SOCK_STREAM, 0);
    unlink(address.sun_path);
    if (listener < 0 || bind(listener, (struct sockaddr *)&address, sizeof address) != 0 || listen(listener, 1) != 0)
    {
        perror("filterdriver: port");
        return 1;
    }
    printf("listening %s\n", address.sun_path);
    fflush(stdout);
    int helper = accept(listener, NULL, NULL);
    close(listener);
    unlink(address.sun_path);
    if (helper < 0)
    {
        perror("filterdriver: accept");
        return 1;
    }
    printf("connected\n");
    fflush(stdout);

    char line[4096];
    uint32_t sequence = 0;
    while (fgets(line, sizeof line, stdin) != NULL)
    {
        char kind[16], path[2048];
        int pid;
        if (sscanf(line, "%15s %d %2047[^\n]", kind, &pid, path) != 3) continue;
        int request = strcmp(kind, "request") == 0;
        uint8_t message[4 + MESSAGE_SIZE];
        uint8_t *m = message + 4;
        memset(message, 0, sizeof message);
        put32(message, MESSAGE_SIZE);
        sequence++;
        uint64_t id = 1000 + sequence;
        put32(m, request ? 36 : 0);                         /* ReplyLength */
        put32(m + 8, (uint32_t)id);
        put32(m + 12, (uint32_t)(id >> 32));
        put32(m + 16, version);
        put32(m + 20, request ? 1 : 2);                     /* message type: open, or close notice */
        put32(m + 24, sequence);
        put32(m + 28, (uint32_t)pid);
        put32(m + 32, (uint32_t)pid);                       /* thread id */
        put32(m + 36, request ? 0x120089 : 0);              /* FILE_GENERIC_READ */
        put32(m + 40, 7);                                   /* share read, write, delete */
        put32(m + 44, 1);                                   /* FILE_OPEN */
        size_t chars = strlen(path);
        if (chars > 1023) chars = 1023;
        put32(m + 48, (uint32_t)(chars * 2));
        for (size_t i = 0; i < chars; i++) m[PATH_OFFSET + 2 * i] = (uint8_t)path[i];
        if (!transfer(helper, message, sizeof message, 1)) break;
        if (!request) continue;
        uint8_t header[4], reply[64];
        if (!transfer(helper, header, 4, 0)) break;
        uint32_t length = get32(header);
        if (length > sizeof reply || !transfer(helper, reply, length, 0) || length < 36) break;
        printf("reply id=%llu status=0x%08X verdict=%u seq=%u\n",
               (unsigned long long)get32(reply + 8) | (unsigned long long)get32(reply + 12) << 32,
               get32(reply + 20), get32(reply + 24), get32(reply + 32));
        fflush(stdout);
    }
    /* Waits for the helper to close the port. */
    uint8_t rest[256];
    while (read(helper, rest, sizeof rest) > 0)
    {
    }
    close(helper);
    return 0;
}
