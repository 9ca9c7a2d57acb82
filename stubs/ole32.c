/* Stand-in for the reader engine: the COM component AlsavikSmartCardReaderComClass and the
 * smart-card reader device it drives. Mono creates COM objects through CoCreateInstance in
 * ole32.dll; built as libole32.so and found through LD_LIBRARY_PATH, this file hands Mono an
 * object that implements IAlsavikSmartCardReaderCom over the reader simulation: the folder named
 * by RAVKAV_READERS (default "readers"), one sub-folder a connected reader, ordered by name, with
 * "serial" and "card/" (number, the JSON records, apdu.log) inside.
 * Vtable: IUnknown, IDispatch (not implemented), then the interface's members in declaration
 * order (MireVel/MireVel.cs). Strings cross as Mono's BSTRs. */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int32_t HRESULT;
typedef uint16_t *BSTR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_Engine = {0x435356F9, 0xF33F, 0x403D, {0xB4, 0x75, 0x1E, 0x4A, 0xB5, 0x12, 0xFF, 0x95}};
static const GUID IID_Engine = {0x06598046, 0xEBCA, 0x424A, {0x9F, 0x6A, 0x4C, 0x01, 0xDB, 0xE1, 0x7C, 0x8A}};
static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

typedef struct { void **vtbl; int refs; } Engine;

#define MAX_READERS 16
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char selected[256];   /* the selected reader's name, "" when none */
static int connected, active; /* to the selected reader; its card activated */
static char last_status[512] = "No operation yet";

static void status(const char *op, const char *msg) { snprintf(last_status, sizeof last_status, "%s: %s", op, msg); }

static const char *folder(void) { const char *f = getenv("RAVKAV_READERS"); return f && *f ? f : "readers"; }

static int is_dir(const char *path) { struct stat st; return stat(path, &st) == 0 && S_ISDIR(st.st_mode); }

static int by_name(const void *a, const void *b) { return strcmp((const char *)a, (const char *)b); }

static int list_readers(char names[MAX_READERS][256])
{
    int n = 0;
    char path[1024];
    struct dirent *e;
    DIR *d = opendir(folder());
    if (!d) return 0;
    while ((e = readdir(d)) && n < MAX_READERS) {
        snprintf(path, sizeof path, "%s/%s", folder(), e->d_name);
        if (e->d_name[0] != '.' && is_dir(path)) snprintf(names[n++], 256, "%s", e->d_name);
    }
    closedir(d);
    qsort(names, n, 256, by_name);
    return n;
}

static void reader_path(char *out, size_t size, const char *rel)
{
    snprintf(out, size, "%s/%s%s%s", folder(), selected, *rel ? "/" : "", rel);
}

static int reader_present(void) { char p[1024]; reader_path(p, sizeof p, ""); return *selected && is_dir(p); }
static int card_present(void) { char p[1024]; reader_path(p, sizeof p, "card"); return reader_present() && is_dir(p); }

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    size_t len = 0, got;
    char chunk[4096];
    if (!f) return NULL;
    while ((got = fread(chunk, 1, sizeof chunk, f)) > 0) {
        buf = realloc(buf, len + got + 1);
        memcpy(buf + len, chunk, got);
        len += got;
    }
    fclose(f);
    if (!buf) buf = calloc(1, 1);
    buf[len] = 0;
    while (len && (buf[len - 1] == '\n' || buf[len - 1] == '\r' || buf[len - 1] == ' ')) buf[--len] = 0;
    return buf;
}

/* Mono's BSTR: a 4-byte byte length, UTF-16 units, a 2-byte zero; the pointer is past the length. */
static BSTR to_bstr(const char *utf8)
{
    size_t n = strlen(utf8), units = 0, i = 0;
    uint32_t *block = malloc(4 + n * 4 + 2);
    uint16_t *w = (uint16_t *)(block + 1);
    while (i < n) {
        unsigned char c = utf8[i];
        uint32_t cp;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        cp = extra ? c & (0x3F >> extra) : c;
        for (i++; extra-- > 0 && i < n; i++) cp = (cp << 6) | (utf8[i] & 0x3F);
        if (cp >= 0x10000) {
            w[units++] = 0xD800 | ((cp - 0x10000) >> 10);
            w[units++] = 0xDC00 | ((cp - 0x10000) & 0x3FF);
        } else
            w[units++] = cp;
    }
    w[units] = 0;
    block[0] = units * 2;
    return w;
}

static HRESULT put_string(BSTR *out, const char *value) { *out = to_bstr(value); return S_OK; }

