/* Stands in for the Windows DLL functions that AllaZo P/Invokes, for Mono on Linux
 * (mapped by <dllmap> in AllaZo/App.config):
 *   crypt32  CryptProtectData, CryptUnprotectData; kernel32 LocalFree  (JsonState.cs Dpapi)
 *   winspool OpenPrinterW, GetPrinterA/GetPrinterW level 2, ClosePrinter  (PrinterHealthQuery.cs)
 *            StartDocPrinterW, StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter,
 *            AbortPrinter  (NativeRawJob.cs)
 *   user32   GetLastActivePopup, IsWindowVisible, GetWindowThreadProcessId, SetForegroundWindow,
 *            AllowSetForegroundWindow  (InstanceActivation in InstallLaunch.cs)
 * Protection: AES-256-GCM (OpenSSL libcrypto) under a random 32-byte key that is made on first use
 * in ${XDG_DATA_HOME:-$HOME/.local/share}/.winapi-dpapi.key (mode 0600, owned by the user), so
 * only that user can unprotect. Printers are CUPS queues, reached through lpstat and lp; a raw
 * job is collected in a temporary file and handed to `lp -o raw` when the document ends.
 * Failures return FALSE and put a Windows error code in errno, which Mono reports as
 * Marshal.GetLastWin32Error() for SetLastError=true imports. Build: see winapi.targets. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pwd.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <unistd.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
#define API __attribute__((visibility("default")))

enum { ERROR_INVALID_HANDLE = 6, ERROR_ACCESS_DENIED = 5, ERROR_NOT_ENOUGH_MEMORY = 8,
       ERROR_INVALID_DATA = 13, ERROR_NOT_READY = 21, ERROR_WRITE_FAULT = 29, ERROR_DISK_FULL = 112,
       ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_INVALID_LEVEL = 124,
       ERROR_NOT_SUPPORTED = 50, ERROR_INVALID_PRINTER_NAME = 1801, ERROR_INVALID_DATATYPE = 1804,
       ERROR_PRINTER_DELETED = 1905, ERROR_INVALID_PRINTER_STATE = 1906, ERROR_SPL_NO_STARTDOC = 3003 };

static BOOL fail(int code) { errno = code; return 0; }

extern char **environ;

/* ---- crypt32 / kernel32 ------------------------------------------------------------------- */

typedef struct { DWORD cbData; unsigned char *pbData; } DATA_BLOB;

static const unsigned char magic[4] = { 'W', 'D', 'P', '1' };
enum { KEY = 32, NONCE = 12, TAG = 16, HEAD = 4 + NONCE };

static int mkdirs(char *path) /* creates each missing folder of path (mode 0700) */
{
    for (char *p = path + 1; ; p++)
        if (*p == '/' || !*p) {
            char c = *p; *p = 0;
            int bad = mkdir(path, 0700) != 0 && errno != EEXIST;
            *p = c;
            if (bad) return -1;
            if (!c) return 0;
        }
}

/* Reads the user's key, making it first if there is none; returns 0 or a Windows error code. */
static int user_key(unsigned char key[KEY])
{
    char dir[PATH_MAX], path[PATH_MAX], tmp[PATH_MAX];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    struct passwd *pw;
    if (data && *data == '/') snprintf(dir, sizeof dir, "%s", data);
    else if (home && *home == '/') snprintf(dir, sizeof dir, "%s/.local/share", home);
    else if ((pw = getpwuid(geteuid())) && pw->pw_dir) snprintf(dir, sizeof dir, "%s/.local/share", pw->pw_dir);
    else return ERROR_ACCESS_DENIED;
    if (strlen(dir) + 40 > sizeof path) return ERROR_ACCESS_DENIED;
    snprintf(path, sizeof path, "%s/.winapi-dpapi.key", dir);
    int fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC);
    if (fd < 0 && errno == ENOENT) {
        /* Made under a temporary name and linked into place, so two processes agree on one key. */
        unsigned char fresh[KEY];
        strcat(strcpy(tmp, path), ".XXXXXX");
        if (mkdirs(dir) != 0 || (fd = mkstemp(tmp)) < 0) return ERROR_ACCESS_DENIED;
        int ok = RAND_bytes(fresh, KEY) == 1 && write(fd, fresh, KEY) == KEY && fsync(fd) == 0;
        OPENSSL_cleanse(fresh, KEY);
        close(fd);
        ok = ok && (link(tmp, path) == 0 || errno == EEXIST);
        unlink(tmp);
        if (!ok) return ERROR_ACCESS_DENIED;
        fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC);
    }
    if (fd < 0) return ERROR_ACCESS_DENIED;
    struct stat st;
    int ok = fstat(fd, &st) == 0 && S_ISREG(st.st_mode) && st.st_uid == geteuid()
          && (st.st_mode & 077) == 0 && st.st_size == KEY && read(fd, key, KEY) == KEY;
    close(fd);
    return ok ? 0 : ERROR_ACCESS_DENIED;
}

