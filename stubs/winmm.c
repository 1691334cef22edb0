/*
 * Stand-in for winmm.dll, the unit's sound device, built as libwinmm.so (Mono loads it for
 * "winmm.dll"). It holds the waveOut calls that NAudio's WaveOutEvent makes: it hands out a
 * device handle, marks each written buffer done at once, and appends to the file named by
 * WINMM_LOG the format each device was opened with and the bytes it was given in all.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_NOMEM 7
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

typedef struct {
    uint16_t format_tag;
    uint16_t channels;
    uint32_t samples_per_sec;
    uint32_t avg_bytes_per_sec;
    uint16_t block_align;
    uint16_t bits_per_sample;
    uint16_t extra_size;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct {
    char *data;
    uint32_t buffer_length;
    uint32_t bytes_recorded;
    uintptr_t user;
    uint32_t flags;
    uint32_t loops;
    void *next;
    uintptr_t reserved;
} WAVEHDR;

struct device {
    uint64_t bytes_written;
};

static void log_line(const char *format, ...)
{
    const char *path = getenv("WINMM_LOG");
    FILE *log;
    va_list args;

    if (!path || !(log = fopen(path, "a")))
        return;
    va_start(args, format);
    vfprintf(log, format, args);
    va_end(args);
    fputc('\n', log);
    fclose(log);
}

uint32_t waveOutOpen(struct device **handle, uintptr_t device_id, const WAVEFORMATEX *format,
                     uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    struct device *device = calloc(1, sizeof *device);

    if (!device)
        return MMSYSERR_NOMEM;
    *handle = device;
    log_line("open format %u channels %u rate %u bits %u", format->format_tag, format->channels,
             format->samples_per_sec, format->bits_per_sample);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(struct device *device, WAVEHDR *header, uint32_t size)
{
    header->flags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(struct device *device, WAVEHDR *header, uint32_t size)
{
    header->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(struct device *device, WAVEHDR *header, uint32_t size)
{
    device->bytes_written += header->buffer_length;
    header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(struct device *device)
{
    return MMSYSERR_NOERROR;
}

uint32_t waveOutRestart(struct device *device)
{
    return MMSYSERR_NOERROR;
}

uint32_t waveOutReset(struct device *device)
{
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(struct device *device)
{
    log_line("close bytes %llu", (unsigned long long)device->bytes_written);
    free(device);
    return MMSYSERR_NOERROR;
}
