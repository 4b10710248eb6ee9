/*
 * Stand-in for Windows' winmm.dll on this machine (it is not the real library): the wave
 * devices and the MCI recorder that AudioEndpoints and VoiceRecorder call. Two inputs, two
 * outputs (one of each a VB-Audio cable), input 0 as the preferred input, and an MCI waveaudio
 * device whose "microphone" gives silence: a saved recording is a 16-bit mono WAV as long as
 * the recording ran. Built into libwinmm.so, which Mono loads for winmm.dll.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define NOERROR 0u
#define BADDEVICEID 2u
#define NOTSUPPORTED 8u
#define INVALPARAM 11u
#define MCI_UNRECOGNIZED_COMMAND 261u
#define MCI_INVALID_DEVICE_NAME 263u
#define MCI_NOT_RECORDING 286u
#define MCI_CANNOT_SAVE 300u
#define WAVE_MAPPER 0xFFFFFFFFu
#define DRVM_MAPPER_PREFERRED_GET (0x2000u + 21u)
#define SAMPLE_RATE 16000u

typedef struct { uint16_t mid, pid; uint32_t driver; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; } wave_in_caps;
typedef struct { uint16_t mid, pid; uint32_t driver; uint16_t name[32]; uint32_t formats; uint16_t channels, reserved; uint32_t support; } wave_out_caps;

static const char *inputs[] = { "Microphone (Stub Audio)", "CABLE Output (VB-Audio Virtual Cable)" };
static const char *outputs[] = { "Speakers (Stub Audio)", "CABLE Input (VB-Audio Virtual Cable)" };

/* Like winmm, a device name keeps at most 31 characters. */
static void copy_name(uint16_t *target, const char *name) {
    size_t i = 0;
    for (; name[i] && i < 31; i++) target[i] = (uint16_t)(unsigned char)name[i];
    target[i] = 0;
}

unsigned waveInGetNumDevs(void) { return 2; }
unsigned waveOutGetNumDevs(void) { return 2; }

/* The output caps begin with the input caps' fields, so one filler serves both. */
static unsigned fill_caps(uintptr_t id, void *caps, unsigned size, size_t needed, const char *const *names, uint16_t channels) {
    wave_in_caps *fields = caps;
    if (id >= 2) return BADDEVICEID;
    if (caps == NULL || size < needed) return INVALPARAM;
    memset(caps, 0, needed);
    fields->channels = channels;
    copy_name(fields->name, names[id]);
    return NOERROR;
}

unsigned waveInGetDevCapsW(uintptr_t id, wave_in_caps *caps, unsigned size) { return fill_caps(id, caps, size, sizeof *caps, inputs, 1); }
unsigned waveOutGetDevCapsW(uintptr_t id, wave_out_caps *caps, unsigned size) { return fill_caps(id, caps, size, sizeof *caps, outputs, 2); }

unsigned waveInMessage(uintptr_t handle, unsigned message, uintptr_t first, uintptr_t second) {
    if ((uint32_t)handle != WAVE_MAPPER || message != DRVM_MAPPER_PREFERRED_GET) return NOTSUPPORTED;
    *(uint32_t *)first = 0;
    *(uint32_t *)second = 0;
    return NOERROR;
}

/* The one MCI device: its alias, whether it is open or recording, and the seconds recorded. */
static char alias[64];
static int opened, recording;
static double recorded, started;

static double now(void) {
    struct timespec clock;
    clock_gettime(CLOCK_MONOTONIC, &clock);
    return clock.tv_sec + clock.tv_nsec / 1e9;
}

/* UTF-16 command text to UTF-8. */
static void to_utf8(const uint16_t *text, char *out, size_t room) {
    size_t n = 0;
    for (; *text && n + 4 < room; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00); text++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static void put32(unsigned char *at, uint32_t value) { at[0] = value; at[1] = value >> 8; at[2] = value >> 16; at[3] = value >> 24; }

static unsigned save(const char *path) {
    uint32_t samples = (uint32_t)(recorded * SAMPLE_RATE), bytes = samples * 2;
    unsigned char header[44] = "RIFF\0\0\0\0WAVEfmt \x10\0\0\0\x01\0\x01\0\0\0\0\0\0\0\0\0\x02\0\x10\0data";
    static const unsigned char silence[4096];
    FILE *file = fopen(path, "wb");
    if (file == NULL) return MCI_CANNOT_SAVE;
    put32(header + 4, 36 + bytes);
    put32(header + 24, SAMPLE_RATE);
    put32(header + 28, SAMPLE_RATE * 2);
    put32(header + 40, bytes);
    fwrite(header, 1, sizeof header, file);
    for (uint32_t left = bytes; left > 0;) {
        uint32_t chunk = left < sizeof silence ? left : sizeof silence;
        fwrite(silence, 1, chunk, file);
        left -= chunk;
    }
    return fclose(file) == 0 ? NOERROR : MCI_CANNOT_SAVE;
}

unsigned mciSendStringW(const uint16_t *command, uint16_t *answer, unsigned answer_length, void *callback) {
    char text[4096], verb[32] = "", name[64] = "";
    int used = 0;
    (void)callback;
    if (answer != NULL && answer_length > 0) answer[0] = 0;
    to_utf8(command, text, sizeof text);
    if (sscanf(text, "%31s %63s %n", verb, name, &used) < 2) return MCI_UNRECOGNIZED_COMMAND;
    if (strcmp(verb, "open") == 0) {
        char type[32], kind[32], word[32], wanted[64];
        if (sscanf(text, "open %31s type %31s %31s %63s", type, kind, word, wanted) != 4 || strcmp(type, "new") || strcmp(kind, "waveaudio") || strcmp(word, "alias")) return MCI_UNRECOGNIZED_COMMAND;
        if (opened) return MCI_INVALID_DEVICE_NAME;
        strcpy(alias, wanted);
        opened = 1; recording = 0; recorded = 0;
        return NOERROR;
    }
    if (!opened || strcmp(name, alias) != 0) return MCI_INVALID_DEVICE_NAME;
    if (strcmp(verb, "record") == 0) { recording = 1; recorded = 0; started = now(); return NOERROR; }
    if (strcmp(verb, "stop") == 0) {
        if (!recording) return MCI_NOT_RECORDING;
        recorded = now() - started; recording = 0;
        return NOERROR;
    }
    if (strcmp(verb, "save") == 0) {
        char *path = text + used, *end;
        if (*path == '"') { path++; if ((end = strchr(path, '"')) != NULL) *end = 0; }
        return *path ? save(path) : MCI_CANNOT_SAVE;
    }
    if (strcmp(verb, "close") == 0) { opened = 0; recording = 0; return NOERROR; }
    return MCI_UNRECOGNIZED_COMMAND;
}
