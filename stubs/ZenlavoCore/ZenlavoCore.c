/*
 * Stand-in for the native core ZenlavoCore.dll (the real one can't be had here). It is no
 * encryption or sync engine: it exports the tres_* functions of QualeDex/Facade.cs with the same
 * struct layouts (strings as UTF-16) and keeps real state, so the program's managed facade runs
 * on it. Built for POSIX systems (Mono loads it as libZenlavoCore.so), and on Windows with MinGW's
 * gcc as ZenlavoCore.dll.
 *
 * The "server" (accounts, groups, members, invitations, stored files) lives in one folder,
 * <profiles>/.server/, shared by every profile of the machine. A profile folder holds the signed-in
 * user's mounts and additional data; the local profile folder its own additional data.
 * Registration writes the verification code to <profile>/verification-code.txt.
 */
#define _CRT_RAND_S
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#ifdef _WIN32
#include <direct.h>
#define EXPORT __declspec(dllexport)
#define mkdir(path, mode) _mkdir(path)
#define strcasecmp _stricmp
static ssize_t getline(char **line, size_t *cap, FILE *f)
{
    size_t n = 0;
    int c;
    while ((c = fgetc(f)) != EOF) {
        if (n + 2 > *cap) { *cap = *cap ? *cap * 2 : 256; *line = realloc(*line, *cap); }
        (*line)[n++] = (char)c;
        if (c == '\n') break;
    }
    if (!n) return -1;
    (*line)[n] = 0;
    return (ssize_t)n;
}
#else
#define EXPORT __attribute__((visibility("default")))
#endif

/* ---- structs of QualeDex/FacadeStructs.cs ---- */
typedef struct { uint32_t length; uint16_t *data; } tres_wstring_t;
typedef struct { uint32_t count; void *itemsArray; } tres_array_t;
typedef struct { uint32_t length; uint16_t *data; } tres_passwordstring_t;
typedef struct { uint32_t length; uint8_t *message; } tres_bytearray_t;
typedef struct { tres_wstring_t email; tres_wstring_t name; } tres_user_t;
typedef struct { tres_wstring_t email; uint32_t permission; } tres_user_permission_t;
typedef struct { tres_wstring_t email; uint32_t permission; int32_t isPending; } tres_user_with_permission_t;
typedef struct { uint32_t type; tres_wstring_t id; } tres_changed_item_t;
typedef struct {
    uint32_t groupId; tres_wstring_t groupName, groupUri, cloudName, localPath;
    tres_array_t permissions; uint32_t tresorState, localState;
} tres_group_t;
typedef struct { int32_t networkErrorHappened; } tres_message_errors_t;
typedef struct {
    tres_wstring_t cloudName, groupName, groupUri; tres_bytearray_t inviterCert;
    tres_wstring_t inviterEmail, inviterName; uint32_t pendingState; int32_t isPasswordProtected;
    uint32_t numberOfUsers, permission; uint64_t sizeInBytes; tres_bytearray_t handshakeSerial;
} tres_share_request_t;
typedef struct { uint32_t type; tres_wstring_t data; } tres_cloud_auth_method_t;
typedef struct {
    tres_wstring_t cloudName, userName; uint64_t usedBytes, maxBytes; float percentUsed;
    tres_array_t authMethods;
} tres_cloud_t;
typedef struct {
    uint64_t uploadedFilesCountWoConflict, uploadedBytesWoConflict, etagConflictCountBeforeUpload,
        etagConflictCountAfterUpload, etagConflictedBytes, downloadedFilesCount, downloadedBytes,
        createdFilesCount, createdTresorsCount, networkErrorCount, overloadedErrorCount,
        getChangesCount, googleAPICallCount;
    int64_t startTime, endTime;
} tres_cloud_perf_stat_t;

typedef void (*cb_file_status)(tres_wstring_t, uint32_t, uint32_t, tres_wstring_t, float, tres_wstring_t, int32_t, int32_t);
typedef void (*cb_item_changed)(tres_changed_item_t);
typedef void (*cb_local_state)(tres_wstring_t, uint32_t);
typedef void (*cb_version)(uint32_t);

/* ---- numbers of the Zenlavo.Facade enums ---- */
enum { CORE_ERROR, CORE_INITED, CORE_ALREADY_INITED, CORE_DISPOSED, CORE_ALREADY_DISPOSED };
enum { US_UNKNOWN, US_READY, US_VERIFIED, US_UNVERIFIED, US_DELETED, US_NETWORK, US_FORMAT,
       US_INVALID_PASSWORD, US_INVALID_MASTERKEY, US_INVALID_CLOUD };
enum { LS_NONE, LS_UNMOUNTED, LS_MOUNTING, LS_MOUNTED, LS_CHECKING, LS_PULLING, LS_PUSHING };
enum { RS_LOADED = 5, RS_FIRED_OR_DELETED = 7 };
enum { ROLE_OWNER = 4 };

#define MAXS 1024
#define MAX_ACCOUNTS 256
#define MAX_GROUPS 256
#define MAX_MEMBERS 64
#define MAX_ITEMS 256

typedef struct { char key[MAXS]; unsigned char *data; size_t len; } item_t;
typedef struct { item_t items[MAX_ITEMS]; int count; } store_t;

typedef struct {
    char email[MAXS], first[MAXS], last[MAXS], password[MAXS], code[16], masterkey[65];
    int verified, deleted;
} account_t;
/* fired: removed by a manager, or the group deleted; kept until the member leaves. */
typedef struct { char email[MAXS]; uint32_t perm; int pending, fired; char serial[33]; char password[MAXS]; } member_t;
typedef struct {
    uint32_t id; char uri[MAXS], name[MAXS], cloud[MAXS]; int deleted;
    member_t members[MAX_MEMBERS]; int nmembers;
} group_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int inited, key_ready;
static char profiles_dir[MAXS], server_dir[MAXS], lp_dir[MAXS];
static account_t accounts[MAX_ACCOUNTS]; static int naccounts;
static group_t groups[MAX_GROUPS]; static int ngroups; static uint32_t next_group_id = 1;
static account_t *session;            /* signed in or registering */
static int session_loaded;            /* profile loaded (Ready) */
static char session_profile[MAXS];
static store_t rp_data, lp_data, mounts, hints;  /* mounts: key = group uri, data = local path */
static tres_cloud_perf_stat_t perf;
static cb_file_status on_file_status; static cb_item_changed on_item_changed;
static cb_local_state on_local_state; static cb_version on_version;
static uint64_t changes_seen;         /* bumped on every server change, for handle_messages */

