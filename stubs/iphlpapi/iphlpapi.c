/*
 * Stand-in for Windows' iphlpapi.dll, which can't be had off Windows: GetAdaptersAddresses alone,
 * answered from this machine's interfaces (getifaddrs). The project's build compiles it into
 * libiphlpapi.dll.so beside the program, where .NET finds it for DllImport("iphlpapi.dll").
 *
 * It writes one record per IPv4 interface, laid out as IPHelper's IP_ADAPTER_ADDRESSES reads it on
 * 64-bit, linked through Next, with the interface name as FriendlyName (UTF-16) and OperStatus up
 * (1) when the interface is up and running, down (2) otherwise. Like Win32 it answers buffer
 * overflow (111) with the needed size when the buffer is too small, no data (232) when there is no
 * interface, and success (0) otherwise.
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>

typedef struct record {
    uint64_t length_and_index;
    struct record *next;
    void *adapter_name;
    void *first_unicast, *first_anycast, *first_multicast, *first_dns_server;
    uint16_t *dns_suffix, *description, *friendly_name;
    uint8_t physical_address[8];
    uint32_t physical_address_length, flags, mtu, if_type, oper_status, ipv6_if_index;
    uint32_t zone_indices[16];
    void *first_prefix;
} record;

/* True for the first IPv4 entry of each interface name. */
static int first_ipv4(struct ifaddrs *all, struct ifaddrs *entry)
{
    if (entry->ifa_addr == NULL || entry->ifa_addr->sa_family != AF_INET)
        return 0;
    for (struct ifaddrs *e = all; e != entry; e = e->ifa_next)
        if (e->ifa_addr != NULL && e->ifa_addr->sa_family == AF_INET && strcmp(e->ifa_name, entry->ifa_name) == 0)
            return 0;
    return 1;
}

uint32_t GetAdaptersAddresses(uint32_t family, uint32_t flags, void *reserved, void *buffer, uint32_t *size)
{
    struct ifaddrs *all;
    if (getifaddrs(&all) != 0)
        return 232;

    size_t count = 0, needed = 0;
    for (struct ifaddrs *e = all; e != NULL; e = e->ifa_next)
        if (first_ipv4(all, e)) {
            count++;
            needed += sizeof(record) + 2 * (strlen(e->ifa_name) + 1);
        }
    if (count == 0) {
        freeifaddrs(all);
        return 232;
    }
    if (buffer == NULL || *size < needed) {
        *size = (uint32_t) needed;
        freeifaddrs(all);
        return 111;
    }

    memset(buffer, 0, needed);
    record *records = buffer;
    uint16_t *text = (uint16_t *) (records + count);
    size_t i = 0;
    for (struct ifaddrs *e = all; e != NULL; e = e->ifa_next) {
        if (!first_ipv4(all, e))
            continue;
        record *r = &records[i];
        r->length_and_index = sizeof(record) | ((uint64_t) if_nametoindex(e->ifa_name) << 32);
        r->next = ++i < count ? &records[i] : NULL;
        r->friendly_name = text;
        for (const char *c = e->ifa_name; *c; c++)
            *text++ = (unsigned char) *c;
        *text++ = 0;
        r->oper_status = (e->ifa_flags & IFF_UP) && (e->ifa_flags & IFF_RUNNING) ? 1 : 2;
    }
    freeifaddrs(all);
    return 0;
}
