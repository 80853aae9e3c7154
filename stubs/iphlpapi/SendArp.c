/* Stand-in for SendARP of Windows' iphlpapi.dll: answers from the kernel's ARP table
   (/proc/net/arp) instead of sending a request. Mapped by the dllmap in src/Entities.dll.config. */
#include <arpa/inet.h>
#include <stdio.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67

int SendARP(int destIp, int srcIp, unsigned char *macAddr, unsigned int *physicalAddrLen)
{
    struct in_addr dest;
    char line[256], ip[64], mac[64];
    unsigned int flags, m[6];
    int found = 0;
    FILE *table;

    (void)srcIp;
    dest.s_addr = (in_addr_t)destIp;
    table = fopen("/proc/net/arp", "r");
    if (table == NULL || *physicalAddrLen < 6)
    {
        if (table != NULL)
            fclose(table);
        return ERROR_BAD_NET_NAME;
    }
    /* Columns: IP address, HW type, Flags, HW address, Mask, Device; the first line is the header. */
    while (!found && fgets(line, sizeof line, table) != NULL)
    {
        if (sscanf(line, "%63s %*s %x %63s", ip, &flags, mac) == 3 && strcmp(ip, inet_ntoa(dest)) == 0 && (flags & 0x2)
            && sscanf(mac, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6)
        {
            for (int i = 0; i < 6; i++)
                macAddr[i] = (unsigned char)m[i];
            *physicalAddrLen = 6;
            found = 1;
        }
    }
    fclose(table);
    return found ? NO_ERROR : ERROR_BAD_NET_NAME;
}