/* ---- strings ---- */
static char *w2u(const uint16_t *w, uint32_t n)
{
    if (!w) return NULL;
    char *s = malloc(n * 3 + 1), *p = s;
    for (uint32_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}
static char *ws(tres_wstring_t s) { return w2u(s.data, s.length); }
static char *ps(tres_passwordstring_t s) { return w2u(s.data, s.length); }

static tres_wstring_t u2w(const char *s)
{
    tres_wstring_t r = { 0, NULL };
    if (!s) return r;
    size_t n = strlen(s);
    r.data = malloc((n + 1) * 2);
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 15) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 31) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; r.data[r.length++] = 0xD800 + (c >> 10); r.data[r.length++] = 0xDC00 + (c & 0x3FF); }
        else r.data[r.length++] = (uint16_t)c;
    }
    r.data[r.length] = 0;
    return r;
}

static tres_bytearray_t bytes(const void *data, size_t len)
{
    tres_bytearray_t r = { (uint32_t)len, malloc(len ? len : 1) };
    if (len) memcpy(r.message, data, len);
    return r;
}

static void copy(char *dst, const char *src) { snprintf(dst, MAXS, "%s", src ? src : ""); }

static void hex_enc(const unsigned char *d, size_t n, char *out)
{
    static const char *h = "0123456789abcdef";
    for (size_t i = 0; i < n; i++) { out[2 * i] = h[d[i] >> 4]; out[2 * i + 1] = h[d[i] & 15]; }
    out[2 * n] = 0;
}
static size_t hex_dec(const char *s, unsigned char *out)
{
    size_t n = strlen(s) / 2;
    for (size_t i = 0; i < n; i++) { unsigned v; sscanf(s + 2 * i, "%2x", &v); out[i] = (unsigned char)v; }
    return n;
}
static void random_hex(char *out, int nbytes)
{
    unsigned char b[32];
#ifdef _WIN32
    for (int i = 0; i < nbytes; i++) { unsigned int v; rand_s(&v); b[i] = (unsigned char)v; }
#else
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(b, 1, nbytes, f) != (size_t)nbytes) for (int i = 0; i < nbytes; i++) b[i] = rand();
    if (f) fclose(f);
#endif
    hex_enc(b, nbytes, out);
}

/* ---- paths: the program hands Windows paths; here '\' becomes '/', and no trailing '/' ---- */
static void norm_path(char *p)
{
    char *w = p;
    for (char *r = p; *r; r++) {
        char c = *r == '\\' ? '/' : *r;
        if (c == '/' && w > p && w[-1] == '/') continue;
        *w++ = c;
    }
    while (w > p + 1 && w[-1] == '/') w--;
    *w = 0;
}
static void mkdirs(const char *path)
{
    char tmp[MAXS];
    copy(tmp, path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0755); *p = '/'; }
    mkdir(tmp, 0755);
}
static void parent_dirs(const char *file)
{
    char tmp[MAXS];
    copy(tmp, file);
    char *slash = strrchr(tmp, '/');
    if (slash && slash != tmp) { *slash = 0; mkdirs(tmp); }
}

/* ---- key/value stores, saved as "hex(key) hex(data)" lines ---- */
static item_t *store_find(store_t *st, const char *key)
{
    for (int i = 0; i < st->count; i++) if (!strcmp(st->items[i].key, key)) return &st->items[i];
    return NULL;
}
static void store_set(store_t *st, const char *key, const void *data, size_t len)
{
    item_t *it = store_find(st, key);
    if (!it) { if (st->count == MAX_ITEMS) return; it = &st->items[st->count++]; copy(it->key, key); it->data = NULL; }
    free(it->data);
    it->data = malloc(len + 1); memcpy(it->data, data, len); it->data[len] = 0; it->len = len;
}
static void store_delete(store_t *st, const char *key)
{
    item_t *it = store_find(st, key);
    if (!it) return;
    free(it->data);
    *it = st->items[--st->count];
}
static void store_clear(store_t *st)
{
    for (int i = 0; i < st->count; i++) free(st->items[i].data);
    st->count = 0;
}
static void store_save(store_t *st, const char *file)
{
    parent_dirs(file);
    FILE *f = fopen(file, "w");
    if (!f) return;
    for (int i = 0; i < st->count; i++) {
        char *k = malloc(strlen(st->items[i].key) * 2 + 1), *v = malloc(st->items[i].len * 2 + 1);
        hex_enc((unsigned char *)st->items[i].key, strlen(st->items[i].key), k);
        hex_enc(st->items[i].data, st->items[i].len, v);
        fprintf(f, "%s %s\n", k, v);
        free(k); free(v);
    }
    fclose(f);
}
static void store_load(store_t *st, const char *file)
{
    store_clear(st);
    FILE *f = fopen(file, "r");
    if (!f) return;
    char *line = NULL; size_t cap = 0;
    while (getline(&line, &cap, f) > 0) {
        char *sp = strchr(line, ' ');
        if (!sp) continue;
        *sp = 0;
        char *v = sp + 1; v[strcspn(v, "\n")] = 0;
        unsigned char *key = malloc(strlen(line) / 2 + 1), *data = malloc(strlen(v) / 2 + 1);
        size_t kl = hex_dec(line, key); key[kl] = 0;
        size_t dl = hex_dec(v, data);
        store_set(st, (char *)key, data, dl);
        free(key); free(data);
    }
    free(line);
    fclose(f);
}
static const char *store_str(store_t *st, const char *key)
{
    item_t *it = store_find(st, key);
    return it ? (const char *)it->data : NULL;
}

/* ---- the server file ---- */
static void server_file(char *out) { snprintf(out, MAXS, "%s/server.db", server_dir); }

/* A text field of the server file: hex, or "-" when empty, so that every line keeps its columns. */
static const char *hexs(const char *s, char *out)
{
    hex_enc((const unsigned char *)s, strlen(s), out);
    return out[0] ? out : "-";
}
static void unhexs(const char *h, char *out)
{
    size_t n = strcmp(h, "-") ? hex_dec(h, (unsigned char *)out) : 0;
    out[n] = 0;
}

static void server_save(void)
{
    char file[MAXS], a[4][MAXS * 2];
    server_file(file);
    parent_dirs(file);
    FILE *f = fopen(file, "w");
    if (!f) return;
    for (int i = 0; i < naccounts; i++) {
        account_t *x = &accounts[i];
        fprintf(f, "A %s %s %s %s %d %s %s %d\n", hexs(x->email, a[0]), hexs(x->password, a[1]), hexs(x->first, a[2]),
                hexs(x->last, a[3]), x->verified, x->code, x->masterkey, x->deleted);
    }
    for (int i = 0; i < ngroups; i++) {
        group_t *g = &groups[i];
        fprintf(f, "G %u %s %s %s %d\n", g->id, hexs(g->uri, a[0]), hexs(g->name, a[1]), hexs(g->cloud, a[2]), g->deleted);
        for (int j = 0; j < g->nmembers; j++) {
            member_t *m = &g->members[j];
            fprintf(f, "M %s %u %d %s %s %d\n", hexs(m->email, a[0]), m->perm, m->pending, m->serial[0] ? m->serial : "-",
                    hexs(m->password, a[1]), m->fired);
        }
    }
    fclose(f);
    changes_seen++;
}

