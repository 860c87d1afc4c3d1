/* Stand-in for Windows' HID stack (hid.dll, setupapi.dll, CreateFile of kernel32.dll) and for the
   USB scale, so that ZP900_SO_Driver runs unchanged on Linux. It is not a driver: each file in the
   device folder ($HID_DEVICES, else ./hid-devices) is one HID device, read afresh on every call.
   First line: vendor ID and product ID in hex, input and feature report lengths in decimal.
   Each further line: an input report's ID in decimal, one space, then the ASCII bytes after byte 0. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength, Rest[27]; } HIDP_CAPS;
typedef struct { int count; char **paths; } DEVICE_LIST;
typedef unsigned char BOOLEAN;

#define INVALID_HANDLE ((void *)-1)
#define HIDP_STATUS_SUCCESS 0x00110000

static const char *device_folder(void) {
    const char *folder = getenv("HID_DEVICES");
    return folder ? folder : "hid-devices";
}

/* Opens the device file behind the handle from its start; the caller closes it. */
static FILE *open_device(intptr_t handle, unsigned *vendor, unsigned *product, unsigned *input, unsigned *feature) {
    int fd = dup((int)handle);
    FILE *file;
    if (fd < 0 || lseek(fd, 0, SEEK_SET) < 0 || !(file = fdopen(fd, "r"))) {
        if (fd >= 0) close(fd);
        return NULL;
    }
    char line[256];
    if (fgets(line, sizeof line, file) && sscanf(line, "%x %x %u %u", vendor, product, input, feature) == 4)
        return file;
    fclose(file);
    return NULL;
}

static int dot_file(const struct dirent *entry) { return entry->d_name[0] != '.'; }

void *SetupDiGetClassDevs(const GUID *guid, const void *enumerator, void *parent, uint32_t flags) {
    const char *folder = device_folder();
    struct dirent **entries;
    int count = scandir(folder, &entries, dot_file, alphasort);
    if (count < 0) return INVALID_HANDLE;
    DEVICE_LIST *list = malloc(sizeof *list);
    list->count = count;
    list->paths = malloc(sizeof(char *) * count);
    for (int i = 0; i < count; i++) {
        list->paths[i] = malloc(strlen(folder) + strlen(entries[i]->d_name) + 2);
        sprintf(list->paths[i], "%s/%s", folder, entries[i]->d_name);
        free(entries[i]);
    }
    free(entries);
    return list;
}

int SetupDiEnumDeviceInterfaces(DEVICE_LIST *list, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data) {
    if ((int)index >= list->count) return 0;
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

/* The detail structure is a 4-byte cbSize followed by the path. */
int SetupDiGetDeviceInterfaceDetail(DEVICE_LIST *list, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size, uint32_t *required, void *info) {
    const char *path = list->paths[data->Reserved];
    uint32_t needed = 4 + strlen(path) + 1;
    if (required) *required = needed;
    if (!detail || size < needed) return 0;
    memcpy(detail + 4, path, strlen(path) + 1);
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_LIST *list) {
    for (int i = 0; i < list->count; i++) free(list->paths[i]);
    free(list->paths);
    free(list);
    return 1;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template) {
    return name ? open(name, O_RDONLY) : -1;
}

/* The interface class GUID of HID devices that Windows documents. */
void HidD_GetHidGuid(GUID *guid) {
    GUID hid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
    *guid = hid;
}

BOOLEAN HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES *attributes) {
    unsigned vendor, product, input, feature;
    FILE *file = open_device(handle, &vendor, &product, &input, &feature);
    if (!file) return 0;
    fclose(file);
    attributes->VendorID = vendor;
    attributes->ProductID = product;
    attributes->VersionNumber = 0;
    return 1;
}

BOOLEAN HidD_GetPreparsedData(intptr_t handle, HIDP_CAPS **preparsed) {
    unsigned vendor, product, input, feature;
    FILE *file = open_device(handle, &vendor, &product, &input, &feature);
    if (!file) return 0;
    fclose(file);
    *preparsed = calloc(1, sizeof(HIDP_CAPS));
    (*preparsed)->InputReportByteLength = input;
    (*preparsed)->FeatureReportByteLength = feature;
    return 1;
}

int HidP_GetCaps(const HIDP_CAPS *preparsed, HIDP_CAPS *caps) {
    *caps = *preparsed;
    return HIDP_STATUS_SUCCESS;
}

BOOLEAN HidD_FreePreparsedData(HIDP_CAPS *preparsed) {
    free(preparsed);
    return 1;
}

/* Fills the buffer after byte 0 from the device's line for the report ID in byte 0, zero-padded. */
BOOLEAN HidD_GetInputReport(intptr_t handle, uint8_t *buffer, uint32_t length) {
    unsigned vendor, product, input, feature;
    FILE *file = length > 0 ? open_device(handle, &vendor, &product, &input, &feature) : NULL;
    if (!file) return 0;
    char line[1024];
    int found = 0;
    while (!found && fgets(line, sizeof line, file)) {
        char *bytes;
        long id = strtol(line, &bytes, 10);
        if (bytes == line || id != buffer[0]) continue;
        if (*bytes == ' ') bytes++;
        bytes[strcspn(bytes, "\r\n")] = 0;
        size_t count = strlen(bytes) < length - 1 ? strlen(bytes) : length - 1;
        memset(buffer + 1, 0, length - 1);
        memcpy(buffer + 1, bytes, count);
        found = 1;
    }
    fclose(file);
    return found;
}

/* Shows the feature report as hex on stderr, where a real device would act on it. */
BOOLEAN HidD_SetFeature(intptr_t handle, const uint8_t *buffer, uint32_t length) {
    fprintf(stderr, "hid stand-in: feature report");
    for (uint32_t i = 0; i < length; i++) fprintf(stderr, " %02X", buffer[i]);
    fprintf(stderr, "\n");
    return 1;
}
