/* Stand-in for FTDI's D2XX driver (FTD2XX.DLL), built as libftd2xx.so for the functions that
 * CommFtdi imports. It holds one device (serial number FT000001, description "USB Serial
 * Converter", location 0x1234, COM5) that loops every written byte back to its reads. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef uint32_t DWORD;
typedef uint32_t FT_STATUS;
enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3,
       FT_INVALID_PARAMETER = 6 };
enum { OPEN_BY_SERIAL_NUMBER = 1, OPEN_BY_DESCRIPTION = 2, OPEN_BY_LOCATION = 4 };

static const char *SERIAL = "FT000001";
static const char *DESCRIPTION = "USB Serial Converter";
static const DWORD LOCATION = 0x1234;
static const int COM_PORT = 5;

static struct {
    int open;
    unsigned char rx[4096];
    DWORD rx_count;
    DWORD read_timeout;
    DWORD baud, latency, modem;
    pthread_mutex_t lock;
    pthread_cond_t data;
} dev = { 0, {0}, 0, 0, 9600, 16, 0, PTHREAD_MUTEX_INITIALIZER, PTHREAD_COND_INITIALIZER };

/* The handle is the address of the device. */
#define HANDLE ((void *)&dev)
#define CHECK(h) if ((h) != HANDLE || !dev.open) return FT_INVALID_HANDLE

FT_STATUS FT_CreateDeviceInfoList(DWORD *num) { *num = 1; return FT_OK; }

FT_STATUS FT_GetDeviceInfoDetail(DWORD index, DWORD *flags, DWORD *type, DWORD *id, DWORD *loc,
                                 char *serial, char *description, void **handle)
{
    if (index != 0) return FT_DEVICE_NOT_FOUND;
    *flags = dev.open ? 1 : 0;
    *type = 5; /* FT_DEVICE_232R */
    *id = 0x04036001;
    *loc = LOCATION;
    strncpy(serial, SERIAL, 16);
    strncpy(description, DESCRIPTION, 64);
    *handle = dev.open ? HANDLE : NULL;
    return FT_OK;
}

static FT_STATUS do_open(void **handle)
{
    if (dev.open) return FT_DEVICE_NOT_OPENED;
    dev.open = 1;
    dev.rx_count = 0;
    *handle = HANDLE;
    return FT_OK;
}

FT_STATUS FT_Open(int index, void **handle)
{
    return index == 0 ? do_open(handle) : FT_DEVICE_NOT_FOUND;
}

FT_STATUS FT_OpenEx(void *arg, DWORD flags, void **handle)
{
    int found = 0;
    if (flags == OPEN_BY_LOCATION) found = (DWORD)(uintptr_t)arg == LOCATION;
    else if (flags == OPEN_BY_SERIAL_NUMBER) found = arg && strcmp(arg, SERIAL) == 0;
    else if (flags == OPEN_BY_DESCRIPTION) found = arg && strcmp(arg, DESCRIPTION) == 0;
    return found ? do_open(handle) : FT_DEVICE_NOT_FOUND;
}

FT_STATUS FT_Close(void *h) { CHECK(h); dev.open = 0; return FT_OK; }

/* Waits until count bytes are there or the read timeout has passed, then takes what there is. */
FT_STATUS FT_Read(void *h, unsigned char *buffer, DWORD count, DWORD *returned)
{
    CHECK(h);
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += dev.read_timeout / 1000;
    until.tv_nsec += (long)(dev.read_timeout % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&dev.lock);
    while (dev.rx_count < count && pthread_cond_timedwait(&dev.data, &dev.lock, &until) == 0) { }
    DWORD n = dev.rx_count < count ? dev.rx_count : count;
    memcpy(buffer, dev.rx, n);
    memmove(dev.rx, dev.rx + n, dev.rx_count - n);
    dev.rx_count -= n;
    pthread_mutex_unlock(&dev.lock);
    *returned = n;
    return FT_OK;
}

FT_STATUS FT_Write(void *h, const unsigned char *buffer, DWORD count, DWORD *written)
{
    CHECK(h);
    pthread_mutex_lock(&dev.lock);
    DWORD n = count;
    if (n > sizeof(dev.rx) - dev.rx_count) n = sizeof(dev.rx) - dev.rx_count;
    memcpy(dev.rx + dev.rx_count, buffer, n);
    dev.rx_count += n;
    pthread_cond_broadcast(&dev.data);
    pthread_mutex_unlock(&dev.lock);
    *written = n;
    return FT_OK;
}

FT_STATUS FT_SetTimeouts(void *h, DWORD read_timeout, DWORD write_timeout)
{
    CHECK(h);
    dev.read_timeout = read_timeout;
    return FT_OK;
}

FT_STATUS FT_GetComPortNumber(void *h, int *port) { CHECK(h); *port = COM_PORT; return FT_OK; }

FT_STATUS FT_SetBaudRate(void *h, DWORD baud)
{
    CHECK(h);
    if (baud == 0) return FT_INVALID_PARAMETER;
    dev.baud = baud;
    return FT_OK;
}

FT_STATUS FT_SetDataCharacteristics(void *h, unsigned char bits, unsigned char stop, unsigned char parity)
{
    CHECK(h);
    return (bits == 7 || bits == 8) && stop <= 2 && parity <= 4 ? FT_OK : FT_INVALID_PARAMETER;
}

FT_STATUS FT_SetBreakOn(void *h) { CHECK(h); return FT_OK; }
FT_STATUS FT_SetBreakOff(void *h) { CHECK(h); return FT_OK; }

/* Modem lines: DTR and RTS are looped back to DSR (0x20) and CTS (0x10). */
FT_STATUS FT_GetModemStatus(void *h, DWORD *status) { CHECK(h); *status = dev.modem; return FT_OK; }
FT_STATUS FT_SetDtr(void *h) { CHECK(h); dev.modem |= 0x20; return FT_OK; }
FT_STATUS FT_ClrDtr(void *h) { CHECK(h); dev.modem &= ~0x20u; return FT_OK; }
FT_STATUS FT_SetRts(void *h) { CHECK(h); dev.modem |= 0x10; return FT_OK; }
FT_STATUS FT_ClrRts(void *h) { CHECK(h); dev.modem &= ~0x10u; return FT_OK; }

FT_STATUS FT_GetQueueStatus(void *h, DWORD *rx)
{
    CHECK(h);
    pthread_mutex_lock(&dev.lock);
    *rx = dev.rx_count;
    pthread_mutex_unlock(&dev.lock);
    return FT_OK;
}

FT_STATUS FT_GetStatus(void *h, DWORD *rx, DWORD *tx, DWORD *events)
{
    *tx = 0;
    *events = 0;
    return FT_GetQueueStatus(h, rx);
}

FT_STATUS FT_SetLatencyTimer(void *h, unsigned char latency) { CHECK(h); dev.latency = latency; return FT_OK; }
FT_STATUS FT_GetLatencyTimer(void *h, unsigned char *latency) { CHECK(h); *latency = (unsigned char)dev.latency; return FT_OK; }

/* The driver would signal a Windows event; there is none here, so notification is accepted only. */
FT_STATUS FT_SetEventNotification(void *h, DWORD mask, void *event) { CHECK(h); return FT_OK; }

FT_STATUS FT_Purge(void *h, DWORD mask)
{
    CHECK(h);
    if (mask & 1) {
        pthread_mutex_lock(&dev.lock);
        dev.rx_count = 0;
        pthread_mutex_unlock(&dev.lock);
    }
    return FT_OK;
}