static void server_load(void)
{
    char file[MAXS], a[5][MAXS * 2];
    server_file(file);
    FILE *f = fopen(file, "r");
    char session_email[MAXS] = "";
    if (session) copy(session_email, session->email);
    naccounts = ngroups = 0;
    session = NULL;
    if (!f) return;
    char *line = NULL; size_t cap = 0;
    group_t *g = NULL;
    while (getline(&line, &cap, f) > 0) {
        if (line[0] == 'A' && naccounts < MAX_ACCOUNTS) {
            account_t *x = &accounts[naccounts++];
            memset(x, 0, sizeof *x);
            sscanf(line + 2, "%s %s %s %s %d %15s %64s %d", a[0], a[1], a[2], a[3], &x->verified, x->code, x->masterkey, &x->deleted);
            unhexs(a[0], x->email); unhexs(a[1], x->password); unhexs(a[2], x->first); unhexs(a[3], x->last);
            if (!strcmp(x->email, session_email)) session = x;
        } else if (line[0] == 'G' && ngroups < MAX_GROUPS) {
            g = &groups[ngroups++];
            memset(g, 0, sizeof *g);
            sscanf(line + 2, "%u %s %s %s %d", &g->id, a[0], a[1], a[2], &g->deleted);
            unhexs(a[0], g->uri); unhexs(a[1], g->name); unhexs(a[2], g->cloud);
            if (g->id >= next_group_id) next_group_id = g->id + 1;
        } else if (line[0] == 'M' && g && g->nmembers < MAX_MEMBERS) {
            member_t *m = &g->members[g->nmembers++];
            memset(m, 0, sizeof *m);
            sscanf(line + 2, "%s %u %d %32s %s %d", a[0], &m->perm, &m->pending, m->serial, a[1], &m->fired);
            unhexs(a[0], m->email); unhexs(a[1], m->password);
            if (!strcmp(m->serial, "-")) m->serial[0] = 0;
        }
    }
    free(line);
    fclose(f);
}

static account_t *find_account(const char *email)
{
    for (int i = 0; i < naccounts; i++) if (!strcasecmp(accounts[i].email, email)) return &accounts[i];
    return NULL;
}
/* Also a deleted group, which its former members see until they leave it. */
static group_t *find_any_group(const char *uri)
{
    if (!uri) return NULL;
    for (int i = 0; i < ngroups; i++) if (!strcmp(groups[i].uri, uri)) return &groups[i];
    return NULL;
}
static group_t *find_group(const char *uri)
{
    group_t *g = find_any_group(uri);
    return g && !g->deleted ? g : NULL;
}
static member_t *find_member(group_t *g, const char *email)
{
    if (!g || !email) return NULL;
    for (int i = 0; i < g->nmembers; i++) if (!strcasecmp(g->members[i].email, email)) return &g->members[i];
    return NULL;
}
static void remove_member(group_t *g, member_t *m) { *m = g->members[--g->nmembers]; }
/* The signed-in user's membership, also a fired one; me() is only a current one. */
static member_t *my_membership(group_t *g) { return session_loaded ? find_member(g, session->email) : NULL; }
static member_t *me(group_t *g) { member_t *m = my_membership(g); return m && !m->fired ? m : NULL; }
static int can_manage(group_t *g) { member_t *m = me(g); return m && !m->pending && m->perm >= 3; }

static void store_dir(group_t *g, char *out) { snprintf(out, MAXS, "%s/groups/%u", server_dir, g->id); }

/* ---- the signed-in profile ---- */
static void profile_file(const char *name, char *out) { snprintf(out, MAXS, "%s/%s", session_profile, name); }
static void profile_save(void)
{
    char file[MAXS];
    if (!session_profile[0]) return;
    profile_file("profile.db", file); store_save(&rp_data, file);
    profile_file("mounts.db", file); store_save(&mounts, file);
}
static void profile_load(const char *profile)
{
    char file[MAXS];
    copy(session_profile, profile);
    norm_path(session_profile);
    mkdirs(session_profile);
    profile_file("profile.db", file); store_load(&rp_data, file);
    profile_file("mounts.db", file); store_load(&mounts, file);
}

/* ---- callbacks, called with the lock released ---- */
typedef struct { int kind; char uri[MAXS]; uint32_t state; char rel[MAXS]; uint32_t action; } event_t;
static event_t events[512]; static int nevents;

static void queue_event(int kind, const char *uri, uint32_t state, const char *rel, uint32_t action)
{
    if (nevents == 512) return;
    event_t *e = &events[nevents++];
    e->kind = kind; copy(e->uri, uri); e->state = state; copy(e->rel, rel); e->action = action;
}
static void item_changed(const char *uri) { queue_event(0, uri, 0, "", 0); }
static void local_state(const char *uri, uint32_t state) { queue_event(1, uri, state, "", 0); }

static void unlock_and_fire(void)
{
    int n = nevents;
    event_t *copyev = malloc(sizeof(event_t) * (n ? n : 1));
    memcpy(copyev, events, sizeof(event_t) * n);
    nevents = 0;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++) {
        event_t *e = &copyev[i];
        tres_wstring_t uri = u2w(e->uri);
        if (e->kind == 0 && on_item_changed) { tres_changed_item_t it = { 0, uri }; on_item_changed(it); }
        else if (e->kind == 1 && on_local_state) on_local_state(uri, e->state);
        else if (e->kind == 2 && on_file_status) {
            tres_wstring_t msg = u2w(e->action ? "downloaded" : "uploaded"), rel = u2w(e->rel);
            on_file_status(msg, 0, e->action, rel, 1.0f, uri, 1, 0);
            free(msg.data); free(rel.data);
        }
        free(uri.data);
    }
    free(copyev);
}
#define LOCK() pthread_mutex_lock(&lock)
#define UNLOCK() unlock_and_fire()

