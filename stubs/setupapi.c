/*
 * Stand-in for Windows' device manager: the SetupAPI calls (setupapi.dll) and
 * UpdateDriverForPlugAndPlayDevices (newdev.dll) that IddDeviceInstaller makes, nothing more.
 * Built by stubs/run as libsetupapi.so and libnewdev.so, which Mono loads for those DLL names.
 *
 * Registered devices live in $STUBS_STATE/devices, one "<instance id> <hardware id bytes in hex>"
 * a line, so they outlast the process like real devices. The driver store is
 * $STUBS_STATE/driverstore/oemN.inf/<original INF name>, which the pnputil.exe stand-in reads.
 * Failures return 0 with the Win32 error in errno, which Marshal.GetLastWin32Error reports.
 */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define DIF_REMOVE 0x05
#define DIF_REGISTERDEVICE 0x19
#define DICD_GENERATE_ID 0x01
#define SPDRP_HARDWAREID 0x01
#define REG_MULTI_SZ 7
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_DRIVER_SELECTED ((int)0xE0000203)
#define ERROR_NO_SUCH_DEVINST ((int)0xE000020B)

typedef struct {
    int cbSize;
    unsigned char ClassGuid[16];
    int DevInst;
    void *Reserved;
} SP_DEVINFO_DATA;

typedef struct {
    char id[128];
    unsigned char hwid[512];
    int hwidSize;
} Device;

/* A device-info list: the devices it holds, by index (DevInst). */
typedef struct {
    Device *devices;
    int count;
} DeviceSet;

static void state_path(char *out, size_t size, const char *name)
{
    const char *dir = getenv("STUBS_STATE");
    snprintf(out, size, "%s/%s", dir ? dir : ".", name);
}

static Device *add_device(DeviceSet *set)
{
    set->devices = realloc(set->devices, (set->count + 1) * sizeof(Device));
    memset(&set->devices[set->count], 0, sizeof(Device));
    return &set->devices[set->count++];
}

static void load_devices(DeviceSet *set)
{
    char path[4096], id[128], hex[1025];
    state_path(path, sizeof path, "devices");
    FILE *f = fopen(path, "r");
    if (!f) return;
    while (fscanf(f, "%127s %1024s", id, hex) == 2) {
        Device *d = add_device(set);
        strcpy(d->id, id);
        for (d->hwidSize = 0; hex[2 * d->hwidSize]; d->hwidSize++)
            sscanf(hex + 2 * d->hwidSize, "%2hhx", &d->hwid[d->hwidSize]);
    }
    fclose(f);
}

/* Rewrites the devices file with every registered device but the one named "skip", then
   "add" when given (registering a device again keeps one copy). */
static void save_devices(const char *skip, const Device *add)
{
    DeviceSet registered = {0};
    char path[4096];
    load_devices(&registered);
    state_path(path, sizeof path, "devices");
    FILE *f = fopen(path, "w");
    if (!f) return;
    for (int i = 0; i <= registered.count; i++) {
        const Device *d = i < registered.count ? &registered.devices[i] : add;
        if (!d || (d != add && strcmp(d->id, skip) == 0)) continue;
        fprintf(f, "%s ", d->id);
        for (int b = 0; b < d->hwidSize; b++) fprintf(f, "%02x", d->hwid[b]);
        fprintf(f, "\n");
    }
    fclose(f);
    free(registered.devices);
}

static Device *device_of(DeviceSet *set, const SP_DEVINFO_DATA *data)
{
    if (!set || !data || data->DevInst < 0 || data->DevInst >= set->count) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return &set->devices[data->DevInst];
}

static void fill_data(SP_DEVINFO_DATA *data, const unsigned char *classGuid, int index)
{
    if (classGuid) memcpy(data->ClassGuid, classGuid, 16);
    data->DevInst = index;
    data->Reserved = NULL;
}

void *SetupDiCreateDeviceInfoList(const unsigned char *classGuid, void *hwndParent)
{
    return calloc(1, sizeof(DeviceSet));
}

void *SetupDiGetClassDevs(const unsigned char *classGuid, const char *enumerator, void *hwndParent, int flags)
{
    DeviceSet *set = calloc(1, sizeof(DeviceSet));
    load_devices(set);
    return set;
}

int SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
    if (!set) { errno = ERROR_INVALID_PARAMETER; return 0; }
    free(set->devices);
    free(set);
    return 1;
}

int SetupDiCreateDeviceInfo(DeviceSet *set, const char *name, const unsigned char *classGuid,
    const char *description, void *hwndParent, int flags, SP_DEVINFO_DATA *data)
{
    if (!set || !name || !data) { errno = ERROR_INVALID_PARAMETER; return 0; }
    Device *d = add_device(set);
    if (flags & DICD_GENERATE_ID) {
        // Each generated id is new, even after its device was removed, as on Windows.
        char path[4096];
        int next = 0;
        state_path(path, sizeof path, "devices.next");
        FILE *f = fopen(path, "r");
        if (f) { if (fscanf(f, "%d", &next) != 1) next = 0; fclose(f); }
        if ((f = fopen(path, "w"))) { fprintf(f, "%d\n", next + 1); fclose(f); }
        snprintf(d->id, sizeof d->id, "%s\\%04d", name, next);
    } else {
        snprintf(d->id, sizeof d->id, "%s", name);
    }
    fill_data(data, classGuid, set->count - 1);
    return 1;
}

