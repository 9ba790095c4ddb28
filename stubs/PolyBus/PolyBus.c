/* Stand-in for the native device library used by 034's PolyBusDll, for running the service on machines without the device library and real devices. */
/*
 * Devices, settings and generic properties come from a JSON data file (PolyBus.devices.json);
 * a person or a test makes device-side things happen through a control file (PolyBus.control)
 * and sees what the service asked for in an action log (PolyBus.actions.log). See README.md.
 * Build: gcc -shared -fPIC -O2 -o clockwork/PolyBus.dll PolyBus.c -lcjson -lpthread -ldl
 */
#define _GNU_SOURCE
#include <cjson/cJSON.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* Result codes, as the managed PolyBusDllResult enum numbers them. */
enum { OK = 0, FAIL = 1, TOO_SMALL = 2, BAD_ARG = 3, NOT_FOUND = 4, NOT_SUPPORTED = 5 };
#define DEFAULT_VERSION "1.0.0-standin"
#define CALLCONTROL "/extension/legacyhost/callcontrol/"

typedef void (*notify_cb)(const char *json);
typedef struct note { struct note *next; char *text; } note;

static struct {
    int up, stop, csr_count;
    pthread_t worker;
    cJSON *root, *devices;   /* the loaded data file; devices are changed in place */
    char *primary;           /* deviceId of the call-control primary device ("" = none) */
    char *exclude;           /* "|libA|libB|": devices whose data.deviceLib is listed stay hidden */
    char data_path[PATH_MAX], control_path[PATH_MAX], actions_path[PATH_MAX];
    note *head, *tail;       /* notifications waiting for the worker thread */
} S;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;                  /* guards S, have_cb, log_* */
static pthread_mutex_t cb_mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;  /* guards cb; held while calling it */
static pthread_cond_t cv;
static pthread_once_t cv_once = PTHREAD_ONCE_INIT;
static notify_cb cb;
static int have_cb;   /* whether cb is set, as the worker sees it */
static int log_level = 2;
static char log_path[512];
#define LOCKED(...) do { pthread_mutex_lock(&mu); __VA_ARGS__; pthread_mutex_unlock(&mu); } while (0)

/* ---------- small helpers ---------- */