/* ---- file copies between a mounted folder and the group's store ---- */
static int newer(const char *src, const char *dst)
{
    struct stat s, d;
    if (stat(src, &s)) return 0;
    if (stat(dst, &d)) return 1;
    return s.st_size != d.st_size || s.st_mtime > d.st_mtime;
}
static int copy_file(const char *src, const char *dst, uint64_t *size)
{
    FILE *in = fopen(src, "rb");
    if (!in) return 0;
    parent_dirs(dst);
    FILE *out = fopen(dst, "wb");
    if (!out) { fclose(in); return 0; }
    char buf[65536]; size_t n; *size = 0;
    while ((n = fread(buf, 1, sizeof buf, in)) > 0) { fwrite(buf, 1, n, out); *size += n; }
    fclose(in); fclose(out);
    return 1;
}
/* Copies every file of src_root/rel that is newer than its copy under dst_root. */
static void sync_tree(group_t *g, const char *src_root, const char *dst_root, const char *rel, int download)
{
    char dir[MAXS];
    snprintf(dir, MAXS, "%s%s%s", src_root, rel[0] ? "/" : "", rel);
    DIR *d = opendir(dir);
    if (!d) return;
    struct dirent *e;
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..") || !strcmp(e->d_name, ".zenlavo")) continue;
        char sub[MAXS], src[MAXS], dst[MAXS];
        snprintf(sub, MAXS, "%s%s%s", rel, rel[0] ? "/" : "", e->d_name);
        snprintf(src, MAXS, "%s/%s", src_root, sub);
        snprintf(dst, MAXS, "%s/%s", dst_root, sub);
        struct stat st;
        if (stat(src, &st)) continue;
        if (S_ISDIR(st.st_mode)) { mkdirs(dst); sync_tree(g, src_root, dst_root, sub, download); continue; }
        uint64_t size;
        if (!newer(src, dst) || !copy_file(src, dst, &size)) continue;
        if (download) { perf.downloadedFilesCount++; perf.downloadedBytes += size; }
        else { perf.uploadedFilesCountWoConflict++; perf.uploadedBytesWoConflict += size; perf.createdFilesCount++; }
        perf.googleAPICallCount++;
        queue_event(2, g->uri, 0, sub, download ? 1 : 0);
    }
    closedir(d);
}
static uint64_t tree_size(const char *dir)
{
    uint64_t total = 0;
    DIR *d = opendir(dir);
    if (!d) return 0;
    struct dirent *e;
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char p[MAXS]; struct stat st;
        snprintf(p, MAXS, "%s/%s", dir, e->d_name);
        if (stat(p, &st)) continue;
        total += S_ISDIR(st.st_mode) ? tree_size(p) : (uint64_t)st.st_size;
    }
    closedir(d);
    return total;
}
/* The mounted group whose folder is localPath. */
static group_t *group_at(const char *localPath)
{
    if (!localPath) return NULL;
    char want[MAXS]; copy(want, localPath); norm_path(want);
    for (int i = 0; i < mounts.count; i++)
        if (!strcmp((char *)mounts.items[i].data, want)) {
            group_t *g = find_group(mounts.items[i].key);
            return g && me(g) ? g : NULL;
        }
    return NULL;
}
static void pull_group(group_t *g)
{
    const char *path = store_str(&mounts, g->uri);
    if (!path) return;
    char store[MAXS]; store_dir(g, store); mkdirs(store);
    local_state(g->uri, LS_PULLING);
    sync_tree(g, store, path, "", 1);
    perf.getChangesCount++;
    local_state(g->uri, LS_MOUNTED);
}
static void push_group(group_t *g)
{
    const char *path = store_str(&mounts, g->uri);
    if (!path) return;
    char store[MAXS]; store_dir(g, store); mkdirs(store);
    local_state(g->uri, LS_PUSHING);
    sync_tree(g, path, store, "", 0);
    local_state(g->uri, LS_MOUNTED);
}

/* ================= exported functions ================= */

EXPORT uint32_t tres_core_init(tres_wstring_t profileDir, int32_t doLogNormalEvents, tres_wstring_t regServerHostName,
                               tres_wstring_t storageServerHostName, tres_bytearray_t rootCA, tres_bytearray_t regCA,
                               tres_bytearray_t sslCerts)
{
    LOCK();
    uint32_t result = inited ? CORE_ALREADY_INITED : CORE_INITED;
    if (!inited) {
        char *dir = ws(profileDir);
        copy(profiles_dir, dir); free(dir);
        norm_path(profiles_dir);
        mkdirs(profiles_dir);
        snprintf(server_dir, MAXS, "%s/.server", profiles_dir);
        server_load();
        memset(&perf, 0, sizeof perf);
        perf.startTime = time(NULL);
        inited = 1;
    }
    UNLOCK();
    return result;
}

EXPORT uint32_t tres_core_dispose(void)
{
    LOCK();
    uint32_t result = inited ? CORE_DISPOSED : CORE_ALREADY_DISPOSED;
    if (inited) {
        profile_save();
        session = NULL; session_loaded = 0; session_profile[0] = 0;
        store_clear(&rp_data); store_clear(&mounts); store_clear(&hints);
        inited = 0;
    }
    UNLOCK();
    return result;
}

EXPORT void tres_set_callbacks(cb_file_status f, cb_item_changed i, cb_local_state l, cb_version v)
{
    LOCK();
    on_file_status = f; on_item_changed = i; on_local_state = l; on_version = v;
    UNLOCK();
}

EXPORT uint32_t tres_get_version_status(void) { return 0; }

EXPORT tres_wstring_t tres_test(tres_wstring_t str)
{
    char *s = ws(str);
    tres_wstring_t r = u2w(s);
    free(s);
    return r;
}

EXPORT tres_wstring_t tres_get_version_uniqueid(void) { return u2w("zenlavocore-stand-in-0.5"); }

/* ---- registration and the remembered profile ---- */
static int status_of(account_t *a)
{
    if (!a) return US_UNKNOWN;
    if (a->deleted) return US_DELETED;
    return a->verified ? US_READY : US_UNVERIFIED;
}
static void write_code_file(account_t *a)
{
    char file[MAXS];
    profile_file("verification-code.txt", file);
    FILE *f = fopen(file, "w");
    if (f) { fprintf(f, "%s\n", a->code); fclose(f); }
}
static void new_code(account_t *a)
{
    unsigned char b[4]; char h[9];
    random_hex(h, 4); hex_dec(h, b);
    snprintf(a->code, sizeof a->code, "%06u", (unsigned)((b[0] << 16 | b[1] << 8 | b[2]) % 1000000));
}

EXPORT void tres_rp_pregen_usersignkey(uint32_t keyType) { LOCK(); key_ready = 1; UNLOCK(); }

EXPORT int32_t tres_reg_register_user(tres_wstring_t profilePath, tres_wstring_t userEmail, tres_passwordstring_t password,
                                      tres_wstring_t firstName, tres_wstring_t lastName, tres_wstring_t invitationId)
{
    char *path = ws(profilePath), *email = ws(userEmail), *pw = ps(password), *first = ws(firstName), *last = ws(lastName);
    int result;
    LOCK();
    server_load();
    account_t *a = email ? find_account(email) : NULL;
    if (!key_ready || !email || !pw || !path) result = US_FORMAT;
    else if (a && !a->deleted && strcmp(a->password, pw)) result = US_INVALID_PASSWORD;
    else {
        if (!a || a->deleted) {
            if (!a && naccounts == MAX_ACCOUNTS) { UNLOCK(); free(path); free(email); free(pw); free(first); free(last); return US_UNKNOWN; }
            if (!a) a = &accounts[naccounts++];
            memset(a, 0, sizeof *a);
            copy(a->email, email); copy(a->password, pw); copy(a->first, first); copy(a->last, last);
            random_hex(a->masterkey, 32);
            new_code(a);
            server_save();
        }
        session = a; session_loaded = 0;
        profile_load(path);
        write_code_file(a);
        result = status_of(a);
        if (result == US_READY) session_loaded = 1;
    }
    UNLOCK();
    free(path); free(email); free(pw); free(first); free(last);
    return result;
}