/* Output: magic, nonce, ciphertext, tag; the magic and the optional entropy are authenticated. */
static BOOL seal(const DATA_BLOB *in, const DATA_BLOB *entropy, DATA_BLOB *out, int encrypt)
{
    if (!in || !out || (in->cbData && !in->pbData) || (entropy && entropy->cbData && !entropy->pbData))
        return fail(ERROR_INVALID_PARAMETER);
    if (in->cbData > INT_MAX - HEAD - TAG || (!encrypt && (in->cbData < HEAD + TAG || memcmp(in->pbData, magic, 4))))
        return fail(ERROR_INVALID_DATA);
    unsigned char key[KEY];
    int code = user_key(key);
    if (code) return fail(code);
    int n = encrypt ? (int)in->cbData : (int)in->cbData - HEAD - TAG, len, ok;
    size_t total = (encrypt ? HEAD + TAG : 0) + (size_t)n + 1;
    unsigned char *buf = malloc(total), *text = encrypt ? buf + HEAD : buf;
    const unsigned char *nonce = encrypt ? buf + 4 : in->pbData + 4, *src = encrypt ? in->pbData : in->pbData + HEAD;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    if (encrypt && buf) { memcpy(buf, magic, 4); ok = RAND_bytes(buf + 4, NONCE) == 1; } else ok = 1;
    ok = ok && buf && c && EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && EVP_CipherUpdate(c, NULL, &len, magic, 4) == 1
        && (!entropy || !entropy->cbData || EVP_CipherUpdate(c, NULL, &len, entropy->pbData, (int)entropy->cbData) == 1)
        && (!n || EVP_CipherUpdate(c, text, &len, src, n) == 1)
        && (encrypt || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, TAG, (void *)(src + n)) == 1)
        && EVP_CipherFinal_ex(c, text + n, &len) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, TAG, text + n) == 1);
    OPENSSL_cleanse(key, KEY);
    EVP_CIPHER_CTX_free(c);
    if (!buf) return fail(ERROR_NOT_ENOUGH_MEMORY);
    if (!ok) {
        OPENSSL_cleanse(buf, total);
        free(buf);
        return fail(ERROR_INVALID_DATA);
    }
    out->cbData = encrypt ? HEAD + n + TAG : n;
    out->pbData = buf;
    return 1;
}

API BOOL CryptProtectData(DATA_BLOB *in, const WCHAR *description, DATA_BLOB *entropy, void *reserved,
                          void *prompt, DWORD flags, DATA_BLOB *out)
{
    (void)description; (void)reserved; (void)prompt; (void)flags;
    return seal(in, entropy, out, 1);
}

API BOOL CryptUnprotectData(DATA_BLOB *in, WCHAR **description, DATA_BLOB *entropy, void *reserved,
                            void *prompt, DWORD flags, DATA_BLOB *out)
{
    (void)reserved; (void)prompt; (void)flags;
    if (!seal(in, entropy, out, 0)) return 0;
    if (description && !(*description = calloc(1, sizeof(WCHAR)))) { free(out->pbData); return fail(ERROR_NOT_ENOUGH_MEMORY); }
    return 1;
}

API void *LocalFree(void *p) { free(p); return NULL; }

/* ---- winspool ----------------------------------------------------------------------------- */

