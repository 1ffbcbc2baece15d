/* Stand-in for Windows' HID stack (hid.dll, setupapi.dll, kernel32.dll, user32.dll) with one touch
   controller attached; not Windows' code. Built as one library that Mono loads under the four
   names libhid.so, libsetupapi.so, libkernel32.so and libuser32.so, so all four share one state.
   It exports only the functions that Bratetor.Comms' Win32 classes declare, in the forms those
   declarations give (32-bit handles, 1-byte strings as Mono marshals CharSet.Auto), and for the
   tests: zxy_open_handles, zxy_pending_reads and zxy_registered_window.

   Settings, read whenever devices are enumerated; one whose text has changed takes effect:
     ZXY_USB_MODE    application (default) or bootloader: the mode the controller enumerates in
     ZXY_USB_SERIAL  the serial number string (default 00012345); none: the device has no serial string
     ZXY_USB_XY      XY input reports, ';' between reports, hex bytes between spaces
     ZXY_USB_RAW     raw-data input reports, in the same form */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "controller.h"

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int Size; short VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { short Usage, UsagePage, InputReportByteLength, OutputReportByteLength,
                 FeatureReportByteLength, Reserved[17], Counts[10]; } HIDP_CAPS;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int Internal, InternalHigh, Offset, OffsetHigh, hEvent; } OVERLAPPED;

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

#define VID 0x14C8
#define REPORT_LENGTH 65
#define HIDP_STATUS_SUCCESS 0x00110000
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_PENDING 997