EXPORT int32_t tres_reg_verify_code(tres_wstring_t verifyCode)
{
    char *code = ws(verifyCode);
    LOCK();
    server_load();
    if (session && code && !strcmp(session->code, code)) { session->verified = 1; server_save(); }
    int result = status_of(session);
    if (result == US_READY) session_loaded = 1;
    UNLOCK();
    free(code);
    return result;
}

EXPORT int32_t tres_reg_verify_check(tres_passwordstring_t password)
{
    char *pw = ps(password);
    LOCK();
    server_load();
    int result = !session ? US_UNKNOWN : (!pw || strcmp(session->password, pw)) ? US_INVALID_PASSWORD : status_of(session);
    if (result == US_READY) session_loaded = 1;
    UNLOCK();
    free(pw);
    return result;
}

EXPORT int32_t tres_reg_verify_resend(void)
{
    LOCK();
    server_load();
    if (session && !session->verified) { new_code(session); server_save(); write_code_file(session); }
    int result = status_of(session);
    if (result == US_READY) session_loaded = 1;
    UNLOCK();
    return result;
}

/* Only an unconfirmed account can be deleted (Ready); a confirmed one answers Unknown. */
EXPORT int32_t tres_reg_delete_user(tres_wstring_t userEmail)
{
    char *email = ws(userEmail);
    LOCK();
    server_load();
    account_t *a = email ? find_account(email) : NULL;
    int result = US_UNKNOWN;
    if (a && !a->verified && !a->deleted) { a->deleted = 1; server_save(); result = US_READY; }
    UNLOCK();
    free(email);
    return result;
}

EXPORT int32_t tres_rp_load_with_password(tres_wstring_t profilePath, tres_wstring_t userEmail, tres_passwordstring_t password)
{
    char *path = ws(profilePath), *email = ws(userEmail), *pw = ps(password);
    LOCK();
    server_load();
    account_t *a = email ? find_account(email) : NULL;
    int result;
    if (!a || !pw || strcmp(a->password, pw)) result = US_INVALID_PASSWORD;
    else if (a->deleted) result = US_DELETED;
    else {
        session = a; session_loaded = a->verified;
        profile_load(path);
        result = status_of(a);
    }
    UNLOCK();
    free(path); free(email); free(pw);
    return result;
}

EXPORT int32_t tres_rp_load_with_masterkey(tres_wstring_t profilePath, tres_bytearray_t masterKey)
{
    char *path = ws(profilePath), key[65] = "";
    if (masterKey.message && masterKey.length == 32) hex_enc(masterKey.message, 32, key);
    LOCK();
    server_load();
    account_t *a = NULL;
    for (int i = 0; key[0] && i < naccounts; i++) if (!strcmp(accounts[i].masterkey, key)) a = &accounts[i];
    int result;
    if (!a) result = US_INVALID_MASTERKEY;
    else if (a->deleted) result = US_DELETED;
    else {
        session = a; session_loaded = a->verified;
        profile_load(path);
        result = status_of(a);
    }
    UNLOCK();
    free(path);
    return result;
}

EXPORT tres_bytearray_t tres_rp_get_masterkey(void)
{
    tres_bytearray_t r = { 0, NULL };
    LOCK();
    if (session) { unsigned char b[32]; hex_dec(session->masterkey, b); r = bytes(b, 32); }
    UNLOCK();
    return r;
}

static tres_wstring_t session_text(int which)
{
    char name[MAXS * 2 + 2] = "";
    LOCK();
    if (session) {
        if (which == 0) snprintf(name, sizeof name, "%s %s", session->first, session->last);
        else copy(name, which == 1 ? session->first : which == 2 ? session->last : session->email);
    }
    UNLOCK();
    return session ? u2w(name) : u2w(NULL);
}
EXPORT tres_wstring_t tres_rp_get_username(void) { return session_text(0); }
EXPORT tres_wstring_t tres_rp_get_userfirstname(void) { return session_text(1); }
EXPORT tres_wstring_t tres_rp_get_userlastname(void) { return session_text(2); }
EXPORT tres_wstring_t tres_rp_get_useremail(void) { return session_text(3); }

static tres_bytearray_t get_data(store_t *st, tres_wstring_t name)
{
    char *n = ws(name);
    tres_bytearray_t r = { 0, NULL };
    LOCK();
    item_t *it = n ? store_find(st, n) : NULL;
    if (it) r = bytes(it->data, it->len);
    UNLOCK();
    free(n);
    return r;
}
static void set_data(store_t *st, tres_wstring_t name, tres_bytearray_t value)
{
    char *n = ws(name);
    LOCK();
    if (n) { if (value.message) store_set(st, n, value.message, value.length); else store_delete(st, n); }
    UNLOCK();
    free(n);
}
static void delete_data(store_t *st, tres_wstring_t name)
{
    char *n = ws(name);
    LOCK();
    if (n) store_delete(st, n);
    UNLOCK();
    free(n);
}

EXPORT tres_bytearray_t tres_rp_get_additionaldata(tres_wstring_t name) { return get_data(&rp_data, name); }
EXPORT void tres_rp_set_additionaldata(tres_wstring_t name, tres_bytearray_t value) { set_data(&rp_data, name, value); }
EXPORT void tres_rp_delete_additionaldata(tres_wstring_t name) { delete_data(&rp_data, name); }
EXPORT void tres_rp_save(void) { LOCK(); profile_save(); UNLOCK(); }

EXPORT int32_t tres_rp_set_cloud_credentials(tres_wstring_t cloudName, uint32_t credType, tres_wstring_t credData)
{
    char *cloud = ws(cloudName), *data = ws(credData), key[MAXS];
    LOCK();
    snprintf(key, MAXS, "cloudcred:%s:%u", cloud ? cloud : "", credType);
    store_set(&rp_data, key, data ? data : "", data ? strlen(data) : 0);
    int result = session_loaded ? US_READY : US_INVALID_CLOUD;
    UNLOCK();
    free(cloud); free(data);
    return result;
}

EXPORT void tres_rp_refresh(void) { LOCK(); server_load(); UNLOCK(); }

