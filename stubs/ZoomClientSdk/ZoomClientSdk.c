/* Stand-in for the Zoom client's SDK library that 028's ZoomSdkDll loads as ZoomClientSdk.dll, for running the tray on machines without the Zoom client. */
/*
 * Written from its caller (028 ZoomSdkDll, ZoomPlugin and the contract types beside them); not
 * the real SDK. It has the 8 Cdecl exports; a person or a test plays the Zoom client by appending
 * lines to ZoomClientSdk.control beside the library, which raise audio events through the stored
 * callback, and reads what the app asked for in ZoomClientSdk.actions.log. See README.md.
 * Build: gcc -shared -fPIC -O2 -o ZoomClientSdk.dll ZoomClientSdk.c -lpthread -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <limits.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

/* As the managed ZoomAudioCmdData numbers them. */
static const char *const CMD_NAMES[] = { "Unknown", "HOOK_ON", "HOOK_OFF", "MUTE", "UNMUTE", "RING_ON", "RING_OFF", "HOLD",
    "UNHOLD", "HOOK_ON_FAILED", "Flash", "SETDEVNAME", "GETDEVNAME", "SDK_UNINIT", "SelectDevice" };
#define CMD_COUNT ((int)(sizeof CMD_NAMES / sizeof *CMD_NAMES))
enum { GETDEVNAME = 12 };
#define FEATURE_AUDIO 0x2LL   /* the only SDK feature this stand-in has */
#define OK 0                  /* ZoomSdkErrorCode_Success */
#define FAILED 1
#define NAME_LEN 100          /* Max_ResponseData.MAX_DEVICE_NAME_LEN and MAX_DEVICE_GUID_LEN */

/* Laid out as the managed AudioResponseData (sequential, UTF-16 buffers). */
typedef struct { int32_t audioStatus; char16_t deviceName[NAME_LEN]; char16_t deviceGUID[NAME_LEN]; } AudioResponseData;
typedef void (*AudioCallBack)(AudioResponseData *data);
typedef struct { uint32_t dwVerMajor, dwVerMinor, dwPatchLevel, dwVerBuild; } ZoomClientVersion;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;   /* guards everything below */
static AudioCallBack callback;
static int registered;                                   /* RegisterMsg succeeded, no DestroySdkChannel since */
static int reply_devname;                                /* a GETDEVNAME command waits for its answer */
static char device_name[4 * NAME_LEN], device_guid[4 * NAME_LEN];   /* the client's current device, UTF-8 */
static ZoomClientVersion version = { 1, 0, 0, 0 };
static char control_path[PATH_MAX], actions_path[PATH_MAX];
static long control_offset;

/* ---------- helpers ---------- */