static cJSON *item(const cJSON *o, const char *k) { return cJSON_GetObjectItemCaseSensitive(o, k); }
static const char *str(const cJSON *o, const char *k) {
    const cJSON *v = item(o, k);
    return cJSON_IsString(v) ? v->valuestring : "";
}
static void put(cJSON *o, const char *k, cJSON *v) {   /* o.k = v, taking v */
    if (item(o, k)) cJSON_ReplaceItemInObjectCaseSensitive(o, k, v);
    else cJSON_AddItemToObject(o, k, v);
}
static cJSON *find_named(const cJSON *arr, const char *name, int nocase) {
    cJSON *e;
    cJSON_ArrayForEach(e, arr)
        if (!(nocase ? strcasecmp : strcmp)(str(e, "name"), name)) return e;
    return NULL;
}
static char *print(const cJSON *v) { return v ? cJSON_PrintUnformatted(v) : strdup("null"); }
static cJSON *lenient(const char *t) {   /* JSON if it parses, else the text as a JSON string */
    cJSON *v = cJSON_ParseWithOpts(t, NULL, 1);
    return v ? v : cJSON_CreateString(t);
}
static char *slurp(FILE *f) {
    size_t cap = 4096, len = 0, r;
    char *b = malloc(cap);
    while ((r = fread(b + len, 1, cap - len - 1, f)) > 0)
        if ((len += r) + 1 >= cap) b = realloc(b, cap *= 2);
    b[len] = 0;
    return b;
}
static int copy_out(const char *t, char *buf, uint32_t size, uint32_t *needed) {
    size_t n = strlen(t) + 1;
    if (needed) *needed = (uint32_t)n;
    if (!buf || size < n) return TOO_SMALL;
    memcpy(buf, t, n);
    return OK;
}
/* One line in the action log: "<UTC time> <text>". */
static void act(const char *fmt, ...) {
    FILE *f = *S.actions_path ? fopen(S.actions_path, "a") : NULL;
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

/* ---------- devices ---------- */

static int excluded(const cJSON *d) {
    char pat[300];
    snprintf(pat, sizeof pat, "|%s|", str(item(d, "data"), "deviceLib"));
    return strcmp(pat, "||") && strstr(S.exclude, pat);
}
static int attached(const cJSON *d) { return d && cJSON_IsTrue(item(d, "attached")); }
static cJSON *find_dev(const char *id) {   /* a device of the file, attached or not */
    cJSON *d;
    cJSON_ArrayForEach(d, S.devices)
        if (!strcmp(str(d, "deviceId"), id) && !excluded(d)) return d;
    return NULL;
}
static cJSON *live_dev(const char *id) { cJSON *d = find_dev(id); return attached(d) ? d : NULL; }
static int can_be_primary(const cJSON *d) {
    return attached(d) && !excluded(d) && cJSON_IsTrue(item(item(d, "data"), "isAbleToBePrimaryForCallControl"));
}
static void set_primary(const char *id) { free(S.primary); S.primary = strdup(id); }
static void pick_primary(void) {
    cJSON *d;
    cJSON_ArrayForEach(d, S.devices)
        if (can_be_primary(d)) { set_primary(str(d, "deviceId")); return; }
    set_primary("");
}
/* The device as the device list and the attach/detach/update notifications show it. */
static cJSON *dev_entry(const cJSON *d) {
    cJSON *o = cJSON_CreateObject();
    cJSON_AddItemToObject(o, "deviceHandle", cJSON_Duplicate(item(d, "deviceHandle"), 1));
    cJSON_AddStringToObject(o, "deviceId", str(d, "deviceId"));
    cJSON_AddStringToObject(o, "parentDeviceId", str(d, "parentDeviceId"));
    cJSON_AddStringToObject(o, "handledBy", str(d, "handledBy"));
    cJSON_AddItemToObject(o, "data", cJSON_Duplicate(item(d, "data"), 1));
    return o;
}

/* ---------- notifications: queued here (mu held), delivered by the worker thread ---------- */

static void queue_json(cJSON *n) {   /* takes n */
    note *e = calloc(1, sizeof *e);
    e->text = cJSON_PrintUnformatted(n);
    cJSON_Delete(n);
    if (S.tail) S.tail->next = e; else S.head = e;
    S.tail = e;
    pthread_cond_signal(&cv);
}
static cJSON *new_note(const char *id, const char *event) {
    cJSON *n = cJSON_CreateObject();
    cJSON_AddStringToObject(n, "deviceId", id);
    cJSON_AddStringToObject(n, "event", event);
    return n;
}
static void queue_dev_event(const cJSON *d, const char *event) {
    cJSON *n = dev_entry(d);
    cJSON_AddStringToObject(n, "event", event);
    queue_json(n);
}
static void queue_setting_changed(const cJSON *d, const cJSON *s) {
    cJSON *n = new_note(str(d, "deviceId"), "DEVICE_SETTING_CHANGED");
    cJSON_AddItemToObject(cJSON_AddObjectToObject(n, "notification"), "setting", cJSON_Duplicate(s, 1));
    queue_json(n);
}
static void queue_call_control(const char *method, const char *text) {
    cJSON *n = new_note("", "CALL_CONTROL_EVENT");
    cJSON_AddStringToObject(n, "method", method);
    cJSON_AddStringToObject(n, "notification", text);
    queue_json(n);
}
static void queue_primary(void) {   /* notification: the JSON text {"deviceId":"<primary>"} */
    cJSON *p = cJSON_CreateObject();
    cJSON_AddStringToObject(p, "deviceId", S.primary);
    char *text = cJSON_PrintUnformatted(p);
    queue_call_control("PrimaryDeviceChanged", text);
    cJSON_free(text);
    cJSON_Delete(p);
}

/* ---------- setting values ---------- */

static int is(const char *t, const char *a, const char *b) { return !strcmp(t, a) || (b && !strcmp(t, b)); }
static const char *typed_key(const char *t) {
    return is(t, "bool", "boolean") ? "valueBool" : is(t, "int", "integer") ? "valueInt"
         : is(t, "string", NULL) ? "valueString" : is(t, "enum", NULL) ? "valueEnum"
         : is(t, "structArray", NULL) ? "valueStructArray" : NULL;
}
static const char *item_type(const cJSON *it) { return *str(it, "type") ? str(it, "type") : "string"; }
static int sync_value(cJSON *o, const char *t, const cJSON *possible);

/* The typed value of type t made from v, or NULL with err set when v does not fit. */
static cJSON *coerce(const char *t, const cJSON *v, const cJSON *possible, char *err, size_t en) {
    if (is(t, "bool", "boolean")) {
        if (cJSON_IsBool(v)) return cJSON_CreateBool(cJSON_IsTrue(v));
        if (cJSON_IsString(v) && !strcasecmp(v->valuestring, "true")) return cJSON_CreateTrue();
        if (cJSON_IsString(v) && !strcasecmp(v->valuestring, "false")) return cJSON_CreateFalse();
    } else if (is(t, "int", "integer")) {
        if (cJSON_IsNumber(v) && v->valuedouble == (double)(long long)v->valuedouble) return cJSON_CreateNumber(v->valuedouble);
        if (cJSON_IsString(v) && *v->valuestring) {
            char *e;
            errno = 0;
            long long x = strtoll(v->valuestring, &e, 10);
            if (!*e && !errno) return cJSON_CreateNumber((double)x);
        }
    } else if (is(t, "enum", NULL)) {
        if (cJSON_IsString(v)) {
            const cJSON *p;
            cJSON_ArrayForEach(p, possible)
                if (cJSON_IsString(p) && !strcmp(p->valuestring, v->valuestring)) return cJSON_CreateString(v->valuestring);
            if (cJSON_GetArraySize(possible) == 0) return cJSON_CreateString(v->valuestring);
            snprintf(err, en, "value \"%s\" is not one of the possible values", v->valuestring);
            return NULL;
        }
    } else if (is(t, "string", NULL)) {
        if (cJSON_IsString(v)) return cJSON_CreateString(v->valuestring);
        if (cJSON_IsNumber(v) || cJSON_IsBool(v)) {   /* 5 -> "5", true -> "true" */
            char *txt = cJSON_PrintUnformatted(v);
            cJSON *r = cJSON_CreateString(txt);
            cJSON_free(txt);
            return r;
        }
    } else if (is(t, "structArray", NULL)) {   /* an array of arrays of items, or its JSON text */
        cJSON *a = cJSON_IsString(v) ? cJSON_Parse(v->valuestring) : cJSON_Duplicate(v, 1), *row, *it;
        int ok = cJSON_IsArray(a);
        cJSON_ArrayForEach(row, a) {
            ok = ok && cJSON_IsArray(row);
            cJSON_ArrayForEach(it, row) ok = ok && cJSON_IsObject(it) && sync_value(it, item_type(it), NULL);
        }
        if (ok) return a;
        cJSON_Delete(a);
    } else {
        return cJSON_Duplicate(v, 1);   /* "binary" and other item types: kept as given */
    }
    snprintf(err, en, "value does not fit setting type \"%s\"", t);
    return NULL;
}
/* Stores a typed value in the typed field and in "value" (for structArray "value" is its JSON text). */
static void store(cJSON *o, const char *t, cJSON *typed) {
    const char *k = typed_key(t);
    if (!k) { put(o, "value", typed); return; }
    char *txt = strcmp(k, "valueStructArray") ? NULL : cJSON_PrintUnformatted(typed);
    put(o, "value", txt ? cJSON_CreateString(txt) : cJSON_Duplicate(typed, 1));
    cJSON_free(txt);
    put(o, k, typed);
}
/* Makes "value" and the typed field agree ("value" wins); 0 when the value does not fit. */
static int sync_value(cJSON *o, const char *t, const cJSON *possible) {
    const char *k = typed_key(t);
    char err[200];
    cJSON *v = item(o, "value"), *typed;
    if (!v || cJSON_IsNull(v)) v = k ? item(o, k) : NULL;
    if (!v) return 1;
    if (!(typed = coerce(t, v, possible, err, sizeof err))) return 0;
    store(o, t, typed);
    return 1;
}
/* Changes setting s to v; a compound setting merges the items of comp (or of v) by name. */
static int change(cJSON *s, const cJSON *v, const cJSON *comp, char *err, size_t en) {
    const cJSON *m = item(s, "meta"), *in;
    const char *t = str(m, "type");
    cJSON *typed;
    if (strcmp(t, "compound")) {
        if (!v || cJSON_IsNull(v)) { snprintf(err, en, "no value given"); return 0; }
        if (!(typed = coerce(t, v, item(m, "possibleValues"), err, en))) return 0;
        store(s, t, typed);
        return 1;
    }
    if (!cJSON_IsArray(comp)) comp = v;
    if (!cJSON_IsArray(comp)) { snprintf(err, en, "compound setting needs valueCompound"); return 0; }
    cJSON *items = cJSON_IsArray(item(s, "valueCompound")) ? cJSON_Duplicate(item(s, "valueCompound"), 1) : cJSON_CreateArray();
    cJSON_ArrayForEach(in, comp) {
        const char *name = str(in, "name");
        cJSON *cur = find_named(items, name, 0);
        const char *it = item_type(cur ? cur : in);
        const cJSON *iv = item(in, "value");
        char e2[200];
        if ((!iv || cJSON_IsNull(iv)) && typed_key(it)) iv = item(in, typed_key(it));
        if (!iv || cJSON_IsNull(iv)) continue;
        if (!(typed = coerce(it, iv, NULL, e2, sizeof e2))) {
            snprintf(err, en, "item \"%s\": %s", name, e2);
            cJSON_Delete(items);
            return 0;
        }
        if (!cur) {
            cJSON_AddItemToArray(items, cur = cJSON_CreateObject());
            cJSON_AddStringToObject(cur, "name", name);
            cJSON_AddStringToObject(cur, "type", it);
        }
        store(cur, it, typed);
    }
    put(s, "valueCompound", items);
    return 1;
}
/* What the device does by itself after a setting was written: a new CSR after "CSR Info Provision". */
static void after_set(cJSON *d, const cJSON *s) {
    if (!strcmp(str(s, "name"), "System Log")) {
        /* The device writes its log to the path it was given. */
        FILE *f = fopen(str(s, "value"), "w");
        if (f) fprintf(f, "stand-in log of %s\n", str(d, "deviceId")), fclose(f);
        act("log %s %s%s", str(d, "deviceId"), str(s, "value"), f ? "" : " FAILED: cannot write");
        return;
    }
    cJSON *csr = find_named(item(d, "settings"), "CSR File Provision", 0);
    if (strcmp(str(s, "name"), "CSR Info Provision") || !csr) return;
    char *info = print(item(s, "valueCompound")), txt[4096];
    snprintf(txt, sizeof txt, "-----BEGIN CERTIFICATE REQUEST-----\nstand-in CSR %d for %s: %.3000s\n-----END CERTIFICATE REQUEST-----\n",
             ++S.csr_count, str(d, "deviceId"), info);
    free(info);
    store(csr, "string", cJSON_CreateString(txt));
    queue_setting_changed(d, csr);
}

/* ---------- loading the data file ---------- */

static void norm_setting(const char *dev, cJSON *s) {
    cJSON *m = item(s, "meta"), *it;
    if (!cJSON_IsObject(m)) put(s, "meta", m = cJSON_CreateObject());
    if (!*str(m, "type")) put(m, "type", cJSON_CreateString("string"));
    if (!item(m, "enabled")) cJSON_AddTrueToObject(m, "enabled");
    if (!item(m, "visible")) cJSON_AddTrueToObject(m, "visible");
    if (!item(m, "readOnly")) cJSON_AddFalseToObject(m, "readOnly");
    const char *t = str(m, "type");
    if (!strcmp(t, "enum") && !cJSON_IsArray(item(m, "possibleValues"))) put(m, "possibleValues", cJSON_CreateArray());
    if (strcmp(t, "compound")) {
        if (!sync_value(s, t, item(m, "possibleValues")))
            fprintf(stderr, "PolyBus stand-in: %s / %s: value does not fit type %s\n", dev, str(s, "name"), t);
        return;
    }
    cJSON_DeleteItemFromObjectCaseSensitive(s, "value");
    cJSON_ArrayForEach(it, item(s, "valueCompound"))
        if (!sync_value(it, item_type(it), NULL))
            fprintf(stderr, "PolyBus stand-in: %s / %s / %s: value does not fit its type\n", dev, str(s, "name"), str(it, "name"));
}
static void norm_device(cJSON *d, int index) {
    static const char *const text_keys[] = { "deviceId", "parentDeviceId", "handledBy" };
    cJSON *s, *data = item(d, "data");
    if (!cJSON_IsNumber(item(d, "deviceHandle"))) put(d, "deviceHandle", cJSON_CreateNumber(index + 1));
    for (int i = 0; i < 3; i++)
        if (!cJSON_IsString(item(d, text_keys[i]))) put(d, text_keys[i], cJSON_CreateString(""));
    if (!*str(d, "deviceId")) fprintf(stderr, "PolyBus stand-in: device %d has no deviceId\n", index);
    if (!cJSON_IsObject(data)) put(d, "data", data = cJSON_CreateObject());
    if (!cJSON_IsObject(item(data, "additionalHeadsetState")))   /* the managed side needs it */
        put(data, "additionalHeadsetState", cJSON_Parse("{\"headsetPid\":\"0\",\"isLanguageChangeForbidden\":false}"));
    if (!cJSON_IsArray(item(d, "generic"))) put(d, "generic", cJSON_CreateArray());
    if (!cJSON_IsArray(item(d, "settings"))) put(d, "settings", cJSON_CreateArray());
    cJSON_ArrayForEach(s, item(d, "settings")) norm_setting(str(d, "deviceId"), s);
}
static int load(void) {
    FILE *f = fopen(S.data_path, "rb");
    if (!f) { fprintf(stderr, "PolyBus stand-in: cannot open data file %s: %s\n", S.data_path, strerror(errno)); return FAIL; }
    char *text = slurp(f);
    fclose(f);
    if (!cJSON_IsObject(S.root = cJSON_Parse(text)))   /* the error pointer points into text */
        fprintf(stderr, "PolyBus stand-in: %s is not a JSON object (error near: \"%.40s\")\n", S.data_path,
                cJSON_GetErrorPtr() ? cJSON_GetErrorPtr() : "");
    free(text);
    if (!cJSON_IsObject(S.root)) return FAIL;
    if (!cJSON_IsArray(S.devices = item(S.root, "devices"))) put(S.root, "devices", S.devices = cJSON_CreateArray());
    int i = 0;
    cJSON *d;
    cJSON_ArrayForEach(d, S.devices) norm_device(d, i++);
    log_level = cJSON_IsNumber(item(S.root, "logLevel")) ? item(S.root, "logLevel")->valueint : 2;
    snprintf(log_path, sizeof log_path, "%s", str(S.root, "logPath"));
    if (*str(S.root, "primaryDeviceId")) set_primary(str(S.root, "primaryDeviceId"));
    else pick_primary();
    return OK;
}

/* ---------- requests ---------- */

static char *respond(int ok, const char *err, cJSON *reply) {
    cJSON *r = cJSON_CreateObject();
    char msg[400];
    snprintf(msg, sizeof msg, ok ? "%s" : "Request Failed: %s", err);
    cJSON_AddBoolToObject(r, "successful", ok);
    cJSON_AddStringToObject(r, "errorMessage", msg);
    cJSON_AddItemToObject(r, "reply", reply ? reply : cJSON_CreateNull());
    char *t = cJSON_PrintUnformatted(r);
    cJSON_Delete(r);
    return t;
}
static const char *version(void) { return *str(S.root, "libraryVersion") ? str(S.root, "libraryVersion") : DEFAULT_VERSION; }

static char *set_setting(cJSON *d, const cJSON *p) {
    const char *id = str(d, "deviceId"), *name = str(p, "name");
    cJSON *s = find_named(item(d, "settings"), name, 0);
    const cJSON *v = item(p, "value"), *comp = item(p, "valueCompound");
    char err[300] = "", *shown = print(cJSON_IsArray(comp) ? comp : v);
    if (!s) snprintf(err, sizeof err, "unknown setting \"%s\"", name);
    else if (cJSON_IsTrue(item(item(s, "meta"), "readOnly"))) snprintf(err, sizeof err, "setting \"%s\" is read-only", name);
    else if (!change(s, v, comp, err, sizeof err) && !*err) snprintf(err, sizeof err, "invalid value");
    act("set %s %s = %.200s%s%s", id, name, shown, *err ? " FAILED: " : "", err);
    free(shown);
    if (*err) return respond(0, err, NULL);
    if (cJSON_IsBool(item(p, "autoMode"))) put(s, "autoMode", cJSON_CreateBool(cJSON_IsTrue(item(p, "autoMode"))));
    queue_setting_changed(d, s);
    after_set(d, s);
    return respond(1, "", cJSON_Duplicate(s, 1));
}
static char *call_control(const char *op, const cJSON *req) {
    if (!strcmp(op, "GetPrimaryDevice")) { queue_primary(); return respond(1, "", NULL); }
    if (!strcmp(op, "SetPrimaryDevice")) {
        const char *id = str(item(req, "payload"), "deviceId");
        int found = live_dev(id) != NULL;
        act("primary %s%s", id, found ? "" : " FAILED: device not found");
        if (!found) return respond(0, "device not found", NULL);
        set_primary(id);
        queue_primary();
        return respond(1, "", NULL);
    }
    if (!strcmp(op, "SetAERSSettings")) {
        char *t = print(item(req, "aersSetting"));
        act("aers %s", t);
        free(t);
        return respond(1, "", NULL);
    }
    return respond(0, "unsupported call control request", NULL);
}
static char *route(const cJSON *req) {
    const char *method = str(req, "method"), *res = str(req, "resourceId"), *id = str(req, "deviceId");
    const cJSON *params = item(req, "params");
    cJSON *d, *s, *r;
    char err[300];
    if (!strcasecmp(method, "LIST") && !strcmp(res, "driver")) {
        cJSON_AddStringToObject(s = cJSON_CreateObject(), "libraryVersion", version());
        cJSON_AddItemToArray(r = cJSON_CreateArray(), s);
        return respond(1, "", r);
    }
    if (!strncmp(res, CALLCONTROL, strlen(CALLCONTROL))) return call_control(res + strlen(CALLCONTROL), req);
    if (!(d = live_dev(id))) return respond(0, "device not found", NULL);
    if (!strcasecmp(method, "LIST") && !strcmp(res, "/device/settings")) {
        int values = cJSON_IsTrue(item(params, "getValues"));
        cJSON *list = cJSON_AddArrayToObject(r = cJSON_CreateObject(), "settings"), *e;
        cJSON_ArrayForEach(s, item(d, "settings")) {
            cJSON_AddItemToArray(list, e = values ? cJSON_Duplicate(s, 1) : cJSON_CreateObject());
            if (values) continue;
            cJSON_AddStringToObject(e, "name", str(s, "name"));
            cJSON_AddItemToObject(e, "meta", cJSON_Duplicate(item(s, "meta"), 1));
        }
        return respond(1, "", r);
    }
    if (!strcasecmp(method, "LIST") && !strcmp(res, "/device/generic")) {
        cJSON_AddItemToObject(r = cJSON_CreateObject(), "genericSettings", cJSON_Duplicate(item(d, "generic"), 1));
        return respond(1, "", r);
    }
    if (!strcasecmp(method, "GET") && !strcmp(res, "/device/settings")) {
        if ((s = find_named(item(d, "settings"), str(params, "name"), 0))) return respond(1, "", cJSON_Duplicate(s, 1));
        snprintf(err, sizeof err, "unknown setting \"%s\"", str(params, "name"));
        return respond(0, err, NULL);
    }
    if (!strcasecmp(method, "SET") && !strcmp(res, "/device/settings")) return set_setting(d, params);
    if (!strcasecmp(method, "POST") && !strncmp(res, "/device/control/", 16)) {
        const char *op = res + 16;
        if (strcmp(op, "restart") && strcmp(op, "reset") && strcmp(op, "prepareForDfu") && strcmp(op, "releaseFromDfu"))
            return respond(0, "unsupported control request", NULL);
        act("%s %s", op, id);
        return respond(1, "", NULL);
    }
    return respond(0, "unsupported request", NULL);
}

/* ---------- the control file ---------- */

static char *word(char **p) {   /* the next space-separated word; *p moves past it */
    char *s = *p + strspn(*p, " \t"), *e = s + strcspn(s, " \t");
    if (*e) *e++ = 0;
    *p = e + strspn(e, " \t");
    return s;
}
static void control_line(char *line) {
    char *end = line + strlen(line), err[300] = "", pad[40];
    while (end > line && strchr(" \t\r", end[-1])) *--end = 0;
    line += strspn(line, " \t");
    if (!*line || *line == '#') return;
    act("control: %s", line);
    char *rest = line, *cmd = word(&rest);
    if (!strcmp(cmd, "callcontrol")) {
        char *method = word(&rest);
        if (*method) queue_call_control(method, *rest ? rest : "{}");
        else act("control error: callcontrol needs <method> <json text>");
        return;
    }
    snprintf(pad, sizeof pad, " %s ", cmd);
    if (!strstr(" attach detach update setting system ", pad)) { act("control error: unknown command \"%s\"", cmd); return; }
    char *id = word(&rest);
    cJSON *d = find_dev(id), *v;
    if (!d) { act("control error: unknown device \"%s\"", id); return; }
    if (!strcmp(cmd, "attach") || !strcmp(cmd, "detach")) {
        int on = !strcmp(cmd, "attach");
        if (attached(d) == on) { act("control: %s is already %sed", id, cmd); return; }
        put(d, "attached", cJSON_CreateBool(on));
        /* A detached device is reported offline, an attached one present. */
        put(item(d, "data"), "deviceState", cJSON_CreateString(on ? "Present" : "Offline"));
        queue_dev_event(d, on ? "DEVICE_ATTACHED" : "DEVICE_DETACHED");
        if (on ? !*S.primary && can_be_primary(d) : !strcmp(S.primary, id)) {   /* the primary device changes */
            if (on) set_primary(id); else pick_primary();
            queue_primary();
        }
    } else if (!strcmp(cmd, "update")) {
        char *key = word(&rest);
        if (!*key) { act("control error: update needs <deviceId> <key> <json value>"); return; }
        put(item(d, "data"), key, lenient(rest));
        if (attached(d)) queue_dev_event(d, "DEVICE_UPDATED");
    } else if (!strcmp(cmd, "setting")) {
        char *eq = strchr(rest, '='), *ne = eq;
        if (!eq) { act("control error: setting needs <deviceId> <name> = <json value>"); return; }
        for (*eq = 0; ne > rest && strchr(" \t", ne[-1]); ) *--ne = 0;
        cJSON *s = find_named(item(d, "settings"), rest, 1);
        if (!s) { act("control error: %s has no setting \"%s\"", id, rest); return; }
        v = lenient(eq + 1 + strspn(eq + 1, " \t"));   /* device side: read-only settings change too */
        if (!change(s, v, NULL, err, sizeof err)) act("control error: %s", *err ? err : "invalid value");
        else if (attached(d)) queue_setting_changed(d, s);
        cJSON_Delete(v);
    } else {   /* system */
        if (!cJSON_IsObject(v = cJSON_ParseWithOpts(rest, NULL, 1))) { cJSON_Delete(v); act("control error: system needs a JSON object"); return; }
        cJSON *n = new_note(id, "DEVICE_SYSTEM_EVENT"), *no = cJSON_AddObjectToObject(n, "notification");
        cJSON_AddStringToObject(no, "type", "device_status_change");
        cJSON_AddItemToObject(cJSON_AddObjectToObject(no, "event"), "eventData", v);
        queue_json(n);
    }
}
static void poll_control(void) {   /* mu held */
    struct stat st;
    FILE *f;
    if (stat(S.control_path, &st) || st.st_size == 0 || !(f = fopen(S.control_path, "r+"))) return;
    char *text = slurp(f), *save = NULL, *line;
    if (ftruncate(fileno(f), 0)) act("control error: cannot empty %s", S.control_path);
    fclose(f);
    for (line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) control_line(line);
    free(text);
}

/* ---------- the worker thread ---------- */

static void deliver(void) {
    for (;;) {
        note *e = NULL;
        pthread_mutex_lock(&cb_mu);
        if (cb) {
            pthread_mutex_lock(&mu);
            if ((e = S.head) && !(S.head = e->next)) S.tail = NULL;
            pthread_mutex_unlock(&mu);
            if (e) cb(e->text);
        }
        pthread_mutex_unlock(&cb_mu);
        if (!e) return;
        free(e->text);
        free(e);
    }
}
static void *work(void *arg) {
    (void)arg;
    pthread_mutex_lock(&mu);
    while (!S.stop) {
        poll_control();
        pthread_mutex_unlock(&mu);
        deliver();
        pthread_mutex_lock(&mu);
        if (S.stop || (S.head && have_cb)) continue;
        struct timespec ts;
        clock_gettime(CLOCK_MONOTONIC, &ts);
        if ((ts.tv_nsec += 100000000) >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&cv, &mu, &ts);
    }
    pthread_mutex_unlock(&mu);
    return NULL;
}
static void init_cv(void) {
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &a);
    pthread_condattr_destroy(&a);
}
static void path_from(char *out, const char *env, const char *beside, const char *name) {   /* $env, else dir(beside)/name */
    const char *e = getenv(env), *slash = strrchr(beside, '/');
    if (e && *e) snprintf(out, PATH_MAX, "%s", e);
    else if (slash) snprintf(out, PATH_MAX, "%.*s/%s", (int)(slash - beside), beside, name);
    else snprintf(out, PATH_MAX, "%s", name);
}
static void set_paths(void) {
    Dl_info di;
    char so[PATH_MAX] = "";   /* this library's own file */
    if (dladdr((void *)set_paths, &di) && di.dli_fname && !realpath(di.dli_fname, so)) snprintf(so, sizeof so, "%s", di.dli_fname);
    path_from(S.data_path, "POLYBUS_DATA_FILE", so, "PolyBus.devices.json");
    path_from(S.control_path, "POLYBUS_CONTROL_FILE", S.data_path, "PolyBus.control");
    path_from(S.actions_path, "POLYBUS_ACTIONS_FILE", S.control_path, "PolyBus.actions.log");
}
static void free_state(void) {
    cJSON_Delete(S.root);
    for (note *e = S.head, *n; e; e = n) { n = e->next; free(e->text); free(e); }
    free(S.primary);
    free(S.exclude);
    memset(&S, 0, sizeof S);
}