/* ---- local profile ---- */
static void lp_file(char *out) { snprintf(out, MAXS, "%s/local.db", lp_dir); }
EXPORT void tres_lp_init(tres_wstring_t profilePath)
{
    char *path = ws(profilePath), file[MAXS];
    LOCK();
    copy(lp_dir, path); norm_path(lp_dir); mkdirs(lp_dir);
    lp_file(file); store_load(&lp_data, file);
    UNLOCK();
    free(path);
}
EXPORT tres_bytearray_t tres_lp_get_additionaldata(tres_wstring_t name) { return get_data(&lp_data, name); }
EXPORT void tres_lp_set_additionaldata(tres_wstring_t name, tres_bytearray_t value) { set_data(&lp_data, name, value); }
EXPORT void tres_lp_delete_additionaldata(tres_wstring_t name) { delete_data(&lp_data, name); }
EXPORT void tres_lp_save(void)
{
    char file[MAXS];
    LOCK();
    if (lp_dir[0]) { lp_file(file); store_save(&lp_data, file); }
    UNLOCK();
}

/* ---- groups ---- */
EXPORT void tres_init_groups(void) { LOCK(); server_load(); UNLOCK(); }

EXPORT tres_wstring_t tres_create_group(tres_wstring_t groupName, tres_wstring_t cloudName)
{
    char *name = ws(groupName), *cloud = ws(cloudName), uri[MAXS] = "";
    LOCK();
    server_load();
    if (session_loaded && name && ngroups < MAX_GROUPS) {
        group_t *g = &groups[ngroups++];
        memset(g, 0, sizeof *g);
        char rnd[17]; random_hex(rnd, 8);
        g->id = next_group_id++;
        snprintf(g->uri, MAXS, "zenlavo://group/%u-%s", g->id, rnd);
        copy(g->name, name); copy(g->cloud, cloud && cloud[0] ? cloud : "default");
        copy(g->members[0].email, session->email); g->members[0].perm = ROLE_OWNER; g->nmembers = 1;
        perf.createdTresorsCount++;
        server_save();
        copy(uri, g->uri);
        item_changed(uri);
    }
    UNLOCK();
    free(name); free(cloud);
    return uri[0] ? u2w(uri) : u2w(NULL);
}

EXPORT tres_array_t tres_get_groups(void)
{
    tres_array_t r = { 0, NULL };
    LOCK();
    r.itemsArray = malloc(sizeof(tres_group_t) * (ngroups ? ngroups : 1));
    tres_group_t *out = r.itemsArray;
    for (int i = 0; i < ngroups; i++) {
        group_t *g = &groups[i];
        member_t *m = my_membership(g);
        if (!m || m->pending) continue;
        tres_group_t *x = &out[r.count++];
        memset(x, 0, sizeof *x);
        const char *path = store_str(&mounts, g->uri);
        x->groupId = g->id; x->groupName = u2w(g->name); x->groupUri = u2w(g->uri); x->cloudName = u2w(g->cloud);
        x->localPath = u2w(path);
        x->tresorState = g->deleted || m->fired ? RS_FIRED_OR_DELETED : RS_LOADED;
        x->localState = path ? LS_MOUNTED : LS_UNMOUNTED;
        tres_user_with_permission_t *p = malloc(sizeof *p * g->nmembers);
        for (int j = 0; j < g->nmembers; j++) {
            if (g->members[j].fired) continue;
            tres_user_with_permission_t *u = &p[x->permissions.count++];
            u->email = u2w(g->members[j].email); u->permission = g->members[j].perm; u->isPending = g->members[j].pending;
        }
        x->permissions.itemsArray = p;
    }
    UNLOCK();
    return r;
}

EXPORT void tres_free_wstring(tres_wstring_t s) { free(s.data); }
EXPORT void tres_free_byte_array(tres_bytearray_t a) { free(a.message); }
EXPORT void tres_free_wstring_array(tres_array_t a)
{
    tres_wstring_t *s = a.itemsArray;
    for (uint32_t i = 0; i < a.count; i++) free(s[i].data);
    free(a.itemsArray);
}
EXPORT void tres_free_group_array(tres_array_t a)
{
    tres_group_t *g = a.itemsArray;
    for (uint32_t i = 0; i < a.count; i++) {
        free(g[i].groupName.data); free(g[i].groupUri.data); free(g[i].cloudName.data); free(g[i].localPath.data);
        tres_user_with_permission_t *p = g[i].permissions.itemsArray;
        for (uint32_t j = 0; j < g[i].permissions.count; j++) free(p[j].email.data);
        free(p);
    }
    free(a.itemsArray);
}
EXPORT void tres_free_user_array(tres_array_t a)
{
    tres_user_t *u = a.itemsArray;
    for (uint32_t i = 0; i < a.count; i++) { free(u[i].email.data); free(u[i].name.data); }
    free(a.itemsArray);
}
EXPORT void tres_free_share_request_array(tres_array_t a)
{
    tres_share_request_t *s = a.itemsArray;
    for (uint32_t i = 0; i < a.count; i++) {
        free(s[i].cloudName.data); free(s[i].groupName.data); free(s[i].groupUri.data); free(s[i].inviterCert.message);
        free(s[i].inviterEmail.data); free(s[i].inviterName.data); free(s[i].handshakeSerial.message);
    }
    free(a.itemsArray);
}
EXPORT void tres_free_cloud_array(tres_array_t a)
{
    tres_cloud_t *c = a.itemsArray;
    for (uint32_t i = 0; i < a.count; i++) {
        free(c[i].cloudName.data); free(c[i].userName.data);
        tres_cloud_auth_method_t *m = c[i].authMethods.itemsArray;
        for (uint32_t j = 0; j < c[i].authMethods.count; j++) free(m[j].data.data);
        free(m);
    }
    free(a.itemsArray);
}

EXPORT void tres_refresh_group(tres_wstring_t groupUri) { LOCK(); server_load(); UNLOCK(); }

EXPORT void tres_mount_group(tres_wstring_t groupUri, tres_wstring_t localPath)
{
    char *uri = ws(groupUri), *path = ws(localPath);
    LOCK();
    group_t *g = find_group(uri);
    if (g && me(g) && path) {
        norm_path(path);
        mkdirs(path);
        local_state(g->uri, LS_MOUNTING);
        store_set(&mounts, g->uri, path, strlen(path));
        profile_save();
        pull_group(g);
    }
    UNLOCK();
    free(uri); free(path);
}

EXPORT void tres_unmount_group(tres_wstring_t groupUri)
{
    char *uri = ws(groupUri);
    LOCK();
    if (uri && store_find(&mounts, uri)) {
        store_delete(&mounts, uri);
        profile_save();
        local_state(uri, LS_UNMOUNTED);
    }
    UNLOCK();
    free(uri);
}

EXPORT void tres_pull(tres_wstring_t localPath, int32_t depth)
{
    char *path = ws(localPath);
    LOCK();
    group_t *g = group_at(path);
    if (g) pull_group(g);
    UNLOCK();
    free(path);
}

