#define _GNU_SOURCE
/*
 * CM5 stand-in: a libusb-1.0.so.0 of our own for this machine, which has no USB bus. Loaded in
 * place of the system's (LD_LIBRARY_PATH, or beside the test assembly), it exports the libusb
 * calls that stubs/LibUsbDotNet and src/Helpers/NativeLibUsb.cs make and acts as one device,
 * 0a5c:2712, a CM5 in USB boot mode:
 *  - ROM stage (serial string not "0"): takes the bootcode (vendor OUT control transfer with its
 *    size, bulk data, then a 4-byte status 0) and re-enumerates with serial "0".
 *  - The bootcode picks the script. Mass-storage gadget: asks for a few gadget files, sends Done
 *    and drops off the bus. Recovery: asks for pieeprom.sig and pieeprom.bin, checks the
 *    signature's sha256 against the image, reports *EEPROM_UPDATE*success (or failed), its
 *    serial and the image's hash as metadata, and sends Done.
 *  - After a Done it stays off the bus, as a real module does, until it is power-cycled. A file
 *    named power-cycle in the folder that holds this library asks for that: the stand-in removes
 *    it and is back in ROM stage. It starts in ROM stage. A file that holds another chip's product
 *    id in hex (2711, 2764 or 2763) brings it back as that chip instead, whose stage shows in the
 *    descriptor's serial number index (3 in ROM stage, 1 in file server stage).
 * Every step is printed to stderr. It is not part of the program.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_PARAM -2
#define ERROR_NO_DEVICE -4
#define ERROR_TIMEOUT -7
#define ERROR_PIPE -9

struct libusb_device { int refs; int generation; };
struct libusb_device_handle { struct libusb_device *dev; };
struct libusb_config_descriptor
{
    uint8_t bLength, bDescriptorType;
    uint16_t wTotalLength;
    uint8_t bNumInterfaces, bConfigurationValue, iConfiguration, bmAttributes, MaxPower;
    const void *interface;
    const unsigned char *extra;
    int extra_length;
};

enum stage { ROM, SERVER, GONE };
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static enum stage stage = ROM;
static int generation = 1;
static const char *rom_serial = "5c3a91e2";
static unsigned pid = 0x2712;

static int recovery;              /* the script the bootcode picked */
static int step, reading;         /* position in the script; 1 when the ReadFile of a step is next */
static int awaiting_reply;        /* a request went out; its size reply is due */
static unsigned char *incoming;   /* the bootcode or file being received */
static size_t want, have;
static unsigned char *signature, *image;
static size_t signature_length, image_length;
static int bootcode_ok;

static const char *gadget_files[] = { "config.txt", "boot.img", "cmdline.txt", NULL };
static const char *recovery_files[] = { "pieeprom.sig", "pieeprom.bin", NULL };

#define say(...) (fprintf(stderr, "[cm5-standin] " __VA_ARGS__), fputc('\n', stderr), fflush(stderr))

