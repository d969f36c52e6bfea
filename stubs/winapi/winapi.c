/* Stand-in for the Windows API (user32, gdi32, winmm, shell32) so JalriNia.exe and
 * JalriNiaSetup.exe run under Mono on Linux. It is not Windows and draws nothing:
 * - window calls (SetProcessDPIAware, ShowWindow, SetWindowPos, UpdateLayeredWindow,
 *   DestroyWindow) succeed;
 * - GDI calls keep a device context and a DIB section in memory;
 * - the waveOut device consumes queued buffers at real-time pace (Length / ByteRate) on a
 *   thread and sets WHDR_DONE on each; when JALRINIA_WAVE_CAPTURE names a file, the PCM of
 *   every buffer it plays is appended to that file, so what the game plays can be measured.
 *   The CALLBACK_EVENT handle is a Mono handle this library cannot signal; the game rescans
 *   its buffers on a timeout anyway;
 * - SHChangeNotify does nothing.
 * Built by stubs/winapi/winapi.targets and mapped with <dllmap> in each program's App.config. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;

/* user32 */
BOOL SetProcessDPIAware(void) { return 1; }
BOOL ShowWindow(void *window, int command) { return 1; }
BOOL DestroyWindow(void *window) { return 1; }
BOOL SetWindowPos(void *window, void *after, int x, int y, int w, int h, uint32_t flags) { return 1; }
BOOL UpdateLayeredWindow(void *window, void *desktop, void *position, void *size, void *dc,
                         void *origin, uint32_t key, void *blend, uint32_t flags) { return 1; }

/* shell32 */
void SHChangeNotify(uint32_t event, uint32_t flags, const void *item1, const void *item2) { }

/* gdi32: a DC remembers its selected object; a DIB section owns its pixels. */
typedef struct { void *selected; } Dc;
typedef struct { int32_t size, width, height; uint16_t planes, bits; } BitmapInfoHeader;

void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Dc)); }
BOOL DeleteDC(void *dc) { free(dc); return dc != NULL; }
void *CreateDIBSection(void *dc, const BitmapInfoHeader *info, uint32_t usage, void **bits,
                       void *section, uint32_t offset) {
    size_t stride = ((size_t)abs(info->width) * info->bits + 31) / 32 * 4;
    void *pixels = calloc(stride * (size_t)abs(info->height), 1);
    if (bits) *bits = pixels;
    return pixels;
}
void *SelectObject(void *dc, void *object) {
    Dc *d = dc;
    if (!d) return NULL;
    void *previous = d->selected;
    d->selected = object;
    return previous;
}
BOOL DeleteObject(void *object) { free(object); return object != NULL; }

/* winmm */
typedef struct WaveHeader {
    char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops;
    struct WaveHeader *next; uintptr_t reserved;
} WaveHeader;
typedef struct { uint16_t tag, channels; uint32_t rate, byte_rate; uint16_t block, bits, extra; }
    __attribute__((packed)) WaveFormat;
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10, STILLPLAYING = 33 };

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WaveHeader *head, *tail;
    uint32_t byte_rate;
    int paused, closing;
    FILE *capture;
} Device;

static void finish(WaveHeader *h) {
    __atomic_store_n(&h->flags, (h->flags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_SEQ_CST);
}

static void *play(void *arg) {
    Device *d = arg;
    struct timespec clock;
    clock_gettime(CLOCK_MONOTONIC, &clock);
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (!d->head || d->paused) {
            pthread_cond_wait(&d->wake, &d->lock);
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            clock = now;   /* an idle device starts its next buffer now */
            continue;
        }
        WaveHeader *h = d->head;
        if (d->capture) { fwrite(h->data, 1, h->length, d->capture); fflush(d->capture); }
        long long ns = (long long)h->length * 1000000000LL / d->byte_rate;
        clock.tv_sec += (clock.tv_nsec + ns) / 1000000000LL;
        clock.tv_nsec = (clock.tv_nsec + ns) % 1000000000LL;
        pthread_mutex_unlock(&d->lock);
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &clock, NULL) != 0) { }
        pthread_mutex_lock(&d->lock);
        if (d->head == h) {   /* a reset while playing already returned it */
            d->head = h->next;
            if (!d->head) d->tail = NULL;
            finish(h);
        }
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(void **device, uint32_t id, const WaveFormat *format, void *callback,
                void *instance, uint32_t flags) {
    Device *d = calloc(1, sizeof(Device));
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    d->byte_rate = format->byte_rate ? format->byte_rate : 1;
    const char *capture = getenv("JALRINIA_WAVE_CAPTURE");
    if (capture && *capture) d->capture = fopen(capture, "ab");
    pthread_create(&d->thread, NULL, play, d);
    *device = d;
    return 0;
}
int waveOutPrepareHeader(void *device, WaveHeader *h, int size) {
    h->flags |= WHDR_PREPARED;
    return 0;
}
int waveOutUnprepareHeader(void *device, WaveHeader *h, int size) {
    if (h->flags & WHDR_INQUEUE) return STILLPLAYING;
    h->flags &= ~WHDR_PREPARED;
    return 0;
}
int waveOutWrite(void *device, WaveHeader *h, int size) {
    Device *d = device;
    pthread_mutex_lock(&d->lock);
    __atomic_store_n(&h->flags, (h->flags & ~WHDR_DONE) | WHDR_INQUEUE, __ATOMIC_SEQ_CST);
    h->next = NULL;
    if (d->tail) d->tail->next = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}
static int set_paused(Device *d, int paused) {
    pthread_mutex_lock(&d->lock);
    d->paused = paused;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}
int waveOutPause(void *device) { return set_paused(device, 1); }
int waveOutRestart(void *device) { return set_paused(device, 0); }
int waveOutReset(void *device) {
    Device *d = device;
    pthread_mutex_lock(&d->lock);
    for (WaveHeader *h = d->head; h; h = h->next) finish(h);
    d->head = d->tail = NULL;
    d->paused = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}
int waveOutClose(void *device) {
    Device *d = device;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return STILLPLAYING; }
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->capture) fclose(d->capture);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return 0;
}