/* ---------- exports ---------- */

int poly_cleanup_context(intptr_t ctx);

int poly_initialize_context_ex2(intptr_t *ctx, uint32_t flags, const char *exclude) {
    if (!ctx) return BAD_ARG;
    pthread_once(&cv_once, init_cv);
    if (S.up && poly_cleanup_context((intptr_t)&S) != OK) return FAIL;   /* each init starts afresh */
    pthread_mutex_lock(&mu);
    free_state();
    set_paths();
    if (asprintf(&S.exclude, "|%s|", exclude ? exclude : "") < 0) S.exclude = NULL;
    int rc = !S.exclude ? FAIL : load();
    if (rc == OK && pthread_create(&S.worker, NULL, work, NULL)) rc = FAIL;
    if (rc != OK) { free_state(); pthread_mutex_unlock(&mu); return rc; }
    S.up = 1;
    FILE *cf = fopen(S.control_path, "a");   /* so that a person finds the control file */
    if (cf) fclose(cf);
    act("init: flags %u, exclude \"%s\", %d device(s) from %s, control file %s", flags, exclude ? exclude : "",
        cJSON_GetArraySize(S.devices), S.data_path, S.control_path);
    pthread_mutex_unlock(&mu);
    *ctx = (intptr_t)&S;
    return OK;
}