/* --- SHA-256 (FIPS 180-4) --- */
static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2 };
#define ROTR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(uint32_t h[8], const unsigned char *p)
{
    uint32_t w[64], v[8];
    for (int i = 0; i < 16; i++) w[i] = (uint32_t)p[4 * i] << 24 | p[4 * i + 1] << 16 | p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROTR(w[i - 15], 7) ^ ROTR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7]
             + (ROTR(w[i - 2], 17) ^ ROTR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(v, h, sizeof v);
    for (int i = 0; i < 64; i++)
    {
        uint32_t t1 = v[7] + (ROTR(v[4], 6) ^ ROTR(v[4], 11) ^ ROTR(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + K[i] + w[i];
        uint32_t t2 = (ROTR(v[0], 2) ^ ROTR(v[0], 13) ^ ROTR(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
        memmove(v + 1, v, 7 * sizeof v[0]);
        v[4] += t1;
        v[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) h[i] += v[i];
}

/* Writes the lowercase hex digest (64 chars and a NUL) to out. */
static void sha256_hex(const unsigned char *data, size_t length, char out[65])
{
    uint32_t h[8] = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };
    unsigned char tail[128] = { 0 };
    size_t full = length / 64 * 64, rest = length - full, tail_length = rest < 56 ? 64 : 128;
    for (size_t i = 0; i < full; i += 64) sha256_block(h, data + i);
    memcpy(tail, data + full, rest);
    tail[rest] = 0x80;
    for (int i = 0; i < 8; i++) tail[tail_length - 1 - i] = (unsigned char)((uint64_t)length * 8 >> (8 * i));
    for (size_t i = 0; i < tail_length; i += 64) sha256_block(h, tail + i);
    for (int i = 0; i < 8; i++) sprintf(out + 8 * i, "%08x", h[i]);
}

/* --- device state --- */
/* The file that asks for a power-cycle: power-cycle, beside this library. */
static const char *power_cycle_path(void)
{
    static char path[4096];
    Dl_info info;
    if (!path[0] && dladdr((void *)power_cycle_path, &info))
    {
        const char *slash = strrchr(info.dli_fname, '/');
        snprintf(path, sizeof path, "%.*s/power-cycle", slash ? (int)(slash - info.dli_fname) : 1, slash ? info.dli_fname : ".");
    }
    return path;
}

static void enumerate(enum stage next)
{
    stage = next;
    generation++;
    step = reading = awaiting_reply = 0;
    say("on the bus as 0a5c:%04x, serial \"%s\" (%s stage)", pid, next == ROM ? rom_serial : "0", next == ROM ? "ROM" : "file server");
}

/* Called with the lock held: true while the device is on the bus. */
static int present(void)
{
    FILE *request = fopen(power_cycle_path(), "r");
    if (request)
    {
        if (fscanf(request, "%x", &pid) != 1) pid = 0x2712;
        fclose(request);
        unlink(power_cycle_path());
        say("power-cycled on request (%s): back in USB boot mode", power_cycle_path());
        enumerate(ROM);
    }
    return stage != GONE;
}

static int gone(struct libusb_device_handle *handle)
{
    return !present() || handle->dev->generation != generation;
}

static void receive_start(size_t size)
{
    free(incoming);
    incoming = malloc(size ? size : 1);
    want = size;
    have = 0;
}

/* The recovery script's verdict: the signature's first 64 characters must be the image's sha256. */
static const char *eeprom_result(char hash[65])
{
    if (!image) { hash[0] = 0; return "failed"; }
    sha256_hex(image, image_length, hash);
    return signature && signature_length >= 64 && memcmp(signature, hash, 64) == 0 ? "success" : "failed";
}

/* Fills the next request of the script (4-byte command, 256-byte name) and returns its length. */
static int next_request(unsigned char *data)
{
    const char **files = recovery ? recovery_files : gadget_files;
    int files_count = 0, command = 0;
    char name[256] = "", hash[65];
    while (files[files_count]) files_count++;
    if (step < files_count)
    {
        command = reading;
        strcpy(name, files[step]);
    }
    else if (recovery && step == files_count)
    {
        const char *result = eeprom_result(hash);
        say("pieeprom.sig %s the image's sha256", strcmp(result, "success") ? "does NOT match" : "matches");
        snprintf(name, sizeof name, "*EEPROM_UPDATE*%s", result);
    }
    else if (recovery && step == files_count + 1)
        snprintf(name, sizeof name, "*USER_SERIAL_NUM*%s", rom_serial);
    else if (recovery && step == files_count + 2)
    {
        eeprom_result(hash);
        snprintf(name, sizeof name, "*EEPROM_HASH*%s", hash);
    }
    else
        command = 2;
    say("asks: %s '%s'", command == 0 ? "GetFileSize" : command == 1 ? "ReadFile" : "Done", name);
    memset(data, 0, 260);
    memcpy(data, &command, 4);
    memcpy(data + 4, name, strlen(name));
    awaiting_reply = command != 1;
    return 260;
}

/* The host's size reply to the last request. */
static void size_reply(unsigned size)
{
    const char **files = recovery ? recovery_files : gadget_files;
    int files_count = 0;
    while (files[files_count]) files_count++;
    awaiting_reply = 0;
    if (step < files_count)
    {
        say("%s: host reports %u bytes", files[step], size);
        if (size > 0) { reading = 1; receive_start(size); }
        else step++;
    }
    else if ((recovery && step > files_count + 2) || (!recovery && step >= files_count))
    {
        say("Done: %s", recovery ? "rebooting" : "the eMMC is now a USB drive; off the bus");
        stage = GONE;
    }
    else
        step++;
}

static void file_received(void)
{
    const char *name = (recovery ? recovery_files : gadget_files)[step];
    char hash[65];
    sha256_hex(incoming, have, hash);
    say("received %s: %zu bytes, sha256 %s", name, have, hash);
    if (recovery && !strcmp(name, "pieeprom.sig")) { free(signature); signature = incoming; signature_length = have; incoming = NULL; }
    if (recovery && !strcmp(name, "pieeprom.bin"))
    {
        free(image); image = incoming; image_length = have; incoming = NULL;
        for (size_t i = 0; i + 11 < image_length; i++)
            if (!memcmp(image + i, "BOOT_ORDER=", 11))
            {
                size_t end = i;
                while (end < image_length && image[end] != '\n' && image[end] != 0) end++;
                say("pieeprom.bin holds %.*s", (int)(end - i), (const char *)image + i);
                break;
            }
    }
    reading = 0;
    step++;
}

/* --- the exported libusb calls --- */
int libusb_init(void **context)
{
    if (context) *context = malloc(1);
    return 0;
}

void libusb_exit(void *context) { free(context); }
int libusb_set_debug(void *context, int level) { return 0; }

const char *libusb_error_name(int code)
{
    switch (code)
    {
        case 0: return "LIBUSB_SUCCESS";
        case ERROR_INVALID_PARAM: return "LIBUSB_ERROR_INVALID_PARAM";
        case ERROR_NO_DEVICE: return "LIBUSB_ERROR_NO_DEVICE";
        case ERROR_TIMEOUT: return "LIBUSB_ERROR_TIMEOUT";
        case ERROR_PIPE: return "LIBUSB_ERROR_PIPE";
        default: return "LIBUSB_ERROR_OTHER";
    }
}

struct libusb_device *libusb_ref_device(struct libusb_device *dev)
{
    pthread_mutex_lock(&lock);
    dev->refs++;
    pthread_mutex_unlock(&lock);
    return dev;
}

void libusb_unref_device(struct libusb_device *dev)
{
    pthread_mutex_lock(&lock);
    int last = --dev->refs == 0;
    pthread_mutex_unlock(&lock);
    if (last) free(dev);
}

long libusb_get_device_list(void *context, struct libusb_device ***list)
{
    pthread_mutex_lock(&lock);
    int count = present();
    *list = calloc(2, sizeof **list);
    if (count)
    {
        (*list)[0] = malloc(sizeof(struct libusb_device));
        (*list)[0]->refs = 1;
        (*list)[0]->generation = generation;
    }
    pthread_mutex_unlock(&lock);
    return count;
}

void libusb_free_device_list(struct libusb_device **list, int unref_devices)
{
    for (int i = 0; unref_devices && list && list[i]; i++) libusb_unref_device(list[i]);
    free(list);
}

int libusb_get_device_descriptor(struct libusb_device *dev, unsigned char *descriptor)
{
    static const unsigned char cm5[18] = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0x5c, 0x0a, 0x12, 0x27, 0x00, 0x00, 1, 2, 3, 1 };
    memcpy(descriptor, cm5, sizeof cm5);
    descriptor[10] = pid & 0xff;
    descriptor[11] = pid >> 8;
    if (pid != 0x2712 && stage != ROM) descriptor[16] = 1;
    return 0;
}

int libusb_get_config_descriptor(struct libusb_device *dev, uint8_t index, struct libusb_config_descriptor **config)
{
    if (index != 0) return -5;
    *config = calloc(1, sizeof **config);
    (*config)->bLength = 9;
    (*config)->bDescriptorType = 2;
    (*config)->wTotalLength = 32;
    (*config)->bNumInterfaces = 1;
    (*config)->bConfigurationValue = 1;
    return 0;
}

int libusb_get_active_config_descriptor(struct libusb_device *dev, struct libusb_config_descriptor **config)
{
    return libusb_get_config_descriptor(dev, 0, config);
}

void libusb_free_config_descriptor(struct libusb_config_descriptor *config) { free(config); }

int libusb_open(struct libusb_device *dev, struct libusb_device_handle **handle)
{
    pthread_mutex_lock(&lock);
    int ok = present() && dev->generation == generation;
    pthread_mutex_unlock(&lock);
    if (!ok) return ERROR_NO_DEVICE;
    *handle = malloc(sizeof **handle);
    (*handle)->dev = libusb_ref_device(dev);
    return 0;
}

void libusb_close(struct libusb_device_handle *handle)
{
    if (!handle) return;
    libusb_unref_device(handle->dev);
    free(handle);
}

struct libusb_device *libusb_get_device(struct libusb_device_handle *handle) { return handle->dev; }

static int simple_call(struct libusb_device_handle *handle)
{
    pthread_mutex_lock(&lock);
    int result = gone(handle) ? ERROR_NO_DEVICE : 0;
    pthread_mutex_unlock(&lock);
    return result;
}

int libusb_claim_interface(struct libusb_device_handle *handle, int number) { return simple_call(handle); }
int libusb_release_interface(struct libusb_device_handle *handle, int number) { return simple_call(handle); }
int libusb_reset_device(struct libusb_device_handle *handle) { return simple_call(handle); }

int libusb_get_string_descriptor_ascii(struct libusb_device_handle *handle, uint8_t index, unsigned char *data, int length)
{
    pthread_mutex_lock(&lock);
    int result = gone(handle) ? ERROR_NO_DEVICE : ERROR_PIPE;
    if (result != ERROR_NO_DEVICE && index == 3)
    {
        result = snprintf((char *)data, length, "%s", stage == ROM ? rom_serial : "0");
        if (result >= length) result = length - 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int libusb_control_transfer(struct libusb_device_handle *handle, uint8_t request_type, uint8_t request,
    uint16_t value, uint16_t index, unsigned char *data, uint16_t length, unsigned timeout)
{
    unsigned size = value | (unsigned)index << 16;
    int result = ERROR_PIPE;
    pthread_mutex_lock(&lock);
    if (gone(handle))
        result = ERROR_NO_DEVICE;
    else if (stage == ROM && request_type == 0x40 && length == 0)
    {
        say("ROM: bootcode of %u bytes announced", size);
        receive_start(size);
        bootcode_ok = 0;
        result = 0;
    }
    else if (stage == ROM && request_type == 0xc0 && length == 4)
    {
        int32_t status = bootcode_ok ? 0 : 1;
        memcpy(data, &status, 4);
        say("ROM: status %d returned", status);
        if (bootcode_ok) enumerate(SERVER);
        result = 4;
    }
    else if (stage == SERVER && request_type == 0x40 && awaiting_reply)
    {
        size_reply(size);
        result = 0;
    }
    else
        say("unexpected control transfer 0x%02x (stage %d)", request_type, stage);
    pthread_mutex_unlock(&lock);
    return result;
}

int libusb_bulk_transfer(struct libusb_device_handle *handle, unsigned char endpoint, unsigned char *data,
    int length, int *transferred, unsigned timeout)
{
    int result = ERROR_TIMEOUT;
    *transferred = 0;
    pthread_mutex_lock(&lock);
    if (gone(handle))
        result = ERROR_NO_DEVICE;
    else if (endpoint & 0x80)
    {
        if (stage == SERVER && !awaiting_reply && length >= 260)
        {
            *transferred = next_request(data);
            result = 0;
        }
    }
    else if (incoming && have < want)
    {
        size_t count = (size_t)length < want - have ? (size_t)length : want - have;
        memcpy(incoming + have, data, count);
        have += count;
        *transferred = (int)count;
        result = 0;
        if (have == want && stage == ROM)
        {
            char hash[65];
            sha256_hex(incoming, have, hash);
            recovery = memmem(incoming, have, "recovery", 8) != NULL;
            bootcode_ok = 1;
            say("ROM: received bootcode5.bin: %zu bytes, sha256 %s; running the %s script", have, hash,
                recovery ? "recovery (EEPROM update)" : "mass-storage gadget");
        }
        else if (have == want)
            file_received();
    }
    pthread_mutex_unlock(&lock);
    if (result == ERROR_TIMEOUT) usleep(100000);
    return result;
}