static HRESULT QueryInterface(Engine *self, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IDispatch, sizeof(GUID)) || !memcmp(iid, &IID_Engine, sizeof(GUID))) {
        __sync_add_and_fetch(&self->refs, 1);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t AddRef(Engine *self) { return __sync_add_and_fetch(&self->refs, 1); }

static uint32_t Release(Engine *self)
{
    int left = __sync_sub_and_fetch(&self->refs, 1);
    if (!left) free(self);
    return left;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static HRESULT get_VersionDetails(Engine *self, BSTR *out)
{
    pthread_mutex_lock(&lock);
    status("VersionDetails", "OK");
    pthread_mutex_unlock(&lock);
    return put_string(out, "RavKav reader engine stand-in 1.0");
}

static HRESULT get_AllReaders(Engine *self, BSTR *out)
{
    char names[MAX_READERS][256], all[MAX_READERS * 257] = "";
    int i, n;
    pthread_mutex_lock(&lock);
    n = list_readers(names);
    for (i = 0; i < n; i++) {
        if (i) strcat(all, ";");
        strcat(all, names[i]);
    }
    status("AllReaders", n ? "OK" : "no reader is connected");
    pthread_mutex_unlock(&lock);
    return put_string(out, all);
}

static HRESULT put_SelectReader(Engine *self, short i)
{
    char names[MAX_READERS][256];
    HRESULT hr = S_OK;
    pthread_mutex_lock(&lock);
    if (i >= 0 && i < list_readers(names)) {
        snprintf(selected, sizeof selected, "%s", names[i]);
        connected = 1;
        active = 0;
        status("SelectReader", selected);
    } else {
        status("SelectReader", "no such reader");
        hr = E_FAIL;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

/* The selected reader's serial number, with the status the New accessors hand out. */
static char *serial_number(int *code, const char **desc)
{
    char p[1024];
    char *serial = NULL;
    reader_path(p, sizeof p, "serial");
    if (!reader_present()) { *code = -1; *desc = "No card reader is selected"; }
    else if (!(serial = read_file(p))) { *code = -2; *desc = "The reader has no serial number"; }
    else { *code = 0; *desc = "OK"; }
    status("ReaderSerialNumber", *desc);
    return serial;
}

static HRESULT get_ReaderSerialNumber(Engine *self, BSTR *out)
{
    int code;
    const char *desc;
    char *serial;
    pthread_mutex_lock(&lock);
    serial = serial_number(&code, &desc);
    pthread_mutex_unlock(&lock);
    if (!serial) return E_FAIL;
    put_string(out, serial);
    free(serial);
    return S_OK;
}

static HRESULT get_ReadSerialNumberNew(Engine *self, int *code, BSTR *desc, BSTR *out)
{
    const char *text;
    char *serial;
    pthread_mutex_lock(&lock);
    serial = serial_number(code, &text);
    pthread_mutex_unlock(&lock);
    put_string(desc, text);
    put_string(out, serial ? serial : "");
    free(serial);
    return S_OK;
}

static HRESULT CardActivate(Engine *self)
{
    HRESULT hr = S_OK;
    pthread_mutex_lock(&lock);
    if (!reader_present()) {
        status("CardActivate", "no card reader is selected");
        hr = E_FAIL;
    } else {
        connected = active = 1;
        status("CardActivate", card_present() ? "OK" : "no card in the reader");
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

static HRESULT DisconnectFromCard(Engine *self)
{
    pthread_mutex_lock(&lock);
    active = 0;
    status("DisconnectFromCard", "OK");
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static HRESULT DisconnectFromCardReader(Engine *self)
{
    pthread_mutex_lock(&lock);
    connected = active = 0;
    status("DisconnectFromCardReader", "OK");
    pthread_mutex_unlock(&lock);
    return S_OK;
}

/* The card number, 0 when none can be read; code -1 no reader, -2 no card, -3 card not active. */
static int card_number(short *code, const char **desc)
{
    char p[1024];
    char *text = NULL;
    int number = 0;
    reader_path(p, sizeof p, "card/number");
    if (!reader_present() || !connected) { *code = -1; *desc = "No card reader is connected"; }
    else if (!card_present()) { *code = -2; *desc = "No card in the reader"; }
    else if (!active || !(text = read_file(p))) { *code = -3; *desc = "The card is not active"; }
    else { *code = 0; *desc = "OK"; number = atoi(text); }
    free(text);
    status("ReadSmartCardNumber", *desc);
    return number;
}

static HRESULT get_ReadSmartCardNumber(Engine *self, int *out)
{
    short code;
    const char *desc;
    pthread_mutex_lock(&lock);
    *out = card_number(&code, &desc);
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static HRESULT get_ReadSmartCardNumberNew(Engine *self, short *code, BSTR *desc, int *out)
{
    const char *text;
    pthread_mutex_lock(&lock);
    *out = card_number(code, &text);
    pthread_mutex_unlock(&lock);
    return put_string(desc, text);
}

/* A record file of the active card, as the engine hands it out. */
static HRESULT card_record(const char *name, BSTR *out)
{
    char file[256], p[1024];
    char *text = NULL;
    pthread_mutex_lock(&lock);
    snprintf(file, sizeof file, "card/%s.json", name);
    reader_path(p, sizeof p, file);
    if (!card_present() || !active) status(name, "no active card");
    else if (!(text = read_file(p))) status(name, "the card holds no such record");
    else status(name, "OK");
    pthread_mutex_unlock(&lock);
    if (!text) return E_FAIL;
    put_string(out, text);
    free(text);
    return S_OK;
}

static HRESULT get_CardAndHolderData(Engine *self, BSTR *out) { return card_record("CardAndHolderData", out); }
static HRESULT get_CardContractsData(Engine *self, BSTR *out) { return card_record("CardContractsData", out); }
static HRESULT get_CardTransactions(Engine *self, BSTR *out) { return card_record("CardTransactions", out); }
static HRESULT get_SmartCardCountersValues(Engine *self, BSTR *out) { return card_record("SmartCardCountersValues", out); }
static HRESULT get_CardSpecialTransactions(Engine *self, BSTR *out) { return card_record("CardSpecialTransactions", out); }

static HRESULT get_LastStatus(Engine *self, BSTR *out)
{
    HRESULT hr;
    pthread_mutex_lock(&lock);
    hr = put_string(out, last_status);
    pthread_mutex_unlock(&lock);
    return hr;
}

/* Sends one APDU (hex) of length bytes to the active card. The card keeps what it is sent in
 * apdu.log and answers the expected length (Le) of data computed from the command, then 9000;
 * 6581 (memory failure) when it cannot keep it. */
static HRESULT WriteData(Engine *self, uint32_t length, BSTR data, BSTR *out)
{
    uint32_t units = ((uint32_t *)data)[-1] / 2, n = units / 2, i, le = 0;
    unsigned char apdu[300];
    char p[1024], hex[3] = "", reply[700] = "", *write_status = "0";
    FILE *log;
    int well_formed = units % 2 == 0 && n == length && n >= 4 && n <= sizeof apdu;
    for (i = 0; well_formed && i < units; i++) {
        uint16_t c = data[i];
        int v = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        if (v < 0) well_formed = 0;
        else apdu[i / 2] = (unsigned char)(i % 2 ? (apdu[i / 2] << 4) | v : v);
    }
    if (well_formed && n == 5) le = apdu[4];
    else if (well_formed && n > 5) {
        if (n == 6u + apdu[4]) le = apdu[n - 1];
        else if (n != 5u + apdu[4]) well_formed = 0;
    }
    pthread_mutex_lock(&lock);
    reader_path(p, sizeof p, "card/apdu.log");
    if (!card_present() || !active) { write_status = "1"; status("WriteData", "no active card"); }
    else if (!well_formed) { write_status = "2"; status("WriteData", "malformed APDU"); }
    else if (!(log = fopen(p, "a"))) { strcpy(reply, "6581"); status("WriteData", "the card could not keep the data"); }
    else {
        for (i = 0; i < n; i++) fprintf(log, "%02x", apdu[i]);
        fputc('\n', log);
        fclose(log);
        for (i = 0; i < le; i++) {
            snprintf(hex, sizeof hex, "%02x", (apdu[i % n] + apdu[(i + 1) % n] * 7 + i) & 0xFF);
            strcat(reply, hex);
        }
        strcat(reply, "9000");
        status("WriteData", "OK");
    }
    pthread_mutex_unlock(&lock);
    snprintf(p, sizeof p, "{\"WriteStatus\":\"%s\",\"OutDataSize\":%d,\"OutData\":\"%s\"}", write_status, (int)strlen(reply) / 2, reply);
    return put_string(out, p);
}

static void *engine_vtbl[] = {
    QueryInterface, AddRef, Release,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    get_VersionDetails, get_AllReaders, put_SelectReader, get_ReaderSerialNumber,
    CardActivate, DisconnectFromCard, DisconnectFromCardReader, NotImplemented /* GetContractDetails */,
    get_ReadSmartCardNumber, get_CardAndHolderData, get_CardContractsData, get_CardTransactions,
    NotImplemented /* GetCardTransactionDetails */, get_SmartCardCountersValues, WriteData,
    get_CardSpecialTransactions, get_LastStatus, get_ReadSmartCardNumberNew, get_ReadSerialNumberNew,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    Engine *engine;
    HRESULT hr;
    *out = NULL;
    if (memcmp(clsid, &CLSID_Engine, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    engine = calloc(1, sizeof *engine);
    engine->vtbl = engine_vtbl;
    engine->refs = 1;
    hr = QueryInterface(engine, iid, out);
    Release(engine);
    return hr;
}