/* The HID collections the controller shows in each mode. */
enum kind { XY, PROTOCOL, RAW, BOOTLOADER };
struct collection { enum kind kind; int pid; const char *path; int report_id; };
static const struct collection application[] = {
    { XY, 0x0005, "\\\\?\\hid#vid_14c8&pid_0005&col01#7&1d2c3b4a&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 1 },
    { PROTOCOL, 0x0005, "\\\\?\\hid#vid_14c8&pid_0005&col04#7&1d2c3b4a&0&0003#{4d1e55b2-f16f-11cf-88cb-001111000030}", 5 },
    { RAW, 0x0005, "\\\\?\\hid#vid_14c8&pid_0005&col05#7&1d2c3b4a&0&0004#{4d1e55b2-f16f-11cf-88cb-001111000030}", 6 },
};
static const struct collection bootloader[] = {
    { BOOTLOADER, 0x000A, "\\\\?\\hid#vid_14c8&pid_000a#7&2e3d4c5b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0 },
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int mode = MODE_APPLICATION;
static int generation = 1;              /* bumped each time the controller re-enumerates */
static char serial[64] = "00012345";
static char seen_mode[32], seen_xy[4096], seen_raw[4096];

/* Queued input reports and the pending feature-report reply. */
struct queue { unsigned char reports[32][REPORT_LENGTH - 1]; int count, next; };
static struct queue xy_reports, raw_reports;
static unsigned char reply[REPORT_LENGTH];
static int reply_length, reply_next_mode;

/* Handles: devices opened with CreateFile, events made by CreateEvent. pending counts a device's
   overlapped reads that have not completed: they end when waited for, or when the handle closes. */
enum handle_type { FREE, DEVICE, EVENT };
struct handle { enum handle_type type; int collection, generation, signalled, manual_reset, pending; };
#define HANDLE_BASE 0x100
static struct handle handles[256];

static const struct collection *collections(int *count)
{
    *count = mode == MODE_APPLICATION ? 3 : 1;
    return mode == MODE_APPLICATION ? application : bootloader;
}

static void load_reports(struct queue *q, const char *text)
{
    memset(q, 0, sizeof *q);
    for (const char *p = text; *p && q->count < 32; q->count++) {
        int n = 0;
        while (*p && *p != ';') {
            char *end;
            long byte = strtol(p, &end, 16);
            if (end == p) { p++; continue; }
            if (n < REPORT_LENGTH - 1)
                q->reports[q->count][n++] = (unsigned char)byte;
            p = end;
        }
        if (*p == ';')
            p++;
    }
}

/* Reads the settings; those whose text changed since the last reading take effect. */
static void read_settings(void)
{
    const char *value = getenv("ZXY_USB_MODE");
    if (!value)
        value = "application";
    if (strcmp(value, seen_mode) != 0) {
        snprintf(seen_mode, sizeof seen_mode, "%s", value);
        mode = strcmp(value, "bootloader") == 0 ? MODE_BOOTLOADER : MODE_APPLICATION;
        generation++;
        reply_length = 0;
    }
    value = getenv("ZXY_USB_SERIAL");
    snprintf(serial, sizeof serial, "%s", value ? value : "00012345");
    value = getenv("ZXY_USB_XY");
    if (strcmp(value ? value : "", seen_xy) != 0) {
        snprintf(seen_xy, sizeof seen_xy, "%s", value ? value : "");
        load_reports(&xy_reports, seen_xy);
    }
    value = getenv("ZXY_USB_RAW");
    if (strcmp(value ? value : "", seen_raw) != 0) {
        snprintf(seen_raw, sizeof seen_raw, "%s", value ? value : "");
        load_reports(&raw_reports, seen_raw);
    }
}

static struct handle *get_handle(int h, enum handle_type type)
{
    if (h < HANDLE_BASE || h >= HANDLE_BASE + 256 || handles[h - HANDLE_BASE].type != type)
        return NULL;
    return &handles[h - HANDLE_BASE];
}

static int new_handle(enum handle_type type)
{
    for (int i = 0; i < 256; i++)
        if (handles[i].type == FREE) {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].type = type;
            return HANDLE_BASE + i;
        }
    return -1;
}

/* The collection an open device handle refers to, or NULL once the device it was opened on has
   gone (the controller re-enumerated since). */
static const struct collection *device(int h)
{
    struct handle *d = get_handle(h, DEVICE);
    int count;
    const struct collection *list = collections(&count);
    if (!d || d->generation != generation)
        return NULL;
    return &list[d->collection];
}

/* ---- hid.dll ---- */

void HidD_GetHidGuid(GUID *guid) { *guid = hid_guid; }

int HidD_GetAttributes(int h, HIDD_ATTRIBUTES *attributes)
{
    pthread_mutex_lock(&lock);
    const struct collection *c = device(h);
    if (c) {
        attributes->VendorID = VID;
        attributes->ProductID = (short)c->pid;
        attributes->VersionNumber = 0x0100;
    }
    pthread_mutex_unlock(&lock);
    return c != NULL;
}

/* The preparsed data is the collection itself. */
int HidD_GetPreparsedData(int h, const void **preparsed)
{
    pthread_mutex_lock(&lock);
    const struct collection *c = device(h);
    if (c)
        *preparsed = c;
    pthread_mutex_unlock(&lock);
    return c != NULL;
}

int HidD_FreePreparsedData(const void **preparsed) { return preparsed != NULL; }

int HidP_GetCaps(const struct collection *c, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = (short)0xFF00;
    caps->Usage = (short)(c->kind + 1);
    caps->InputReportByteLength = caps->OutputReportByteLength = caps->FeatureReportByteLength = REPORT_LENGTH;
    return HIDP_STATUS_SUCCESS;
}

int HidD_SetNumInputBuffers(int h, int count)
{
    (void)count;
    pthread_mutex_lock(&lock);
    int ok = device(h) != NULL;
    pthread_mutex_unlock(&lock);
    return ok;
}

int HidD_GetSerialNumberString(int h, char *buffer, int length)
{
    pthread_mutex_lock(&lock);
    const struct collection *c = device(h);
    int ok = c && strcmp(serial, "none") != 0;
    if (ok)
        snprintf(buffer, length, "%s", serial);
    pthread_mutex_unlock(&lock);
    return ok;
}

/* A request to the controller: a protocol frame behind report ID 5, or a bootloader write behind
   report ID 0. Its reply is queued for HidD_GetFeature. */
int HidD_SetFeature(int h, unsigned char *report, int length)
{
    pthread_mutex_lock(&lock);
    const struct collection *c = device(h);
    int ok = c && length > 1 && report[0] == c->report_id && (c->kind == PROTOCOL || c->kind == BOOTLOADER);
    if (ok) {
        int n = controller_answer(mode, report + 1, length - 1, reply + 1, &reply_next_mode);
        if (n > 0)
            reply_length = n;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Returns the queued reply; once it is read, a mode change re-enumerates the controller. */
int HidD_GetFeature(int h, unsigned char *report, int length)
{
    pthread_mutex_lock(&lock);
    const struct collection *c = device(h);
    int ok = c && reply_length > 0 && report[0] == c->report_id && length >= REPORT_LENGTH;
    if (ok) {
        memset(report + 1, 0, length - 1);
        memcpy(report + 1, reply + 1, reply_length);
        reply_length = 0;
        if (reply_next_mode != mode) {
            mode = reply_next_mode;
            generation++;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- setupapi.dll ---- */

struct device_set { int count; char paths[3][200]; };

void *SetupDiGetClassDevs(const GUID *guid, const char *enumerator, int parent, int flags)
{
    (void)enumerator; (void)parent; (void)flags;
    struct device_set *set = calloc(1, sizeof *set);
    pthread_mutex_lock(&lock);
    read_settings();
    int count;
    const struct collection *list = collections(&count);
    for (int i = 0; i < count; i++)
        if (memcmp(guid, &hid_guid, sizeof *guid) == 0)
            snprintf(set->paths[set->count++], 200, "%s", list[i].path);
    pthread_mutex_unlock(&lock);
    return set;
}

int SetupDiEnumDeviceInterfaces(struct device_set *set, int info, const GUID *guid, int index, SP_DEVICE_INTERFACE_DATA *data)
{
    (void)info;
    if (index < 0 || index >= set->count)
        return 0;
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    data->Reserved = (uintptr_t)index + 1;
    return 1;
}

/* Fills the detail (cbSize, then the path) when it is given and large enough. */
int SetupDiGetDeviceInterfaceDetail(struct device_set *set, SP_DEVICE_INTERFACE_DATA *data, char *detail, int size, int *required, void *info)
{
    (void)info;
    if (data->Reserved < 1 || data->Reserved > (uintptr_t)set->count)
        return 0;
    const char *path = set->paths[data->Reserved - 1];
    int needed = 4 + (int)strlen(path) + 1;
    if (required)
        *required = needed;
    if (!detail || size < needed)
        return 0;
    strcpy(detail + 4, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(struct device_set *set) { free(set); return 1; }

/* ---- kernel32.dll ---- */

int CreateFile(const char *path, unsigned access, unsigned share, void *security, unsigned disposition, unsigned flags, int template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    int h = -1, count;
    pthread_mutex_lock(&lock);
    const struct collection *list = collections(&count);
    for (int i = 0; i < count; i++)
        if (strcmp(path, list[i].path) == 0 && (h = new_handle(DEVICE)) != -1) {
            handles[h - HANDLE_BASE].collection = i;
            handles[h - HANDLE_BASE].generation = generation;
        }
    pthread_mutex_unlock(&lock);
    return h;
}

int CloseHandle(int h)
{
    pthread_mutex_lock(&lock);
    struct handle *d = get_handle(h, DEVICE);
    if (!d)
        d = get_handle(h, EVENT);
    if (d)
        d->type = FREE;
    pthread_mutex_unlock(&lock);
    return d != NULL;
}

int CreateEvent(void *security, int manual_reset, int initial_state, const char *name)
{
    (void)security; (void)name;
    pthread_mutex_lock(&lock);
    int h = new_handle(EVENT);
    if (h != -1) {
        handles[h - HANDLE_BASE].manual_reset = manual_reset;
        handles[h - HANDLE_BASE].signalled = initial_state;
    }
    pthread_mutex_unlock(&lock);
    return h;
}

/* An overlapped read of an input report: the event is reset, and the next queued report for the
   collection is delivered at once, signalling the event; with none queued the read stays pending
   (ERROR_IO_PENDING). */
int ReadFile(int h, unsigned char *buffer, int length, int *transferred, OVERLAPPED *overlapped)
{
    pthread_mutex_lock(&lock);
    struct handle *event = overlapped ? get_handle(overlapped->hEvent, EVENT) : NULL;
    if (event)
        event->signalled = 0;
    const struct collection *c = device(h);
    struct queue *q = !c ? NULL : c->kind == XY ? &xy_reports : c->kind == RAW ? &raw_reports : NULL;
    int delivered = q && q->next < q->count && length >= REPORT_LENGTH;
    if (delivered) {
        buffer[0] = (unsigned char)c->report_id;
        memcpy(buffer + 1, q->reports[q->next++], REPORT_LENGTH - 1);
        *transferred = REPORT_LENGTH;
        if (event)
            event->signalled = 1;
    } else if (c)
        get_handle(h, DEVICE)->pending++;
    pthread_mutex_unlock(&lock);
    if (c && !delivered)
        errno = ERROR_IO_PENDING;
    return delivered;
}

/* Output reports are taken and ignored by the controller. */
int WriteFile(int h, const unsigned char *buffer, int length, int *written, int overlapped)
{
    (void)buffer; (void)overlapped;
    pthread_mutex_lock(&lock);
    int ok = device(h) != NULL;
    if (ok)
        *written = length;
    pthread_mutex_unlock(&lock);
    return ok;
}

int WaitForSingleObject(int h, int milliseconds)
{
    pthread_mutex_lock(&lock);
    struct handle *event = get_handle(h, EVENT);
    int signalled = event && event->signalled;
    if (signalled && !event->manual_reset)
        event->signalled = 0;
    pthread_mutex_unlock(&lock);
    if (signalled)
        return WAIT_OBJECT_0;
    usleep(milliseconds * 1000);
    return WAIT_TIMEOUT;
}

int CancelIo(int h)
{
    pthread_mutex_lock(&lock);
    int ok = get_handle(h, DEVICE) != NULL;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Waits for a pending read on the device. The stand-in never fills a pending read later, so the
   read ends as cancelled (ERROR_OPERATION_ABORTED), as one does after CancelIo. */
int GetOverlappedResult(int h, OVERLAPPED *overlapped, int *transferred, int wait)
{
    (void)overlapped; (void)wait;
    pthread_mutex_lock(&lock);
    struct handle *d = get_handle(h, DEVICE);
    if (d && d->pending > 0)
        d->pending--;
    *transferred = 0;
    pthread_mutex_unlock(&lock);
    errno = ERROR_OPERATION_ABORTED;
    return 0;
}

/* ---- for the tests ---- */

int zxy_open_handles(void)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 256; i++)
        n += handles[i].type != FREE;
    pthread_mutex_unlock(&lock);
    return n;
}

int zxy_pending_reads(void)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 256; i++)
        n += handles[i].type == DEVICE ? handles[i].pending : 0;
    pthread_mutex_unlock(&lock);
    return n;
}

/* ---- user32.dll ---- */

static void *registered_window;         /* the window that registered last */

/* Registration succeeds; plug messages never come by themselves here (Mono sends no
   WM_DEVICECHANGE), so whoever plays Windows delivers them. */
void *RegisterDeviceNotification(void *window, void *filter, int flags)
{
    (void)filter; (void)flags;
    pthread_mutex_lock(&lock);
    if (window)
        registered_window = window;
    pthread_mutex_unlock(&lock);
    return window ? (void *)(uintptr_t)0x1 : NULL;
}

void *zxy_registered_window(void)
{
    pthread_mutex_lock(&lock);
    void *window = registered_window;
    pthread_mutex_unlock(&lock);
    return window;
}