static char *utf8(const WCHAR *s) /* UTF-16 to a malloc'd UTF-8 string */
{
    size_t n = 0;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1), *p = r;
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 63)); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
    }
    *p = 0;
    return r;
}

/* Runs a CUPS command (looked up on PATH) in the C locale, stdin from /dev/null, stderr dropped
 * unless keep_err. Its stdout goes to out (NUL-terminated, cut at cap) or to /dev/null.
 * Returns the exit status, or -1 if it could not be run. */
static int run(char *const argv[], char *out, size_t cap, int keep_err)
{
    size_t n = 0;
    while (environ[n]) n++;
    char **env = malloc((n + 2) * sizeof *env);
    int fds[2] = { -1, -1 }, status = -1;
    pid_t pid;
    posix_spawn_file_actions_t fa;
    if (!env || (out && pipe2(fds, O_CLOEXEC) != 0)) { free(env); return -1; }
    size_t k = 0, got = 0;
    env[k++] = "LC_ALL=C";
    for (size_t i = 0; i < n; i++)
        if (strncmp(environ[i], "LC_ALL=", 7)) env[k++] = environ[i];
    env[k] = NULL;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    if (out) posix_spawn_file_actions_adddup2(&fa, fds[1], 1);
    else posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    if (!keep_err) posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    int spawned = posix_spawnp(&pid, argv[0], &fa, NULL, argv, env) == 0;
    posix_spawn_file_actions_destroy(&fa);
    free(env);
    if (out) {
        close(fds[1]);
        char chunk[4096];
        ssize_t r;
        while (spawned && ((r = read(fds[0], chunk, sizeof chunk)) > 0 || (r < 0 && errno == EINTR)))
            for (ssize_t i = 0; i < r; i++) if (got < cap - 1) out[got++] = chunk[i];
        close(fds[0]);
        out[got] = 0;
    }
    if (!spawned) return -1;
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

typedef struct {
    uint32_t magic;
    char *name;   /* the CUPS queue, UTF-8 */
    WCHAR *wname; /* the name as given */
    char *title;  /* the open document's title; NULL when no document is open */
    char spool[PATH_MAX];
    int fd;       /* the open document's bytes collect in the file spool */
} printer_t;
enum { PRINTER_MAGIC = 0x52505057 };

static printer_t *printer(void *h)
{
    printer_t *p = h;
    if (p && p->magic == PRINTER_MAGIC) return p;
    errno = ERROR_INVALID_HANDLE;
    return NULL;
}

static void end_doc(printer_t *p) /* closes and deletes the open document's file */
{
    if (!p->title) return;
    if (p->fd >= 0) close(p->fd);
    p->fd = -1;
    unlink(p->spool);
    free(p->title);
    p->title = NULL;
}

API BOOL OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    (void)defaults;
    if (!handle) return fail(ERROR_INVALID_PARAMETER);
    *handle = NULL;
    if (!name || !name[0]) return fail(ERROR_INVALID_PRINTER_NAME);
    char *u = utf8(name);
    if (!u) return fail(ERROR_NOT_ENOUGH_MEMORY);
    /* CUPS queue names: printable, no space / \ ? ' " #, and not an option of lpstat. */
    int valid = u[0] != '-' && strlen(u) < 128;
    for (const unsigned char *c = (const unsigned char *)u; *c && valid; c++)
        valid = *c > ' ' && *c != 127 && !strchr("/\\?'\"#", *c);
    char *argv[] = { "lpstat", "-p", u, NULL };
    if (!valid || run(argv, NULL, 0, 0) != 0) { free(u); return fail(ERROR_INVALID_PRINTER_NAME); }
    size_t n = 0;
    while (name[n]) n++;
    printer_t *p = calloc(1, sizeof *p);
    WCHAR *w = malloc((n + 1) * sizeof *w);
    if (!p || !w) { free(p); free(w); free(u); return fail(ERROR_NOT_ENOUGH_MEMORY); }
    memcpy(w, name, (n + 1) * sizeof *w);
    p->magic = PRINTER_MAGIC; p->name = u; p->wname = w; p->fd = -1;
    *handle = p;
    return 1;
}