/* 1: pushed (a following tres_push_hints picks up what was hinted meanwhile); 0: no such folder. */
EXPORT int32_t tres_push(tres_wstring_t localPath, int32_t depth)
{
    char *path = ws(localPath);
    LOCK();
    group_t *g = group_at(path);
    if (g) push_group(g);
    UNLOCK();
    free(path);
    return g ? 1 : 0;
}

EXPORT void tres_add_push_hints(tres_array_t hintArray)
{
    tres_wstring_t *h = hintArray.itemsArray;
    LOCK();
    for (uint32_t i = 0; i < hintArray.count; i++) {
        char *s = ws(h[i]);
        if (s) { norm_path(s); store_set(&hints, s, "", 0); }
        free(s);
    }
    UNLOCK();
}

/* Pushes the hinted files below localPath; 1 while hints of that folder are left over. */
EXPORT int32_t tres_push_hints(tres_wstring_t localPath)
{
    char *path = ws(localPath);
    LOCK();
    group_t *g = group_at(path);
    if (g) {
        const char *root = store_str(&mounts, g->uri);
        char store[MAXS]; store_dir(g, store);
        size_t rl = strlen(root);
        for (int i = hints.count - 1; i >= 0; i--) {
            const char *h = hints.items[i].key;
            if (strncmp(h, root, rl) || h[rl] != '/') continue;
            char dst[MAXS]; uint64_t size;
            snprintf(dst, MAXS, "%s/%s", store, h + rl + 1);
            struct stat st;
            if (!stat(h, &st) && S_ISREG(st.st_mode) && newer(h, dst) && copy_file(h, dst, &size)) {
                perf.uploadedFilesCountWoConflict++; perf.uploadedBytesWoConflict += size; perf.googleAPICallCount++;
                queue_event(2, g->uri, 0, h + rl + 1, 0);
            }
            store_delete(&hints, h);
        }
    }
    UNLOCK();
    free(path);
    return 0;
}

EXPORT tres_array_t tres_get_users(void)
{
    tres_array_t r = { 0, NULL };
    LOCK();
    r.itemsArray = malloc(sizeof(tres_user_t) * (MAX_ACCOUNTS + 1));
    tres_user_t *u = r.itemsArray;
    char (*seen)[MAXS] = malloc(sizeof(*seen) * MAX_ACCOUNTS); int nseen = 0;
    for (int i = 0; i < ngroups; i++) {
        if (groups[i].deleted || !me(&groups[i])) continue;
        for (int j = 0; j < groups[i].nmembers && nseen < MAX_ACCOUNTS; j++) {
            const char *email = groups[i].members[j].email;
            int dup = 0;
            for (int k = 0; k < nseen; k++) if (!strcasecmp(seen[k], email)) dup = 1;
            if (dup) continue;
            copy(seen[nseen++], email);
            account_t *a = find_account(email);
            char name[MAXS * 2 + 2];
            if (a) snprintf(name, sizeof name, "%s %s", a->first, a->last); else copy(name, email);
            u[r.count].email = u2w(email); u[r.count].name = u2w(name); r.count++;
        }
    }
    free(seen);
    UNLOCK();
    return r;
}

EXPORT tres_array_t tres_get_friends(void)
{
    tres_array_t users = tres_get_users(), r = { 0, NULL };
    tres_user_t *u = users.itemsArray;
    r.itemsArray = malloc(sizeof(tres_wstring_t) * (users.count ? users.count : 1));
    tres_wstring_t *out = r.itemsArray;
    for (uint32_t i = 0; i < users.count; i++) {
        char *email = ws(u[i].email);
        if (!session || strcasecmp(email, session->email)) out[r.count++] = u2w(email);
        free(email);
    }
    tres_free_user_array(users);
    return r;
}

EXPORT int32_t tres_invite_user(tres_wstring_t groupUri, tres_user_permission_t permission, tres_passwordstring_t pairingPassword)
{
    char *uri = ws(groupUri), *email = ws(permission.email), *pw = ps(pairingPassword);
    int ok = 0;
    LOCK();
    server_load();
    group_t *g = find_group(uri);
    if (g && email && email[0] && can_manage(g) && !find_member(g, email) && g->nmembers < MAX_MEMBERS) {
        member_t *m = &g->members[g->nmembers++];
        memset(m, 0, sizeof *m);
        copy(m->email, email); m->perm = permission.permission; m->pending = 1; copy(m->password, pw);
        random_hex(m->serial, 16);
        server_save();
        item_changed(g->uri);
        ok = 1;
    }
    UNLOCK();
    free(uri); free(email); free(pw);
    return ok;
}

EXPORT int32_t tres_remove_user(tres_wstring_t groupUri, tres_wstring_t userEmail)
{
    char *uri = ws(groupUri), *email = ws(userEmail);
    int ok = 0;
    LOCK();
    server_load();
    group_t *g = find_group(uri);
    member_t *m = find_member(g, email);
    if (m && !m->pending && m->perm != ROLE_OWNER && can_manage(g)) {
        m->fired = 1;
        server_save();
        item_changed(g->uri);
        ok = 1;
    }
    UNLOCK();
    free(uri); free(email);
    return ok;
}

EXPORT int32_t tres_change_permission(tres_wstring_t groupUri, tres_user_permission_t permission)
{
    char *uri = ws(groupUri), *email = ws(permission.email);
    int ok = 0;
    LOCK();
    server_load();
    group_t *g = find_group(uri);
    member_t *m = find_member(g, email);
    if (m && m->perm != ROLE_OWNER && permission.permission != ROLE_OWNER && can_manage(g)) {
        m->perm = permission.permission;
        server_save();
        item_changed(g->uri);
        ok = 1;
    }
    UNLOCK();
    free(uri); free(email);
    return ok;
}

EXPORT void tres_remove_pending_user(tres_wstring_t groupUri, tres_wstring_t userEmail)
{
    char *uri = ws(groupUri), *email = ws(userEmail);
    LOCK();
    server_load();
    group_t *g = find_group(uri);
    member_t *m = find_member(g, email);
    if (m && m->pending && can_manage(g)) { remove_member(g, m); server_save(); item_changed(g->uri); }
    UNLOCK();
    free(uri); free(email);
}

EXPORT void tres_leave_group(tres_wstring_t groupUri)
{
    char *uri = ws(groupUri);
    LOCK();
    server_load();
    group_t *g = find_any_group(uri);
    member_t *m = my_membership(g);
    if (m) {
        remove_member(g, m);
        if (store_find(&mounts, g->uri)) { store_delete(&mounts, g->uri); profile_save(); }
        server_save();
        item_changed(g->uri);
    }
    UNLOCK();
    free(uri);
}

