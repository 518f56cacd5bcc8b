/* Stand-in for Windows' setupapi.dll (device enumeration), with only the functions that
 * Ralnevan.Utils.Win32DeviceMgmt imports. The present devices are read from the text file named
 * by the environment variable SETUPAPI_DEVICES, a line a device: instance id, a tab, friendly name.
 * No variable or an empty file means no devices. Strings are UTF-8 (as Mono marshals them), but
 * the friendly name property is returned as UTF-16LE with its terminator, as Windows does. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_DATA 13
#define ERROR_NO_MORE_FILES 259
#define SPDRP_FRIENDLYNAME 0x0C
#define REG_SZ 1

typedef struct { uint32_t cbSize; unsigned char ClassGuid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { char id[512]; char name[512]; } device;
typedef struct { int count; device devices[]; } device_set;

void *SetupDiGetClassDevsEx(void *classGuid, const char *enumerator, void *hwnd, int flags,
                            void *set, const char *machine, void *reserved)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1100];
    int cap = 16;
    device_set *result = malloc(sizeof(device_set) + cap * sizeof(device));
    result->count = 0;
    while (f && fgets(line, sizeof line, f)) {
        char *tab = strchr(line, '\t');
        if (!tab) continue;
        *tab = 0;
        line[strcspn(line, "\r")] = 0;
        tab[1 + strcspn(tab + 1, "\r\n")] = 0;
        if (result->count == cap) {
            cap *= 2;
            result = realloc(result, sizeof(device_set) + cap * sizeof(device));
        }
        snprintf(result->devices[result->count].id, 512, "%s", line);
        snprintf(result->devices[result->count].name, 512, "%s", tab + 1);
        result->count++;
    }
    if (f) fclose(f);
    return result;
}

int SetupDiEnumDeviceInfo(device_set *set, int index, SP_DEVINFO_DATA *data)
{
    if (index < 0 || index >= set->count) { errno = ERROR_NO_MORE_FILES; return 0; }
    memset(data->ClassGuid, 0, sizeof data->ClassGuid);
    data->DevInst = (uint32_t)index;
    return 1;
}

static int copy_string(const char *text, char *buffer, int size, int *required)
{
    int length = (int)strlen(text) + 1;
    if (required) *required = length;
    if (length > size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buffer, text, length);
    return 1;
}

int SetupDiClassNameFromGuid(const void *guid, char *name, int size, int *required)
{
    return copy_string("Ports", name, size, required);
}

int SetupDiGetDeviceInstanceId(device_set *set, SP_DEVINFO_DATA *data, char *id, int size, int *required)
{
    if (data->DevInst >= (uint32_t)set->count) { errno = ERROR_INVALID_DATA; return 0; }
    return copy_string(set->devices[data->DevInst].id, id, size, required);
}

int SetupDiGetDeviceRegistryProperty(device_set *set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type,
                                     unsigned char *buffer, uint32_t size, uint32_t *required)
{
    if (property != SPDRP_FRIENDLYNAME || data->DevInst >= (uint32_t)set->count) { errno = ERROR_INVALID_DATA; return 0; }
    const unsigned char *s = (const unsigned char *)set->devices[data->DevInst].name;
    uint32_t n = 0;
    unsigned char out[1026];
    while (*s && n < 1024) {           /* UTF-8 to UTF-16LE, Basic Multilingual Plane */
        unsigned int c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        out[n++] = c & 0xFF;
        out[n++] = c >> 8;
    }
    out[n++] = 0;
    out[n++] = 0;
    if (type) *type = REG_SZ;
    if (required) *required = n;
    if (n > size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buffer, out, n);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set);
    return 1;
}