API BOOL ClosePrinter(void *h)
{
    printer_t *p = printer(h);
    if (!p) return 0;
    end_doc(p); /* a document still open is dropped, as when its job is cancelled */
    p->magic = 0;
    free(p->name); free(p->wname); free(p);
    return 1;
}

typedef struct {
    void *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation,
         *pDevMode, *pSepFile, *pPrintProcessor, *pDatatype, *pParameters, *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

enum { PRINTER_STATUS_PAUSED = 0x1, PRINTER_STATUS_ERROR = 0x2, PRINTER_STATUS_PAPER_JAM = 0x8,
       PRINTER_STATUS_PAPER_OUT = 0x10, PRINTER_STATUS_OFFLINE = 0x80, PRINTER_STATUS_DOOR_OPEN = 0x400000,
       PRINTER_ATTRIBUTE_LOCAL = 0x40 };

/* Level 2 only. The first call may pass no buffer to learn the size (*needed). Status comes from
 * lpstat: a disabled (stopped) queue is paused, one that rejects jobs is in error, and the
 * printer-state-reasons CUPS lists as alerts give offline, paper out, paper jam and door open.
 * cJobs counts the queue's unfinished jobs. */
static BOOL get_printer(void *h, DWORD level, unsigned char *buf, DWORD size, DWORD *needed, int wide)
{
    printer_t *p = printer(h);
    if (!p) return 0;
    if (level != 2) return fail(ERROR_INVALID_LEVEL);
    size_t chars = 0;
    if (wide) while (p->wname[chars]) chars++;
    else chars = strlen(p->name);
    size_t want = sizeof(PRINTER_INFO_2) + (chars + 1) * (wide ? sizeof(WCHAR) : 1);
    if (needed) *needed = (DWORD)want;
    if (!buf || size < want) return fail(ERROR_INSUFFICIENT_BUFFER);

    char out[65536], *line;
    char *argv[] = { "lpstat", "-o", p->name, "-a", p->name, "-l", "-p", p->name, NULL };
    if (run(argv, out, sizeof out, 0) != 0) return fail(ERROR_PRINTER_DELETED);
    size_t len = strlen(p->name);
    DWORD status = 0, jobs = 0;
    static const struct { const char *reason; DWORD flag; } alerts[] = {
        { "offline", PRINTER_STATUS_OFFLINE }, { "media-empty", PRINTER_STATUS_PAPER_OUT },
        { "media-needed", PRINTER_STATUS_PAPER_OUT }, { "media-jam", PRINTER_STATUS_PAPER_JAM },
        { "door-open", PRINTER_STATUS_DOOR_OPEN }, { "cover-open", PRINTER_STATUS_DOOR_OPEN } };
    for (char *save = NULL, *s = out; (line = strtok_r(s, "\n", &save)); s = NULL) {
        const char *rest = line + len;
        if (!strncmp(line, p->name, len) && rest[0] == '-' && rest[1] >= '0' && rest[1] <= '9') jobs++;
        else if (!strncmp(line, p->name, len) && !strncmp(rest, " not accepting", 14)) status |= PRINTER_STATUS_ERROR;
        else if (!strncmp(line, "printer ", 8) && !strncmp(line + 8, p->name, len) && strstr(rest + 8, " disabled"))
            status |= PRINTER_STATUS_PAUSED;
        else if ((rest = strstr(line, "Alerts:")))
            for (size_t i = 0; i < sizeof alerts / sizeof *alerts; i++)
                if (strstr(rest, alerts[i].reason)) status |= alerts[i].flag;
    }
    PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)buf;
    memset(info, 0, sizeof *info);
    info->pPrinterName = buf + sizeof *info;
    if (wide) memcpy(info->pPrinterName, p->wname, (chars + 1) * sizeof(WCHAR));
    else memcpy(info->pPrinterName, p->name, chars + 1);
    info->Attributes = PRINTER_ATTRIBUTE_LOCAL;
    info->Status = status;
    info->cJobs = jobs;
    return 1;
}

API BOOL GetPrinterA(void *h, DWORD level, unsigned char *buf, DWORD size, DWORD *needed)
{ return get_printer(h, level, buf, size, needed, 0); }
API BOOL GetPrinterW(void *h, DWORD level, unsigned char *buf, DWORD size, DWORD *needed)
{ return get_printer(h, level, buf, size, needed, 1); }