int poly_cleanup_context(intptr_t ctx) {
    pthread_mutex_lock(&mu);
    int rc = !S.up || S.stop ? OK : ctx != (intptr_t)&S ? BAD_ARG : pthread_equal(pthread_self(), S.worker) ? FAIL : -1;
    if (rc != -1) { pthread_mutex_unlock(&mu); return rc; }
    S.stop = 1;
    pthread_cond_signal(&cv);
    pthread_t t = S.worker;
    pthread_mutex_unlock(&mu);
    pthread_join(t, NULL);
    pthread_mutex_lock(&cb_mu);
    cb = NULL;
    pthread_mutex_unlock(&cb_mu);
    LOCKED(have_cb = 0, act("cleanup"), free_state());
    return OK;
}

int poly_get_version(uint32_t size, char *buf) {
    int rc;
    LOCKED(rc = copy_out(S.up ? version() : DEFAULT_VERSION, buf, size, NULL));
    return rc;
}

int poly_bus_get_devices(char *buf, uint32_t size, uint32_t *needed, int flags) {
    (void)flags;
    pthread_mutex_lock(&mu);
    if (!S.up) { pthread_mutex_unlock(&mu); return FAIL; }
    cJSON *o = cJSON_CreateObject(), *list = cJSON_AddArrayToObject(o, "list"), *d;
    cJSON_ArrayForEach(d, S.devices)
        if (attached(d) && !excluded(d)) cJSON_AddItemToArray(list, dev_entry(d));
    pthread_mutex_unlock(&mu);
    char *t = cJSON_PrintUnformatted(o);
    int rc = copy_out(t, buf, size, needed);
    cJSON_free(t);
    cJSON_Delete(o);
    return rc;
}

