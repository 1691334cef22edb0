/*
 * Stand-in for wlanapi.dll, Native Wifi, built as libwlanapi.so (Mono loads it for
 * "wlanapi.dll"). It holds the calls that WlanData makes: one interface with a fixed GUID and
 * description; the profiles set on it, by the name inside each profile's XML; the EAP user data
 * set on a stored profile; and the networks that a scan finds, read at each scan from the file
 * named by WLAN_NETWORKS, a line each: SSID,signal quality (0-100),secured (0 or 1). No file
 * means no networks. Strings are UTF-16; what is handed out is freed by WlanFreeMemory.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_FOUND 1168
#define ERROR_BAD_PROFILE 1206
#define WLAN_REASON_CODE_INVALID_PROFILE_SCHEMA 0x80007
#define WLAN_INTERFACE_STATE_CONNECTED 1
#define WLAN_READ_ACCESS 0x20001
#define DOT11_BSS_TYPE_INFRASTRUCTURE 1
#define MAX_PROFILES 16
#define MAX_NETWORKS 64

typedef uint16_t wchar16;

/* {5D1A7C3E-2B4F-4E61-9A8D-0C7B6E5F4A32}, in a GUID's memory layout */
static const uint8_t interface_guid[16] = {
    0x3E, 0x7C, 0x1A, 0x5D, 0x4F, 0x2B, 0x61, 0x4E, 0x9A, 0x8D, 0x0C, 0x7B, 0x6E, 0x5F, 0x4A, 0x32
};
static const char interface_description[] = "Stand-in Native Wifi Adapter";
static int client_handle;

struct list_header {
    uint32_t count;
    uint32_t index;
};

struct interface_info {
    uint8_t guid[16];
    wchar16 description[256];
    uint32_t state;
};

struct profile_info {
    wchar16 name[256];
    uint32_t flags;
};

struct available_network {
    wchar16 profile_name[256];
    uint32_t ssid_length;
    uint8_t ssid[32];
    uint32_t bss_type;
    uint32_t number_of_bssids;
    uint32_t connectable;
    uint32_t not_connectable_reason;
    uint32_t number_of_phy_types;
    uint32_t phy_types[8];
    uint32_t more_phy_types;
    uint32_t signal_quality;
    uint32_t security_enabled;
    uint32_t auth_algorithm;
    uint32_t cipher_algorithm;
    uint32_t flags;
    uint32_t reserved;
};

static struct profile {
    wchar16 *name;
    wchar16 *xml;
    wchar16 *eap_user_data;
} profiles[MAX_PROFILES];
static int profile_count;

static struct network {
    char ssid[33];
    unsigned signal_quality;
    unsigned secured;
} networks[MAX_NETWORKS];
static int network_count;

static size_t u16len(const wchar16 *s)
{
    size_t n = 0;

    while (s[n])
        n++;
    return n;
}

static wchar16 *u16dup(const wchar16 *s, size_t n)
{
    wchar16 *copy = malloc((n + 1) * sizeof *copy);

    if (copy) {
        memcpy(copy, s, n * sizeof *copy);
        copy[n] = 0;
    }
    return copy;
}

/* Index of the ASCII text in s at or after start, or -1. */
static long u16find(const wchar16 *s, const char *text, size_t start)
{
    size_t length = u16len(s), text_length = strlen(text), i, j;

    for (i = start; i + text_length <= length; i++) {
        for (j = 0; j < text_length && s[i + j] == (unsigned char)text[j]; j++)
            ;
        if (j == text_length)
            return (long)i;
    }
    return -1;
}

/* Copies a name into a WCHAR[256] field, which keeps its terminating zero. */
static void copy_name(wchar16 *field, const wchar16 *name)
{
    size_t n = u16len(name);

    memcpy(field, name, (n < 255 ? n : 255) * sizeof *name);
}

static struct profile *find_profile(const wchar16 *name)
{
    int i;

    for (i = 0; i < profile_count; i++)
        if (u16len(profiles[i].name) == u16len(name) &&
            !memcmp(profiles[i].name, name, u16len(name) * sizeof *name))
            return &profiles[i];
    return NULL;
}

uint32_t WlanOpenHandle(uint32_t client_version, void *reserved, uint32_t *negotiated_version, void **handle)
{
    *negotiated_version = client_version;
    *handle = &client_handle;
    return ERROR_SUCCESS;
}

uint32_t WlanCloseHandle(void *handle, void *reserved)
{
    return ERROR_SUCCESS;
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}

uint32_t WlanEnumInterfaces(void *handle, void *reserved, struct list_header **list)
{
    struct list_header *header = calloc(1, sizeof *header + sizeof(struct interface_info));
    struct interface_info *info = (struct interface_info *)(header + 1);
    size_t i;

    if (!header)
        return ERROR_NOT_ENOUGH_MEMORY;
    header->count = 1;
    memcpy(info->guid, interface_guid, sizeof interface_guid);
    for (i = 0; interface_description[i]; i++)
        info->description[i] = (unsigned char)interface_description[i];
    info->state = WLAN_INTERFACE_STATE_CONNECTED;
    *list = header;
    return ERROR_SUCCESS;
}