EXPORT int32_t tres_delete_group(tres_wstring_t groupUri)
{
    char *uri = ws(groupUri);
    int ok = 0;
    LOCK();
    server_load();
    group_t *g = find_group(uri);
    member_t *m = me(g);
    if (m && m->perm == ROLE_OWNER) {
        g->deleted = 1;
        remove_member(g, m);
        if (store_find(&mounts, g->uri)) { store_delete(&mounts, g->uri); profile_save(); }
        server_save();
        item_changed(g->uri);
        ok = 1;
    }
    UNLOCK();
    free(uri);
    return ok;
}

/* ---- invitations ---- */
static account_t *owner_of(group_t *g)
{
    for (int i = 0; i < g->nmembers; i++) if (g->members[i].perm == ROLE_OWNER) return find_account(g->members[i].email);
    return NULL;
}

EXPORT tres_array_t tres_get_share_requests(void)
{
    tres_array_t r = { 0, NULL };
    LOCK();
    r.itemsArray = malloc(sizeof(tres_share_request_t) * (ngroups ? ngroups : 1));
    tres_share_request_t *out = r.itemsArray;
    for (int i = 0; i < ngroups; i++) {
        group_t *g = &groups[i];
        member_t *m = me(g);
        if (g->deleted || !m || !m->pending) continue;
        tres_share_request_t *x = &out[r.count++];
        memset(x, 0, sizeof *x);
        account_t *o = owner_of(g);
        char name[MAXS * 2 + 2] = "", cert[MAXS * 3], store[MAXS];
        unsigned char serial[16];
        if (o) snprintf(name, sizeof name, "%s %s", o->first, o->last);
        snprintf(cert, sizeof cert, "-----BEGIN CERTIFICATE-----\n%s\n-----END CERTIFICATE-----\n", o ? o->email : "");
        store_dir(g, store);
        x->cloudName = u2w(g->cloud); x->groupName = u2w(g->name); x->groupUri = u2w(g->uri);
        x->inviterCert = bytes(cert, strlen(cert));
        x->inviterEmail = u2w(o ? o->email : ""); x->inviterName = u2w(name);
        x->pendingState = 0;
        x->isPasswordProtected = m->password[0] != 0;
        x->numberOfUsers = g->nmembers; x->permission = m->perm;
        x->sizeInBytes = tree_size(store);
        x->handshakeSerial = bytes(serial, hex_dec(m->serial, serial));
    }
    UNLOCK();
    return r;
}

static member_t *find_serial(tres_bytearray_t handshakeSerial, group_t **group)
{
    char serial[33] = "";
    if (handshakeSerial.message && handshakeSerial.length == 16) hex_enc(handshakeSerial.message, 16, serial);
    for (int i = 0; serial[0] && i < ngroups; i++)
        for (int j = 0; !groups[i].deleted && j < groups[i].nmembers; j++)
            if (!strcmp(groups[i].members[j].serial, serial)) { *group = &groups[i]; return &groups[i].members[j]; }
    return NULL;
}

EXPORT int32_t tres_accept_share_request(tres_bytearray_t handshakeSerial, tres_passwordstring_t password)
{
    char *pw = ps(password);
    int ok = 0;
    LOCK();
    server_load();
    group_t *g = NULL;
    member_t *m = find_serial(handshakeSerial, &g);
    if (m && m->pending && m == me(g) && (!m->password[0] || (pw && !strcmp(m->password, pw)))) {
        m->pending = 0; m->serial[0] = 0; m->password[0] = 0;
        server_save();
        item_changed(g->uri);
        ok = 1;
    }
    UNLOCK();
    free(pw);
    return ok;
}

/* Declining (the invitee) and removing (the inviter) both drop the pending membership. */
static void drop_request(tres_bytearray_t handshakeSerial)
{
    LOCK();
    server_load();
    group_t *g = NULL;
    member_t *m = find_serial(handshakeSerial, &g);
    if (m && m->pending && (m == me(g) || can_manage(g))) { remove_member(g, m); server_save(); item_changed(g->uri); }
    UNLOCK();
}
EXPORT void tres_decline_share_request(tres_bytearray_t handshakeSerial) { drop_request(handshakeSerial); }
EXPORT void tres_remove_pending_tresor(tres_bytearray_t handshakeSerial) { drop_request(handshakeSerial); }

/* ---- messages, clouds, statistics, errors ---- */
EXPORT tres_message_errors_t tres_handle_messages(void)
{
    tres_message_errors_t r = { 0 };
    LOCK();
    uint64_t before = changes_seen;
    char file[MAXS]; struct stat st; static time_t last_mtime;
    server_file(file);
    if (!stat(file, &st) && st.st_mtime != last_mtime) { last_mtime = st.st_mtime; server_load(); changes_seen++; }
    if (session_loaded && changes_seen != before) item_changed("");
    UNLOCK();
    return r;
}

EXPORT tres_array_t tres_get_cloud_info(void)
{
    tres_array_t r = { 0, NULL };
    LOCK();
    if (session_loaded) {
        tres_cloud_t *c = calloc(1, sizeof *c);
        uint64_t used = 0;
        for (int i = 0; i < ngroups; i++) {
            member_t *m = me(&groups[i]);
            if (groups[i].deleted || !m || m->perm != ROLE_OWNER) continue;
            char store[MAXS]; store_dir(&groups[i], store); used += tree_size(store);
        }
        c->cloudName = u2w("default"); c->userName = u2w(session->email);
        c->usedBytes = used; c->maxBytes = 5ULL << 30; c->percentUsed = 100.0f * used / c->maxBytes;
        tres_cloud_auth_method_t *m = malloc(sizeof *m * (rp_data.count + 1));
        for (int i = 0; i < rp_data.count; i++) {
            unsigned type;
            char cloud[MAXS];
            if (sscanf(rp_data.items[i].key, "cloudcred:%[^:]:%u", cloud, &type) != 2) continue;
            m[c->authMethods.count].type = type; m[c->authMethods.count].data = u2w((char *)rp_data.items[i].data);
            c->authMethods.count++;
        }
        c->authMethods.itemsArray = m;
        r.count = 1; r.itemsArray = c;
    }
    UNLOCK();
    return r;
}

EXPORT tres_cloud_perf_stat_t tres_get_cloud_perf_stat(int32_t reset)
{
    LOCK();
    perf.endTime = time(NULL);
    tres_cloud_perf_stat_t r = perf;
    if (reset) { memset(&perf, 0, sizeof perf); perf.startTime = r.endTime; }
    UNLOCK();
    return r;
}

EXPORT void tres_send_error_details(tres_wstring_t errorDetails)
{
    char *text = ws(errorDetails), file[MAXS];
    LOCK();
    snprintf(file, MAXS, "%s/error-details.log", server_dir);
    parent_dirs(file);
    FILE *f = fopen(file, "a");
    if (f && text) { fprintf(f, "[%ld] %s\n", (long)time(NULL), text); }
    if (f) fclose(f);
    UNLOCK();
    free(text);
}
