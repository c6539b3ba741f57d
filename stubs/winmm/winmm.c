/*
 * Stand-in for the Windows sound device (winmm.dll), which does not exist on this machine.
 * It plays nothing: it holds each buffer that NAudio's WaveOut writes for as long as the buffer
 * would take to play at the format's byte rate, then hands it back as done through the function
 * callback. Where WINMM_STUB_OUT names a file, every played buffer's bytes are appended to it.
 * Only the calls made on the path Init, Play, buffers done, Stop, Dispose are here.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define WOM_DONE 0x3BD

typedef struct wavehdr
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef void (*WaveOutProc)(void *hwo, uint32_t uMsg, uintptr_t dwInstance, WAVEHDR *hdr, uintptr_t dwParam2);

typedef struct
{
    pthread_mutex_t mtx;
    pthread_cond_t cond;
    pthread_t thread;
    WaveOutProc callback;
    uintptr_t instance;
    uint32_t bytesPerSecond;
    WAVEHDR *head, *tail;
    int closing;
    int busy; /* the playing thread is inside the callback */
    int detached;
    FILE *out;
} Device;

static void Done(WAVEHDR *hdr)
{
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
}

static void Release(Device *dev)
{
    if (dev->out) fclose(dev->out);
    free(dev);
}

static void *Play(void *arg)
{
    Device *dev = arg;
    pthread_mutex_lock(&dev->mtx);
    while (!dev->closing)
    {
        WAVEHDR *hdr = dev->head;
        if (!hdr)
        {
            pthread_cond_wait(&dev->cond, &dev->mtx);
            continue;
        }
        struct timespec due;
        clock_gettime(CLOCK_REALTIME, &due);
        long long ns = due.tv_nsec + (long long)hdr->dwBufferLength * 1000000000LL / (dev->bytesPerSecond ? dev->bytesPerSecond : 1);
        due.tv_sec += ns / 1000000000LL;
        due.tv_nsec = ns % 1000000000LL;
        while (!dev->closing && dev->head == hdr && pthread_cond_timedwait(&dev->cond, &dev->mtx, &due) != ETIMEDOUT)
            ;
        if (dev->closing || dev->head != hdr) continue; /* closed, or handed back by waveOutReset */
        dev->head = hdr->lpNext;
        if (!dev->head) dev->tail = NULL;
        if (dev->out)
        {
            fwrite(hdr->lpData, 1, hdr->dwBufferLength, dev->out);
            fflush(dev->out);
        }
        Done(hdr);
        dev->busy = 1;
        pthread_mutex_unlock(&dev->mtx);
        dev->callback(dev, WOM_DONE, dev->instance, hdr, 0);
        pthread_mutex_lock(&dev->mtx);
        dev->busy = 0;
        pthread_cond_broadcast(&dev->cond);
    }
    int detached = dev->detached;
    pthread_mutex_unlock(&dev->mtx);
    if (detached) Release(dev);
    return NULL;
}

uint32_t waveOutOpen(void **phwo, uintptr_t uDeviceID, const WAVEFORMATEX *pwfx, WaveOutProc dwCallback, uintptr_t dwInstance, uint32_t fdwOpen)
{
    Device *dev = calloc(1, sizeof(Device));
    pthread_mutex_init(&dev->mtx, NULL);
    pthread_cond_init(&dev->cond, NULL);
    dev->callback = dwCallback;
    dev->instance = dwInstance;
    dev->bytesPerSecond = pwfx->nAvgBytesPerSec;
    const char *strOut = getenv("WINMM_STUB_OUT");
    if (strOut && *strOut) dev->out = fopen(strOut, "ab");
    pthread_create(&dev->thread, NULL, Play, dev);
    *phwo = dev;
    return 0;
}

uint32_t waveOutPrepareHeader(void *hwo, WAVEHDR *hdr, uint32_t cbwh)
{
    hdr->dwFlags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(void *hwo, WAVEHDR *hdr, uint32_t cbwh)
{
    hdr->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveOutWrite(void *hwo, WAVEHDR *hdr, uint32_t cbwh)
{
    Device *dev = hwo;
    pthread_mutex_lock(&dev->mtx);
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    hdr->lpNext = NULL;
    if (dev->tail) dev->tail->lpNext = hdr; else dev->head = hdr;
    dev->tail = hdr;
    pthread_cond_broadcast(&dev->cond);
    pthread_mutex_unlock(&dev->mtx);
    return 0;
}

/* Hands every queued buffer back as done, on the caller's thread, before it returns. */
uint32_t waveOutReset(void *hwo)
{
    Device *dev = hwo;
    pthread_mutex_lock(&dev->mtx);
    while (dev->busy && !pthread_equal(pthread_self(), dev->thread)) pthread_cond_wait(&dev->cond, &dev->mtx);
    WAVEHDR *hdr = dev->head;
    dev->head = dev->tail = NULL;
    pthread_cond_broadcast(&dev->cond);
    pthread_mutex_unlock(&dev->mtx);
    while (hdr)
    {
        WAVEHDR *next = hdr->lpNext;
        Done(hdr);
        dev->callback(dev, WOM_DONE, dev->instance, hdr, 0);
        hdr = next;
    }
    return 0;
}

uint32_t waveOutClose(void *hwo)
{
    Device *dev = hwo;
    int self = pthread_equal(pthread_self(), dev->thread);
    pthread_mutex_lock(&dev->mtx);
    dev->closing = 1;
    dev->detached = self;
    pthread_cond_broadcast(&dev->cond);
    pthread_mutex_unlock(&dev->mtx);
    if (self)
    {
        pthread_detach(dev->thread);
        return 0;
    }
    pthread_join(dev->thread, NULL);
    Release(dev);
    return 0;
}