/* The profile's name is the first <name> of the XML; the SSID's name comes after it. */
uint32_t WlanSetProfile(void *handle, const void *guid, uintptr_t flags, const wchar16 *xml,
                        const wchar16 *security, int32_t overwrite, void *reserved, uint32_t *reason)
{
    long start = u16find(xml, "<name>", 0), end = start < 0 ? -1 : u16find(xml, "</name>", (size_t)start);
    struct profile *profile;
    wchar16 *name, *copy;

    *reason = 0;
    if (end < 0) {
        *reason = WLAN_REASON_CODE_INVALID_PROFILE_SCHEMA;
        return ERROR_BAD_PROFILE;
    }
    start += 6;
    name = u16dup(xml + start, (size_t)(end - start));
    copy = u16dup(xml, u16len(xml));
    if (!name || !copy) {
        free(name);
        free(copy);
        return ERROR_NOT_ENOUGH_MEMORY;
    }

    profile = find_profile(name);
    if (profile && !overwrite) {
        free(name);
        free(copy);
        return ERROR_ALREADY_EXISTS;
    }
    if (!profile) {
        if (profile_count == MAX_PROFILES) {
            free(name);
            free(copy);
            return ERROR_NOT_ENOUGH_MEMORY;
        }
        profile = &profiles[profile_count++];
        profile->name = name;
    } else {
        free(name);
        free(profile->xml);
    }
    profile->xml = copy;
    return ERROR_SUCCESS;
}

uint32_t WlanGetProfileList(void *handle, const void *guid, void *reserved, struct list_header **list)
{
    struct list_header *header = calloc(1, sizeof *header + profile_count * sizeof(struct profile_info));
    struct profile_info *info = (struct profile_info *)(header + 1);
    int i;

    if (!header)
        return ERROR_NOT_ENOUGH_MEMORY;
    header->count = (uint32_t)profile_count;
    for (i = 0; i < profile_count; i++)
        copy_name(info[i].name, profiles[i].name);
    *list = header;
    return ERROR_SUCCESS;
}

uint32_t WlanGetProfile(void *handle, const void *guid, const wchar16 *name, void *reserved,
                        wchar16 **xml, uint32_t *flags, uint32_t *granted_access)
{
    struct profile *profile = find_profile(name);

    if (!profile)
        return ERROR_NOT_FOUND;
    if (!(*xml = u16dup(profile->xml, u16len(profile->xml))))
        return ERROR_NOT_ENOUGH_MEMORY;
    if (flags)
        *flags = 0;
    if (granted_access)
        *granted_access = WLAN_READ_ACCESS;
    return ERROR_SUCCESS;
}

uint32_t WlanSetProfileEapXmlUserData(void *handle, const void *guid, const wchar16 *name, uint32_t flags,
                                      const wchar16 *eap_user_data, void *reserved)
{
    struct profile *profile = find_profile(name);
    wchar16 *copy;

    if (!profile)
        return ERROR_NOT_FOUND;
    if (!(copy = u16dup(eap_user_data, u16len(eap_user_data))))
        return ERROR_NOT_ENOUGH_MEMORY;
    free(profile->eap_user_data);
    profile->eap_user_data = copy;
    return ERROR_SUCCESS;
}

uint32_t WlanScan(void *handle, const void *guid, const void *ssid, const void *ie_data, void *reserved)
{
    const char *path = getenv("WLAN_NETWORKS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];

    network_count = 0;
    if (!file)
        return ERROR_SUCCESS;
    while (network_count < MAX_NETWORKS && fgets(line, sizeof line, file)) {
        struct network *network = &networks[network_count];

        if (sscanf(line, "%32[^,],%u,%u", network->ssid, &network->signal_quality, &network->secured) == 3)
            network_count++;
    }
    fclose(file);
    return ERROR_SUCCESS;
}

uint32_t WlanGetAvailableNetworkList(void *handle, const void *guid, uint32_t flags, void *reserved,
                                     struct list_header **list)
{
    struct list_header *header = calloc(1, sizeof *header + network_count * sizeof(struct available_network));
    struct available_network *entry = (struct available_network *)(header + 1);
    char ssid_name[48];
    int i, j;

    if (!header)
        return ERROR_NOT_ENOUGH_MEMORY;
    header->count = (uint32_t)network_count;
    for (i = 0; i < network_count; i++, entry++) {
        entry->ssid_length = (uint32_t)strlen(networks[i].ssid);
        memcpy(entry->ssid, networks[i].ssid, entry->ssid_length);
        entry->bss_type = DOT11_BSS_TYPE_INFRASTRUCTURE;
        entry->number_of_bssids = 1;
        entry->connectable = 1;
        entry->signal_quality = networks[i].signal_quality;
        entry->security_enabled = networks[i].secured != 0;

        /* a stored profile for the network names its SSID */
        snprintf(ssid_name, sizeof ssid_name, "<name>%s</name>", networks[i].ssid);
        for (j = 0; j < profile_count; j++)
            if (u16find(profiles[j].xml, ssid_name, 0) >= 0) {
                copy_name(entry->profile_name, profiles[j].name);
                break;
            }
    }
    *list = header;
    return ERROR_SUCCESS;
}