typedef struct { WCHAR *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1W;

/* Returns a job number, 0 on failure. Only RAW documents for the queue itself (no output file). */
API DWORD StartDocPrinterW(void *h, DWORD level, DOC_INFO_1W *doc)
{
    static DWORD last;
    printer_t *p = printer(h);
    if (!p) return 0;
    if (level != 1) return fail(ERROR_INVALID_LEVEL);
    if (!doc) return fail(ERROR_INVALID_PARAMETER);
    if (p->title) return fail(ERROR_INVALID_PRINTER_STATE);
    if (doc->pOutputFile) return fail(ERROR_NOT_SUPPORTED);
    char *type = doc->pDatatype ? utf8(doc->pDatatype) : NULL;
    int raw = !type || !strcasecmp(type, "RAW");
    free(type);
    if (!raw) return fail(ERROR_INVALID_DATATYPE);
    const char *tmp = getenv("TMPDIR");
    snprintf(p->spool, sizeof p->spool, "%s/winapi-job-XXXXXX", tmp && *tmp == '/' ? tmp : "/tmp");
    if ((p->fd = mkostemp(p->spool, O_CLOEXEC)) < 0) return fail(ERROR_ACCESS_DENIED);
    static const WCHAR none[] = { 0 };
    if (!(p->title = utf8(doc->pDocName ? doc->pDocName : none))) {
        close(p->fd); unlink(p->spool);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    return __atomic_add_fetch(&last, 1, __ATOMIC_RELAXED);
}

API BOOL StartPagePrinter(void *h)
{
    printer_t *p = printer(h);
    return !p ? 0 : p->title ? 1 : fail(ERROR_SPL_NO_STARTDOC);
}

API BOOL EndPagePrinter(void *h) { return StartPagePrinter(h); }

API BOOL WritePrinter(void *h, const void *data, DWORD size, DWORD *written)
{
    printer_t *p = printer(h);
    if (!p) return 0;
    if (written) *written = 0;
    if (!written || (size && !data)) return fail(ERROR_INVALID_PARAMETER);
    if (!p->title) return fail(ERROR_SPL_NO_STARTDOC);
    for (DWORD done = 0; done < size; ) {
        ssize_t r = write(p->fd, (const char *)data + done, size - done);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return fail(errno == ENOSPC ? ERROR_DISK_FULL : ERROR_WRITE_FAULT);
        *written = done += (DWORD)r;
    }
    return 1;
}

/* Hands the collected bytes to the queue as one raw job. */
API BOOL EndDocPrinter(void *h)
{
    printer_t *p = printer(h);
    if (!p) return 0;
    if (!p->title) return fail(ERROR_SPL_NO_STARTDOC);
    char *with_title[] = { "lp", "-d", p->name, "-o", "raw", "-t", p->title, p->spool, NULL };
    char *untitled[] = { "lp", "-d", p->name, "-o", "raw", p->spool, NULL };
    int status = close(p->fd) == 0 ? run(*p->title ? with_title : untitled, NULL, 0, 1) : -1;
    p->fd = -1;
    end_doc(p);
    return status == 0 ? 1 : fail(ERROR_NOT_READY);
}

API BOOL AbortPrinter(void *h)
{
    printer_t *p = printer(h);
    if (!p) return 0;
    if (!p->title) return fail(ERROR_SPL_NO_STARTDOC);
    end_doc(p);
    return 1;
}

/* ---- user32: only this process's own windows reach these calls ----------------------------- */

API void *GetLastActivePopup(void *window) { return window; }
API BOOL IsWindowVisible(void *window) { return window != NULL; }
API DWORD GetWindowThreadProcessId(void *window, DWORD *process)
{
    if (!window) { if (process) *process = 0; return 0; }
    if (process) *process = (DWORD)getpid();
    return (DWORD)syscall(SYS_gettid);
}
API BOOL SetForegroundWindow(void *window) { return window != NULL; }
API BOOL AllowSetForegroundWindow(DWORD process) { (void)process; return 1; }
