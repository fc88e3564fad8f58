/* Stand-in for Windows' iphlpapi.dll: GetExtendedTcpTable / GetExtendedUdpTable for AF_INET with
 * owning pids (TCP_TABLE_OWNER_PID_LISTENER/CONNECTIONS/ALL, UDP_TABLE_OWNER_PID), read from
 * /proc/net/tcp, /proc/net/udp and the socket inodes under /proc/<pid>/fd. PortOwnership reads
 * who owns the core's ports through them. Sockets of processes this user cannot see get pid 0. */
#include <arpa/inet.h>
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint32_t DWORD;
enum { AF_INET_WINDOWS = 2, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122 };
enum { TCP_OWNER_PID_LISTENER = 3, TCP_OWNER_PID_CONNECTIONS = 4, TCP_OWNER_PID_ALL = 5, UDP_OWNER_PID = 1 };
enum { LINUX_TCP_LISTEN = 10, MIB_TCP_STATE_LISTEN = 2 };
/* MIB_TCPROW_OWNER_PID; a MIB_UDPROW_OWNER_PID is its first two fields plus the pid. */
typedef struct { DWORD state, localAddr, localPort, remoteAddr, remotePort, owningPid; } Row;
typedef struct { unsigned long inode; DWORD pid; } Owner;

static int ByInode(const void *a, const void *b)
{
    unsigned long x = ((const Owner *)a)->inode, y = ((const Owner *)b)->inode;
    return x < y ? -1 : x > y;
}

/* Every "socket:[inode]" link under /proc/<pid>/fd, sorted by inode for lookup. */
static Owner *Owners(size_t *count)
{
    size_t capacity = 256;
    Owner *owners = malloc(capacity * sizeof *owners);
    *count = 0;
    DIR *proc = opendir("/proc");
    for (struct dirent *process; proc && (process = readdir(proc));)
    {
        if (!isdigit((unsigned char)process->d_name[0])) continue;
        char path[600], link[64];
        snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
        DIR *fds = opendir(path);
        for (struct dirent *fd; fds && (fd = readdir(fds));)
        {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", process->d_name, fd->d_name);
            ssize_t length = readlink(path, link, sizeof link - 1);
            unsigned long inode;
            if (length <= 0) continue;
            link[length] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            if (*count == capacity) owners = realloc(owners, (capacity *= 2) * sizeof *owners);
            owners[(*count)++] = (Owner){ inode, (DWORD)strtoul(process->d_name, NULL, 10) };
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
    qsort(owners, *count, sizeof *owners, ByInode);
    return owners;
}

/* Linux tcp_states numbering to MIB_TCP_STATE. */
static DWORD State(unsigned linux_state)
{
    static const DWORD map[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    return linux_state < sizeof map / sizeof *map ? map[linux_state] : 0;
}

static int Compare(const void *a, const void *b)
{
    const Row *x = a, *y = b;
    uint64_t p = (uint64_t)ntohl(x->localAddr) << 16 | ntohs((uint16_t)x->localPort), q = (uint64_t)ntohl(y->localAddr) << 16 | ntohs((uint16_t)y->localPort);
    if (p != q) return p < q ? -1 : 1;
    p = (uint64_t)ntohl(x->remoteAddr) << 16 | ntohs((uint16_t)x->remotePort); q = (uint64_t)ntohl(y->remoteAddr) << 16 | ntohs((uint16_t)y->remotePort);
    return p < q ? -1 : p > q;
}

/* Reads /proc/net/<file>, keeps the rows the class asks for, and writes a MIB_*TABLE_OWNER_PID of
 * rows of rowSize bytes (24 for TCP, 12 for UDP). */
static DWORD Table(const char *file, int tcp, int tableClass, void *table, DWORD *size, int order)
{
    FILE *input = fopen(file, "r");
    if (!input) return ERROR_INVALID_PARAMETER;
    size_t count = 0, capacity = 64, owned;
    Row *rows = malloc(capacity * sizeof *rows);
    Owner *owners = Owners(&owned);
    char line[512];
    fgets(line, sizeof line, input); /* header */
    while (fgets(line, sizeof line, input))
    {
        unsigned localAddr, localPort, remoteAddr, remotePort, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                &localAddr, &localPort, &remoteAddr, &remotePort, &state, &inode) != 6) continue;
        if (tcp && ((tableClass == TCP_OWNER_PID_LISTENER) != (state == LINUX_TCP_LISTEN)) && tableClass != TCP_OWNER_PID_ALL) continue;
        Owner key = { inode, 0 }, *owner = inode ? bsearch(&key, owners, owned, sizeof key, ByInode) : NULL;
        if (count == capacity) rows = realloc(rows, (capacity *= 2) * sizeof *rows);
        /* The kernel prints the address word as stored, i.e. already in network order. */
        rows[count++] = (Row){ tcp ? State(state) : 0, localAddr, htons((uint16_t)localPort),
            remoteAddr, tcp ? htons((uint16_t)remotePort) : 0, owner ? owner->pid : 0 };
    }
    fclose(input);
    free(owners);
    if (order) qsort(rows, count, sizeof *rows, Compare);
    DWORD rowSize = tcp ? sizeof(Row) : 3 * sizeof(DWORD), needed = sizeof(DWORD) + (DWORD)count * rowSize;
    DWORD result = 0;
    if (!table || *size < needed) { *size = needed; result = ERROR_INSUFFICIENT_BUFFER; }
    else
    {
        DWORD *out = table;
        *out++ = (DWORD)count;
        for (size_t i = 0; i < count; i++)
            if (tcp) { memcpy(out, &rows[i], sizeof(Row)); out += 6; }
            else { *out++ = rows[i].localAddr; *out++ = rows[i].localPort; *out++ = rows[i].owningPid; }
        *size = needed;
    }
    free(rows);
    return result;
}

DWORD GetExtendedTcpTable(void *table, DWORD *size, int order, DWORD family, int tableClass, DWORD reserved)
{
    if (!size || family != AF_INET_WINDOWS || reserved || tableClass < TCP_OWNER_PID_LISTENER || tableClass > TCP_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;
    return Table("/proc/net/tcp", 1, tableClass, table, size, order);
}

DWORD GetExtendedUdpTable(void *table, DWORD *size, int order, DWORD family, int tableClass, DWORD reserved)
{
    if (!size || family != AF_INET_WINDOWS || reserved || tableClass != UDP_OWNER_PID) return ERROR_INVALID_PARAMETER;
    return Table("/proc/net/udp", 0, tableClass, table, size, order);
}