static int set_callback(notify_cb f, int only_if) {   /* only_if: clear only when f is the current one */
    pthread_once(&cv_once, init_cv);
    pthread_mutex_lock(&cb_mu);
    int rc = only_if && f && f != cb ? NOT_FOUND : OK;
    if (rc == OK) cb = only_if ? NULL : f;
    int now = cb != NULL;
    pthread_mutex_unlock(&cb_mu);
    LOCKED(have_cb = now, pthread_cond_signal(&cv));   /* delivers what waited for a callback */
    return rc;
}
int poly_bus_register_notification_callback(notify_cb f) { return f ? set_callback(f, 0) : BAD_ARG; }
int poly_bus_unregister_notification_callback(notify_cb f) { return set_callback(f, 1); }

int poly_bus_request(const char *json, intptr_t *handle) {
    if (!json || !handle) return BAD_ARG;
    *handle = 0;
    cJSON *req = cJSON_ParseWithOpts(json, NULL, 1);
    if (!cJSON_IsObject(req)) { cJSON_Delete(req); return BAD_ARG; }
    char *t;
    LOCKED(t = S.up ? route(req) : NULL);
    cJSON_Delete(req);
    *handle = (intptr_t)t;   /* the handle is the response text itself */
    return t ? OK : FAIL;
}
const char *poly_bus_get_utf8(intptr_t handle) { return (const char *)handle; }
int poly_bus_free(intptr_t handle) { cJSON_free((void *)handle); return OK; }