int SetupDiSetDeviceRegistryProperty(DeviceSet *set, SP_DEVINFO_DATA *data, int property,
    const unsigned char *buffer, int size)
{
    Device *d = device_of(set, data);
    if (!d) return 0;
    if (property != SPDRP_HARDWAREID || size < 0 || size > (int)sizeof d->hwid) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    memcpy(d->hwid, buffer, size);
    d->hwidSize = size;
    return 1;
}

int SetupDiCallClassInstaller(int installFunction, DeviceSet *set, SP_DEVINFO_DATA *data)
{
    Device *d = device_of(set, data);
    if (!d) return 0;
    if (installFunction == DIF_REGISTERDEVICE) save_devices(d->id, d);
    else if (installFunction == DIF_REMOVE) save_devices(d->id, NULL);
    else { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

int SetupDiEnumDeviceInfo(DeviceSet *set, int index, SP_DEVINFO_DATA *data)
{
    if (!set || index < 0 || index >= set->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    fill_data(data, NULL, index);
    return 1;
}

int SetupDiGetDeviceRegistryProperty(DeviceSet *set, SP_DEVINFO_DATA *data, int property,
    int *regDataType, unsigned char *buffer, int bufferSize, int *requiredSize)
{
    Device *d = device_of(set, data);
    if (!d) return 0;
    if (property != SPDRP_HARDWAREID) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (regDataType) *regDataType = REG_MULTI_SZ;
    if (requiredSize) *requiredSize = d->hwidSize;
    if (bufferSize < d->hwidSize) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memcpy(buffer, d->hwid, d->hwidSize);
    return 1;
}

/* True when one of the UTF-16 strings in a REG_MULTI_SZ equals hwid, ignoring case. */
static int has_hwid(const Device *d, const char *hwid)
{
    int i = 0;
    while (i + 1 < d->hwidSize && d->hwid[i]) {
        int j = 0;
        while (i + 1 < d->hwidSize && d->hwid[i] && hwid[j] && tolower(d->hwid[i]) == tolower((unsigned char)hwid[j])) { i += 2; j++; }
        if (!hwid[j] && !d->hwid[i]) return 1;
        while (i + 1 < d->hwidSize && d->hwid[i]) i += 2;
        i += 2;
    }
    return 0;
}

/* True when a model line of the INF ("name = section, hwid[, hwid...]") lists hwid. */
static int inf_has_model(FILE *inf, const char *hwid)
{
    char line[1024];
    while (fgets(line, sizeof line, inf)) {
        char *p = strchr(line, ';');
        if (p) *p = '\0';
        p = strchr(line, '=');
        if (!p || !(p = strchr(p, ','))) continue;
        for (char *field = strtok(p + 1, ",\r\n"); field; field = strtok(NULL, ",\r\n")) {
            while (isspace((unsigned char)*field)) field++;
            char *end = field + strlen(field);
            while (end > field && isspace((unsigned char)end[-1])) *--end = '\0';
            if (strcasecmp(field, hwid) == 0) return 1;
        }
    }
    return 0;
}

static char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    rewind(f);
    char *text = malloc(*size + 1);
    *size = (long)fread(text, 1, *size, f);
    fclose(f);
    return text;
}

/* Puts the INF into the driver store as the next oemN.inf; the same INF already there keeps
   its published name. */
static void store_inf(const char *infPath)
{
    char dir[4096], path[8192];
    const char *base = strrchr(infPath, '/');
    base = base ? base + 1 : infPath;
    long size, storedSize;
    char *text = read_file(infPath, &size);
    state_path(dir, sizeof dir, "driverstore");
    mkdir(dir, 0755);
    int n = 0;
    for (;; n++) {
        snprintf(path, sizeof path, "%s/oem%d.inf", dir, n);
        struct stat st;
        if (stat(path, &st) != 0) break;
        snprintf(path, sizeof path, "%s/oem%d.inf/%s", dir, n, base);
        char *stored = read_file(path, &storedSize);
        int same = stored && storedSize == size && memcmp(stored, text, size) == 0;
        free(stored);
        if (same) { free(text); return; }
    }
    snprintf(path, sizeof path, "%s/oem%d.inf", dir, n);
    mkdir(path, 0755);
    snprintf(path, sizeof path, "%s/oem%d.inf/%s", dir, n, base);
    FILE *f = fopen(path, "wb");
    if (f) { fwrite(text, 1, size, f); fclose(f); }
    free(text);
}

int UpdateDriverForPlugAndPlayDevices(void *hwndParent, const char *hardwareId, const char *fullInfPath,
    int installFlags, int *rebootRequired)
{
    FILE *inf = fopen(fullInfPath, "r");
    if (!inf) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    int model = inf_has_model(inf, hardwareId);
    fclose(inf);
    if (!model) { errno = ERROR_NO_DRIVER_SELECTED; return 0; }

    DeviceSet registered = {0};
    int found = 0;
    load_devices(&registered);
    for (int i = 0; i < registered.count; i++) found |= has_hwid(&registered.devices[i], hardwareId);
    free(registered.devices);
    if (!found) { errno = ERROR_NO_SUCH_DEVINST; return 0; }

    store_inf(fullInfPath);
    if (rebootRequired) *rebootRequired = 0;
    return 1;
}