/* One line in the action log: "<UTC time> <text>". */
static void act(const char *fmt, ...) {
    FILE *f = fopen(actions_path, "a");
    struct timespec ts;
    struct tm tm;
    char t[32];
    va_list ap;
    if (!f) return;
    clock_gettime(CLOCK_REALTIME, &ts);
    strftime(t, sizeof t, "%Y-%m-%dT%H:%M:%S", gmtime_r(&ts.tv_sec, &tm));
    fprintf(f, "%s.%03ldZ ", t, ts.tv_nsec / 1000000);
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

/* UTF-16 (the app's LPWStr) to UTF-8, cut to fit out. */
static const char *utf8(const char16_t *s, char *out, size_t cap) {
    size_t n = 0;
    for (; s && *s && n + 5 < cap; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return out;
}

/* UTF-8 to UTF-16 into a NAME_LEN buffer, terminator included. */
static void utf16(const char *s, char16_t *out) {
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < NAME_LEN - 2) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { out[n++] = (char16_t)(0xD800 + ((c - 0x10000) >> 10)); c = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        out[n++] = (char16_t)c;
    }
    out[n] = 0;
}

typedef struct { AudioCallBack cb; AudioResponseData data; } delivery;
static void *deliver(void *p) {
    delivery *d = p;
    d->cb(&d->data);
    return NULL;
}

/*
 * Sends one event to the app's callback, outside the lock (the callback may call back in), and
 * waits for it. Each call runs on a thread of its own that ends after it: a runtime that adopts
 * the thread for the callback lets it go when it ends, and so does not wait for it at exit.
 */
static void raise_event(int status, const char *name, const char *guid) {
    delivery d;
    pthread_t t;
    memset(&d, 0, sizeof d);
    d.data.audioStatus = status;
    utf16(name, d.data.deviceName);
    utf16(guid, d.data.deviceGUID);
    pthread_mutex_lock(&mu);
    d.cb = registered ? callback : NULL;
    pthread_mutex_unlock(&mu);
    if (!d.cb) { act("event %s dropped: no callback set", CMD_NAMES[status]); return; }
    act("event %s \"%s\" \"%s\"", CMD_NAMES[status], name, guid);
    if (pthread_create(&t, NULL, deliver, &d)) { act("event %s not delivered: no thread", CMD_NAMES[status]); return; }
    pthread_join(t, NULL);
}

/* ---------- the control file ---------- */

/* The next argument: a "double-quoted string" (\" and \\ escaped) or a word; *p moves past it. */
static char *arg(char **p) {
    char *s = *p + strspn(*p, " \t"), *r = s, *w = s;
    if (*s == '"') {
        for (r = s + 1; *r && *r != '"'; *w++ = *r++)
            if (*r == '\\' && r[1]) r++;
        if (*r) r++;
    } else {
        r = w = s + strcspn(s, " \t");
        if (*r) r++;
    }
    *w = 0;
    *p = r;
    return s;
}

static void control_line(char *line) {
    char *end = line + strlen(line);
    while (end > line && strchr(" \t\r", end[-1])) *--end = 0;
    line += strspn(line, " \t");
    if (!*line || *line == '#') return;
    act("control: %s", line);
    char *rest = line, *cmd = arg(&rest);
    if (!strcasecmp(cmd, "version")) {
        ZoomClientVersion v = { 0, 0, 0, 0 };
        if (sscanf(rest, "%u.%u.%u.%u", &v.dwVerMajor, &v.dwVerMinor, &v.dwPatchLevel, &v.dwVerBuild) != 4) { act("control error: version needs a.b.c.d"); return; }
        pthread_mutex_lock(&mu);
        version = v;
        pthread_mutex_unlock(&mu);
        return;
    }
    if (!strncasecmp(cmd, "ZoomAudio_", 10)) cmd += 10;
    int status = 0;
    while (status < CMD_COUNT && strcasecmp(cmd, CMD_NAMES[status])) status++;
    if (status == CMD_COUNT) { act("control error: unknown event \"%s\"", cmd); return; }
    char name[4 * NAME_LEN], guid[4 * NAME_LEN];
    snprintf(name, sizeof name, "%s", arg(&rest));
    snprintf(guid, sizeof guid, "%s", arg(&rest));
    if (*name) {   /* the user picked a device in the client */
        pthread_mutex_lock(&mu);
        snprintf(device_name, sizeof device_name, "%s", name);
        snprintf(device_guid, sizeof device_guid, "%s", guid);
        pthread_mutex_unlock(&mu);
    }
    raise_event(status, name, guid);
}

/* New complete lines since the last read; a line still being written waits for its newline. */
static void poll_control(void) {
    FILE *f = fopen(control_path, "r");
    if (!f) return;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    if (size < control_offset) control_offset = 0;   /* emptied: read from the start */
    if (size > control_offset) {
        char *text = malloc(size - control_offset + 1), *line, *nl;
        fseek(f, control_offset, SEEK_SET);
        size_t n = fread(text, 1, size - control_offset, f);
        text[n] = 0;
        for (line = text; (nl = strchr(line, '\n')); line = nl + 1) {
            *nl = 0;
            control_offset += nl - line + 1;
            control_line(line);
        }
        free(text);
    }
    fclose(f);
}

static void *work(void *unused) {
    (void)unused;
    for (;;) {
        poll_control();
        pthread_mutex_lock(&mu);
        int reply = reply_devname;
        char name[sizeof device_name], guid[sizeof device_guid];
        reply_devname = 0;
        snprintf(name, sizeof name, "%s", device_name);
        snprintf(guid, sizeof guid, "%s", device_guid);
        pthread_mutex_unlock(&mu);
        if (reply) raise_event(GETDEVNAME, name, guid);
        usleep(100000);
    }
    return NULL;
}

/* On load: files beside this library, an empty control file, and the thread that follows it. */
__attribute__((constructor)) static void start(void) {
    Dl_info di;
    char so[PATH_MAX] = ".";
    pthread_t t;
    if (dladdr((void *)start, &di) && di.dli_fname && !realpath(di.dli_fname, so)) snprintf(so, sizeof so, "%s", di.dli_fname);
    char *slash = strrchr(so, '/');
    int dir = slash ? (int)(slash - so) : 1;
    snprintf(control_path, sizeof control_path, "%.*s/ZoomClientSdk.control", dir, slash ? so : ".");
    snprintf(actions_path, sizeof actions_path, "%.*s/ZoomClientSdk.actions.log", dir, slash ? so : ".");
    FILE *f = fopen(control_path, "w");
    if (f) fclose(f);
    act("start: control file %s", control_path);
    if (!pthread_create(&t, NULL, work, NULL)) pthread_detach(t);
}

/* ---------- exports ---------- */

int64_t GetSDKAvailableFeatures(void) {
    act("GetSDKAvailableFeatures -> 0x%llx", (long long)FEATURE_AUDIO);
    return FEATURE_AUDIO;
}

/* TRUE (1) when every asked feature is available; opens the channel. */
int32_t RegisterMsg(int64_t features) {
    int ok = features && !(features & ~FEATURE_AUDIO);
    pthread_mutex_lock(&mu);
    if (ok) registered = 1;
    pthread_mutex_unlock(&mu);
    act("RegisterMsg 0x%llx -> %d", (long long)features, ok);
    return ok;
}

int32_t SetAudioCallBack(AudioCallBack cb) {
    pthread_mutex_lock(&mu);
    int rc = registered ? OK : FAILED;
    if (rc == OK) callback = cb;
    pthread_mutex_unlock(&mu);
    act("SetAudioCallBack %s -> %d", cb ? "set" : "null", rc);
    return rc;
}

int32_t GetZoomClientVersion(ZoomClientVersion *v) {
    if (!v) return FAILED;
    pthread_mutex_lock(&mu);
    *v = version;
    pthread_mutex_unlock(&mu);
    act("GetZoomClientVersion -> %u.%u.%u.%u", v->dwVerMajor, v->dwVerMinor, v->dwPatchLevel, v->dwVerBuild);
    return OK;
}

/* Recorded; GETDEVNAME is answered with a GETDEVNAME event naming the client's current device. */
int32_t SetAudioCmd(int32_t cmd) {
    pthread_mutex_lock(&mu);
    int rc = registered && cmd >= 0 && cmd < CMD_COUNT ? OK : FAILED;
    if (rc == OK && cmd == GETDEVNAME && *device_name) reply_devname = 1;
    pthread_mutex_unlock(&mu);
    act("SetAudioCmd %s -> %d", cmd >= 0 && cmd < CMD_COUNT ? CMD_NAMES[cmd] : "?", rc);
    return rc;
}

int32_t SetAudioDevice(const char16_t *name, const char16_t *vid, const char16_t *pid) {
    char n[4 * NAME_LEN], v[4 * NAME_LEN], p[4 * NAME_LEN];
    pthread_mutex_lock(&mu);
    int ok = registered && name && *name;
    pthread_mutex_unlock(&mu);
    act("SetAudioDevice \"%s\" \"%s\" \"%s\" -> %d", utf8(name, n, sizeof n), utf8(vid, v, sizeof v), utf8(pid, p, sizeof p), ok);
    return ok;
}

int32_t SetAudioDeviceV2(const char16_t *name, const char16_t *guid, const char16_t *vid, const char16_t *pid) {
    char n[4 * NAME_LEN], g[4 * NAME_LEN], v[4 * NAME_LEN], p[4 * NAME_LEN];
    pthread_mutex_lock(&mu);
    int ok = registered && name && *name;
    pthread_mutex_unlock(&mu);
    act("SetAudioDeviceV2 \"%s\" \"%s\" \"%s\" \"%s\" -> %d", utf8(name, n, sizeof n), utf8(guid, g, sizeof g),
        utf8(vid, v, sizeof v), utf8(pid, p, sizeof p), ok);
    return ok;
}

/* Closes the channel: no more events until RegisterMsg and SetAudioCallBack again. */
int32_t DestroySdkChannel(void) {
    pthread_mutex_lock(&mu);
    int rc = registered ? OK : FAILED;
    registered = 0;
    callback = NULL;
    reply_devname = 0;
    pthread_mutex_unlock(&mu);
    act("DestroySdkChannel -> %d", rc);
    return rc;
}
