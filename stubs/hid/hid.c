/*
 * Stand-in for the Windows HID layer (setupapi.dll, hid.dll and CreateFile of kernel32), built
 * as libsetupapi.so, libhid.so and libkernel32.so for the program running under Mono.
 * It lists one HID device while the drive stand-in (stubs/drive) listens on its socket: the
 * socket path (DRIVE_SOCKET, default /tmp/pf520-drive.sock) is the device path, the ids are
 * those in src/App.config, and reports are 66 bytes. CreateFile hands back a handle that Mono
 * opened itself, with the connection to the drive stand-in put in its place.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define VENDOR_ID 0x1234
#define PRODUCT_ID 0x5678
#define REPORT_LENGTH 66

/* Exported by the mono binary that loads this library. */
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_method_desc_new(const char *name, int include_namespace);
extern void *mono_method_desc_search_in_class(void *desc, void *klass);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_string_new(void *domain, const char *text);
extern void *mono_domain_get(void);
extern void *mono_object_unbox(void *obj);

/* The connection made by the last enumeration; every handle opened since is a copy of it. */
static int connection = -1;

static const char *socket_path(void)
{
    const char *path = getenv("DRIVE_SOCKET");
    return path ? path : "/tmp/pf520-drive.sock";
}

void *SetupDiGetClassDevs(void *guid, void *enumerator, void *parent, uint32_t flags)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    strncpy(address.sun_path, socket_path(), sizeof address.sun_path - 1);
    if (connection >= 0)
        close(connection);
    connection = socket(AF_UNIX, SOCK_SEQPACKET, 0);
    if (connect(connection, (struct sockaddr *)&address, sizeof address) != 0) {
        close(connection);
        connection = -1;
    }
    return (void *)1;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, void *guid, uint32_t index, void *data)
{
    return connection >= 0 && index == 0;
}

int SetupDiGetDeviceInterfaceDetail(void *set, void *iface, char *detail, uint32_t size,
                                    uint32_t *required, void *info)
{
    /* The path follows the 4-byte cbSize, in 8-bit characters under Mono. */
    strncpy(detail + 4, socket_path(), size - 5);
    *required = size;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return 1;
}

void HidD_GetHidGuid(void *guid)
{
    memset(guid, 0, 16);
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t creation, uint32_t flags, void *template_file)
{
    if (connection < 0 || strcmp(name, socket_path()) != 0)
        return -1;
    void *monoio = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    void *desc = mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,"
        "System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    void *open = mono_method_desc_search_in_class(desc, monoio);
    int mode = 3, file_access = 3, file_share = 3, options = 0, error = 0;
    void *params[] = { mono_string_new(mono_domain_get(), "/dev/null"), &mode, &file_access,
                       &file_share, &options, &error };
    void *exception = NULL;
    void *result = mono_runtime_invoke(open, NULL, params, &exception);
    if (exception || !result)
        return -1;
    intptr_t handle = *(intptr_t *)mono_object_unbox(result);
    if (handle < 0 || dup2(connection, (int)handle) < 0)
        return -1;
    return handle;
}

int HidD_GetPreparsedData(intptr_t device, void **data)
{
    *data = (void *)1;
    return 1;
}

int HidD_FreePreparsedData(void **data)
{
    return 1;
}

int HidP_GetCaps(void *data, int16_t *caps)
{
    memset(caps, 0, 64);
    caps[2] = REPORT_LENGTH; /* InputReportByteLength */
    caps[3] = REPORT_LENGTH; /* OutputReportByteLength */
    return 0x00110000;
}

int HidD_GetAttributes(intptr_t device, uint16_t *attributes)
{
    attributes[2] = VENDOR_ID;
    attributes[3] = PRODUCT_ID;
    attributes[4] = 1;
    return 1;
}

static int copy_text(char *buffer, int length, const char *text)
{
    strncpy(buffer, text, length - 1);
    buffer[length - 1] = 0;
    return 1;
}

int HidD_GetProductString(intptr_t device, char *buffer, int length)
{
    return copy_text(buffer, length, "Drive stand-in");
}

int HidD_GetSerialNumberString(intptr_t device, char *buffer, int length)
{
    return copy_text(buffer, length, "0001");
}

int HidD_GetManufacturerString(intptr_t device, char *buffer, int length)
{
    return copy_text(buffer, length, "stubs/drive");
}