int poly_dfu_get_detailed_version(intptr_t ctx, int device_handle, uint32_t size, char *buf, uint32_t *needed) {
    pthread_mutex_lock(&mu);
    int rc = !S.up ? FAIL : ctx != (intptr_t)&S ? BAD_ARG : NOT_FOUND;
    cJSON *d;
    if (rc == NOT_FOUND)
        cJSON_ArrayForEach(d, S.devices) {
            const cJSON *h = item(d, "deviceHandle");
            if (!attached(d) || excluded(d) || !cJSON_IsNumber(h) || h->valueint != device_handle) continue;
            const cJSON *v = item(find_named(item(d, "generic"), "firmwareVersionsList", 0), "value");
            char *t = cJSON_IsString(v) ? strdup(v->valuestring) : cJSON_IsObject(v) ? print(v) : strdup("{}");
            rc = copy_out(t, buf, size, needed);
            free(t);
            break;
        }
    pthread_mutex_unlock(&mu);
    return rc;
}

/* The log level and path are only kept in memory (and noted in the action log). */
int get_logging_level(int *level) {
    if (!level) return BAD_ARG;
    LOCKED(*level = log_level);
    return OK;
}
int set_logging_level(int *level) {
    if (!level) return BAD_ARG;
    LOCKED(act("log level %d", log_level = *level));
    return OK;
}
int get_log_output_path(char *buf) {   /* the caller's buffer holds 512 bytes */
    if (!buf) return BAD_ARG;
    LOCKED(snprintf(buf, sizeof log_path, "%s", log_path));
    return OK;
}
int set_log_output_path(const char *path) {
    if (!path) return BAD_ARG;
    LOCKED(snprintf(log_path, sizeof log_path, "%s", path), act("log path %s", log_path));
    return OK;
}
