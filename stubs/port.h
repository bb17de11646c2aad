/*
 * Part of the stand-ins (stubs/win32.c and stubs/filterdriver.c): the Unix socket that stands for
 * a filter communication port, "<folder>/<name>.sock". The folder is ZENRIVIK_PORT_DIR, else
 * TMPDIR, else /tmp; the name loses its leading backslashes and has its other ones turned to '_'.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/un.h>

static void port_address(struct sockaddr_un *address, const char *name)
{
    const char *dir = getenv("ZENRIVIK_PORT_DIR");
    if (dir == NULL || *dir == '\0') dir = getenv("TMPDIR");
    if (dir == NULL || *dir == '\0') dir = "/tmp";
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    size_t at = (size_t)snprintf(address->sun_path, sizeof address->sun_path, "%s/", dir);
    while (*name == '\\') name++;
    for (; *name && at + 6 < sizeof address->sun_path; name++)
        address->sun_path[at++] = (*name == '\\' || *name == '/') ? '_' : *name;
    strcpy(address->sun_path + at, ".sock");
}
