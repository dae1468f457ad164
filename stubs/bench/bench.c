/*
 * bench.c - one library standing in for Windows setupapi/kernel32/hid.dll, FTDI ftd2xx and
 * LibFT4222, the SmartCoder, SmartCoderPlus and SmartCoder2 coder boards, and SFP/XFP optical
 * modules. A test bench, not a driver: what is "plugged in" comes from the text file named by
 * $BENCH_FILE, re-read at every entry point that touches boards.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120
#define NCH 93                       /* channels 1..93: 191.50..196.10 THz, 50 GHz apart */
#define BMAX 32
#define MMAX 64
#define HMAX 1024
#define QMAX 16

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct {
    uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; void *hEvent; } OVERLAPPED;

static const GUID hid_guid = {0x4D1E55B2, 0xF16F, 0x11CF, {0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30}};

enum { SC1, SCP, SC2 };              /* board kinds: SmartCoder, SmartCoderPlus, SmartCoder2 */
static const char *kind_names[] = {"SmartCoder", "SmartCoderPlus", "SmartCoder2"};
static const char *usb_ids[] = {"VID_0403&PID_601C", "VID_10C4&PID_8468", "VID_1915&PID_DEB1"};
static const char *hid_ids[] = {"", "vid_10c4&pid_8468", "vid_1915&pid_deb1"};

/* first freq 191.50 THz, last 196.10 THz, spacing 50.0 GHz */
static const uint8_t grid[10] = {0x00, 0xBF, 0x13, 0x88, 0x00, 0xC4, 0x03, 0xE8, 0x01, 0xF4};

typedef struct {
    int used, xfp, tunable, on;      /* on = powered at the last sync */
    char serial[64], part[64], vendor[64];
    int channel, table, latched, stage, ptr[2];
} Module;

typedef struct {
    int used, kind, plugged, seen, gen;
    char serial[64], eeprom[6];
    int sfp, xfp;                    /* module index or -1 */
    /* everything from here on is reset when the board is plugged */
    uint8_t q[QMAX][64];             /* HID input reports */
    int qhead, qn;
    void *rbuf;                      /* pending overlapped read */
    uint32_t rn;
    OVERLAPPED *rov;
    int rowner;
    int power, txdis;                /* SmartCoder2 */
    int rxlen, rxbad, resplen, respoff, rpnum;
    uint8_t counter, rx[300], resp[300];
    uint8_t ctl[256], cptr;          /* SmartCoderPlus board-control device */
    uint8_t cmd[1024];
    int got;
    uint8_t gpio[16], gptr, eptr;    /* SmartCoder GPIO expander and EEPROM */
} Board;

enum { H_FREE, H_FILE, H_EVENT, H_FT };
typedef struct { int type, board, gen, manual, signalled; uint8_t i2cstat; } Handle;

typedef struct { char id[160], path[200]; } Dev;
typedef struct { int n; Dev d[]; } DevList;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static Module mods[MMAX];
static Board boards[BMAX];
static Handle hs[HMAX];

static void lock(void) { pthread_mutex_lock(&mu); }
static void unlock(void) { pthread_mutex_unlock(&mu); }
static int fail(int err) { errno = err; return 0; }

/* ---- handles ---- */
static void *h_new(int type, int board)
{
    for (int i = 0; i < HMAX; i++)
        if (hs[i].type == H_FREE) {
            memset(&hs[i], 0, sizeof hs[i]);
            hs[i].type = type, hs[i].board = board, hs[i].i2cstat = 0x20;
            hs[i].gen = board >= 0 ? boards[board].gen : 0;
            return (void *)(uintptr_t)(0x1000 + i);
        }
    return NULL;
}

static int h_idx(void *h) { return (int)((uintptr_t)h - 0x1000); }

static Handle *h_get(void *h, int type)
{
    uintptr_t i = (uintptr_t)h - 0x1000;
    return i < HMAX && hs[i].type == type ? &hs[i] : NULL;
}

/* the handle's board, or NULL if it was unplugged since the handle was opened */
static Board *h_board(Handle *x)
{
    Board *b = &boards[x->board];
    return b->plugged && b->gen == x->gen ? b : NULL;
}

static void ev_set(void *h)
{
    Handle *x = h_get(h, H_EVENT);
    if (x) x->signalled = 1;
    pthread_cond_broadcast(&cv);
}

static void complete(OVERLAPPED *ov, uintptr_t n, uintptr_t status)
{
    ov->Internal = status, ov->InternalHigh = n;
    ev_set(ov->hEvent);
}

/* ---- bench file ---- */
static int powered(Board *b)
{
    if (b->kind == SC2) return b->power;
    if (b->kind == SCP) return b->ctl[0x94] != 0;
    return (b->gpio[4] & 0x80) && !(b->gpio[12] & 0x80);   /* PWR_ON latched high and an output */
}

/* modules that lost power since the last sync get their volatile state reset */
static void sync_power(void)
{
    int now[MMAX] = {0};
    for (int i = 0; i < BMAX; i++) {
        Board *b = &boards[i];
        if (b->used && b->plugged && powered(b)) {
            if (b->sfp >= 0) now[b->sfp] = 1;
            if (b->xfp >= 0) now[b->xfp] = 1;
        }
    }
    for (int i = 0; i < MMAX; i++) {
        if (mods[i].on && !now[i]) mods[i].table = mods[i].latched = 0;
        mods[i].on = now[i];
    }
}

static void plug(Board *b)
{
    b->plugged = 1, b->gen++;
    memset(&b->q, 0, sizeof *b - offsetof(Board, q));
    b->rowner = -1, b->txdis = 1, b->ctl[0x9A] = 0xFF;
    memset(b->gpio + 12, 0xFF, 3);
}

static void reload(void)
{
    static char buf[65536];
    size_t n = 0;
    const char *fn = getenv("BENCH_FILE");
    FILE *f = fn ? fopen(fn, "r") : NULL;
    if (f) n = fread(buf, 1, sizeof buf - 1, f), fclose(f);
    buf[n] = 0;
    for (int i = 0; i < BMAX; i++) boards[i].seen = 0;

    Board *cur = NULL;
    char *sl, *line;
    for (line = strtok_r(buf, "\n", &sl); line; line = strtok_r(NULL, "\n", &sl)) {
        char *t[6], *st, *c = strchr(line, '#');
        int nt = 0;
        if (c) *c = 0;
        for (c = strtok_r(line, " \t\r", &st); c && nt < 6; c = strtok_r(NULL, " \t\r", &st)) t[nt++] = c;
        if (nt >= 3 && !strcmp(t[0], "board")) {
            int k = 0, fr = -1, i;
            while (k < 3 && strcmp(t[1], kind_names[k])) k++;
            cur = NULL;
            if (k == 3) continue;
            for (i = 0; i < BMAX; i++) {
                if (boards[i].used && boards[i].kind == k && !strcmp(boards[i].serial, t[2])) break;
                if (!boards[i].used && fr < 0) fr = i;
            }
            if (i == BMAX) {
                if (fr < 0) continue;
                i = fr;
                memset(&boards[i], 0, sizeof boards[i]);
                boards[i].used = 1, boards[i].kind = k;
                snprintf(boards[i].serial, sizeof boards[i].serial, "%s", t[2]);
            }
            cur = &boards[i], cur->seen = 1;
            if (!cur->plugged) plug(cur);
            cur->sfp = cur->xfp = -1;
            snprintf(cur->eeprom, sizeof cur->eeprom, "%.5s", nt >= 4 ? t[3] : "00000");
        } else if (nt >= 5 && cur && (!strcmp(t[0], "SFP") || !strcmp(t[0], "XFP"))) {
            int x = t[0][0] == 'X', fr = -1, i;
            for (i = 0; i < MMAX; i++) {
                if (mods[i].used && mods[i].xfp == x && !strcmp(mods[i].serial, t[1])) break;
                if (!mods[i].used && fr < 0) fr = i;
            }
            if (i == MMAX) {
                if (fr < 0) continue;
                i = fr;
                memset(&mods[i], 0, sizeof mods[i]);
                mods[i].used = 1, mods[i].xfp = x, mods[i].channel = 1;
                snprintf(mods[i].serial, sizeof mods[i].serial, "%s", t[1]);
            }
            snprintf(mods[i].part, sizeof mods[i].part, "%s", t[2]);
            snprintf(mods[i].vendor, sizeof mods[i].vendor, "%s", t[3]);
            mods[i].tunable = !strcmp(t[4], "tunable");
            if (x) cur->xfp = i;
            else cur->sfp = i;
        }
    }
    for (int i = 0; i < BMAX; i++)
        if (boards[i].used && boards[i].plugged && !boards[i].seen) boards[i].plugged = 0;
    sync_power();
}

/* ---- modules ---- */
static int in(int r, int lo, int n) { return r >= lo && r < lo + n; }
static uint8_t pad16(const char *s, int i) { return i < (int)strlen(s) ? (uint8_t)s[i] : ' '; }

/* one byte of a read transaction (latched status clears when read) */
static uint8_t mod_get(Module *m, int a2, int r)
{
    int v;
    if (m->xfp) {
        if (in(r, 60, 10)) return m->tunable ? grid[r - 60] : 0;
        if (r == 85) return v = m->latched, m->latched = 0, v;
        if (r == 112 || r == 113) return r == 112 ? m->channel >> 8 : m->channel & 0xFF;
        if (in(r, 148, 16)) return pad16(m->vendor, r - 148);
        if (in(r, 168, 16)) return pad16(m->part, r - 168);
        if (in(r, 196, 16)) return pad16(m->serial, r - 196);
        return 0;
    }
    if (!a2) {
        if (in(r, 20, 16)) return pad16(m->vendor, r - 20);
        if (in(r, 40, 16)) return pad16(m->part, r - 40);
        if (in(r, 68, 16)) return pad16(m->serial, r - 68);
        return 0;
    }
    if (r == 127) return m->table;
    if (r < 128 || m->table != 2 || !m->tunable) return 0;
    if (in(r, 132, 10)) return grid[r - 132];
    if (r == 144 || r == 145) return r == 144 ? m->channel >> 8 : m->channel & 0xFF;
    if (r == 172) return v = m->latched, m->latched = 0, v;
    return 0;
}

/* one byte of a write transaction; returns 1 when the channel's low byte was written */
static int mod_put(Module *m, int a2, int r, uint8_t v)
{
    int hi = m->xfp ? 112 : 144;
    if (!m->xfp && a2 && r == 127) {     /* table select */
        if (m->tunable) m->table = v;
        return 0;
    }
    if (!m->tunable || (!m->xfp && (!a2 || m->table != 2))) return 0;
    if (r == hi) m->stage = (m->stage & 0xFF) | v << 8;
    if (r == hi + 1) m->stage = (m->stage & 0xFF00) | v;
    return r == hi + 1;
}

static void mod_xfer(Module *m, int a2, int rd, uint8_t *d, int n)
{
    int *p = &m->ptr[a2], apply = 0;
    if (rd) {
        for (int i = 0; i < n; i++, *p = (*p + 1) & 0xFF) d[i] = mod_get(m, a2, *p);
        return;
    }
    if (n == 0) return;
    *p = d[0], m->stage = m->channel;
    for (int i = 1; i < n; i++, *p = (*p + 1) & 0xFF) apply |= mod_put(m, a2, *p, d[i]);
    if (!apply) return;
    if (m->stage >= 1 && m->stage <= NCH) m->channel = m->stage, m->latched |= 0x08;   /* new channel acquired */
    else m->latched |= 0x10;                                                          /* bad channel requested */
}

/* ---- board I2C buses ---- */
static uint32_t get24(const uint8_t *p) { return p[0] | p[1] << 8 | (uint32_t)p[2] << 16; }

/* GPIO expander input ports: external level for inputs, output latch for outputs */
static uint32_t gpio_in(Board *b)
{
    uint32_t ext = 0xFFFFFF & ~0x80u, cfg = get24(b->gpio + 12), out = get24(b->gpio + 4);
    if (b->sfp >= 0) ext &= ~(1u << 1);
    if (b->xfp >= 0) ext &= ~(1u << 10);
    return (ext & cfg) | (out & ~cfg);
}

static void gpio_xfer(Board *b, int rd, uint8_t *d, int n)
{
    int i = 0;
    if (!rd && n) b->gptr = d[i++];      /* command byte: bit 7 auto-increment, low 7 bits register */
    for (; i < n; i++) {
        int r = b->gptr & 0x7F, o = (r & 3) + 1;
        if (rd) d[i] = r < 3 ? (uint8_t)(gpio_in(b) >> (8 * r)) : r < 16 ? b->gpio[r] : 0;
        else if (r >= 4 && r < 16) b->gpio[r] = d[i];
        if (b->gptr & 0x80) b->gptr = 0x80 | (r & ~3) | (o >= 3 ? 0 : o);   /* stays within the 3-byte group */
    }
}

/* one I2C transaction on the board's bus; returns 1 on ACK */
static int bus(Board *b, int addr, int rd, uint8_t *d, int n)
{
    int ack = 1, i;
    if (addr == 0x50 || addr == 0x51) {
        /* both slots share the bus: the SFP answers first, an XFP only at 0x50 */
        int m = !powered(b) ? -1 : b->sfp >= 0 ? b->sfp : addr == 0x50 ? b->xfp : -1;
        if (m < 0) return 0;
        mod_xfer(&mods[m], addr == 0x51, rd, d, n);
    } else if (b->kind == SC1 && addr == 0x22) {
        gpio_xfer(b, rd, d, n);
    } else if (b->kind == SC1 && addr == 0x57) {
        if (!rd && n) b->eptr = d[0];
        for (i = 0; rd && i < n; i++, b->eptr++)
            d[i] = b->eptr >= 8 && b->eptr < 13 ? (uint8_t)b->eeprom[b->eptr - 8] : 0xFF;
    } else if (b->kind == SCP && addr == 0x60) {
        if (!rd && n) b->cptr = d[0];
        for (i = rd ? 0 : 1; i < n; i++, b->cptr++) {
            if (rd) d[i] = b->cptr == 0x95 ? (b->sfp >= 0) | (b->xfp >= 0) << 1 : b->ctl[b->cptr];
            else if (b->cptr != 0x95) b->ctl[b->cptr] = d[i];
        }
    } else {
        ack = 0;
    }
    if (!rd) sync_power();
    return ack;
}

/* ---- HID input reports ---- */
static void hid_queue(Board *b, const uint8_t *rep)
{
    if (b->rov) {                        /* complete the pending read */
        uint32_t n = b->rn < 64 ? b->rn : 64;
        memcpy(b->rbuf, rep, n);
        complete(b->rov, n, 0);
        b->rov = NULL;
    } else if (b->qn < QMAX) {
        memcpy(b->q[(b->qhead + b->qn++) % QMAX], rep, 64);
    }
}

/* ---- SmartCoder2 ---- */
static uint16_t crc16(const uint8_t *p, int n)   /* CRC-16/CCITT-FALSE */
{
    uint16_t c = 0xFFFF;
    while (n-- > 0) {
        c ^= *p++ << 8;
        for (int k = 0; k < 8; k++) c = c & 0x8000 ? (c << 1) ^ 0x1021 : c << 1;
    }
    return c;
}

/* queue the next packet of the current response message */
static void sc2_next(Board *b)
{
    uint8_t rep[64] = {0xF2};
    int len = b->resplen - b->respoff;
    if (len > 60) len = 60;
    rep[1] = (b->rpnum++ & 0x3F) | (b->respoff == 0 ? 0x40 : 0) | (b->respoff + len >= b->resplen ? 0x80 : 0);
    rep[2] = len, rep[3 + len] = b->counter++;
    memcpy(rep + 3, b->resp + b->respoff, len);
    b->respoff += len;
    hid_queue(b, rep);
}

static void sc2_send(Board *b, const uint8_t *p, int n)
{
    uint16_t c = crc16(p, n);
    b->resp[0] = n >> 8, b->resp[1] = n;
    memcpy(b->resp + 2, p, n);
    b->resp[2 + n] = c >> 8, b->resp[3 + n] = c;
    b->resplen = n + 4, b->respoff = b->rpnum = 0;
    sc2_next(b);
}

static void sc2_command(Board *b, const uint8_t *p, int n)
{
    uint8_t c[300] = {0}, r[260] = {0};
    int rn = 1;
    memcpy(c, p, n);
    switch (n ? c[0] : 0) {
    case 0x12:                                                      /* OPTICSPRESENT_READ */
        r[1] = b->sfp >= 0 ? (b->xfp >= 0 ? 0xFF : 1) : b->xfp >= 0 ? 2 : 0, rn = 2; break;
    case 0x14: r[1] = b->power, rn = 2; break;                      /* POWER_READ */
    case 0x15: b->power = c[1] != 0, sync_power(); break;           /* POWER_WRITE */
    case 0x16: r[1] = b->txdis, rn = 2; break;                      /* TXDISABLE_READ */
    case 0x17: b->txdis = c[1] != 0; break;                         /* TXDISABLE_WRITE */
    case 0x30:                           /* I2C_READ */
        if (bus(b, c[2], 1, r + 1, c[3])) rn = 1 + c[3];
        else r[0] = 0x31;
        break;
    case 0x31:                           /* I2C_WRITE */
        if (!bus(b, c[2], 0, c + 3, n > 3 ? n - 3 : 0)) r[0] = 0x31;
        break;
    case 0x32:                           /* I2C_ACKPOLL */
        if (!bus(b, c[2], 0, NULL, 0)) r[0] = 0x31;
        break;
    default: r[0] = 0x21;
    }
    sc2_send(b, r, rn);
}

static void sc2_report(Board *b, const uint8_t *rep)
{
    static const uint8_t cont = 0x01, badcrc = 0x17;
    int f = rep[1], len = rep[2], n;
    uint8_t *p = b->rx + 2;
    if (rep[0] != 0xF1) return;
    if (f & 0x40) b->rxlen = b->rxbad = 0;
    if (len > 60 || b->rxlen + len > (int)sizeof b->rx) b->rxbad = 1;
    else memcpy(b->rx + b->rxlen, rep + 3, len), b->rxlen += len;
    if (!(f & 0x80)) {                   /* more packets to come */
        sc2_send(b, &cont, 1);
        return;
    }
    n = b->rxlen - 4, b->rxlen = 0;
    if (b->rxbad || n < 0 || (b->rx[0] << 8 | b->rx[1]) != n || crc16(p, n) != (p[n] << 8 | p[n + 1]))
        sc2_send(b, &badcrc, 1);
    else if (n == 1 && p[0] == 0x01 && b->respoff < b->resplen)
        sc2_next(b);                     /* CONTINUE: next response packet */
    else sc2_command(b, p, n);
}

/* ---- SmartCoderPlus ---- */
static void scp_command(Board *b, int total)
{
    uint8_t *c = b->cmd, rep[64] = {0x01}, *pl = rep + 2, st = 0xE0;
    int nd = 0, sum = 0, i, ok = total >= 7 && total <= (int)sizeof b->cmd && c[0] == 0xEF &&
                                (c[2] << 8 | c[3]) == total - 4;
    for (i = 0; ok && i < total - 1; i++) sum += c[i];
    memcpy(pl, c, total < 8 ? total : 8);
    if (!ok || (sum & 0xFF) != c[total - 1]) st = 0xE2;
    else {
        int dev = c[5] >> 1, na = total - 7, cnt = c[8] << 8 | c[9];
        uint8_t *a = c + 6;
        switch (c[4]) {
        case 0xF1:                       /* READ at register */
        case 0xF2:                       /* RAW_READ */
            if (na < 4 || cnt > 52) st = 0xE2;
            else if ((c[4] == 0xF1 && !bus(b, dev, 0, a + 1, 1)) || !bus(b, dev, 1, pl + 9, cnt)) st = 0xE1;
            else nd = cnt;
            break;
        case 0xF0:                       /* WRITE: [addr lo][data...] is one transaction */
            if (na < 2) st = 0xE2;
            else if (!bus(b, dev, 0, a + 1, na - 1)) st = 0xE1;
            break;
        case 0xF3:                       /* DEVICE probe */
            if (!bus(b, dev, 0, NULL, 0)) st = 0xE1;
            break;
        default: st = 0xE2;
        }
    }
    pl[8] = st, rep[1] = 10 + nd;
    for (i = 0, sum = 0; i < 9 + nd; i++) sum += pl[i];
    pl[9 + nd] = sum;
    hid_queue(b, rep);
}

static void scp_report(Board *b, const uint8_t *rep)
{
    int total = rep[1] << 8 | rep[2], len = rep[4] > 59 ? 59 : rep[4];
    if (rep[0] != 0x02) return;
    if (rep[3] == 0) b->got = 0;
    if (b->got + len <= (int)sizeof b->cmd) memcpy(b->cmd + b->got, rep + 5, len);
    b->got += len;
    if (b->got >= total) scp_command(b, total), b->got = 0;
}

/* ---- setupapi.dll ---- */
static void hid_path(Board *b, char *out, size_t n)
{
    snprintf(out, n, "\\\\?\\hid#%s#6&%s&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", hid_ids[b->kind], b->serial);
}

static void dev_add(DevList *l, const char *id, const char *path, const char *enumr)
{
    size_t k = enumr ? strlen(enumr) : 0;
    if (k && (strncasecmp(id, enumr, k) || id[k] != '\\')) return;
    Dev *d = &l->d[l->n++];
    snprintf(d->id, sizeof d->id, "%s", id);
    snprintf(d->path, sizeof d->path, "%s", path);
}

void *SetupDiGetClassDevs(const GUID *g, const char *enumr, void *hwnd, uint32_t flags)
{
    (void)g, (void)hwnd, (void)flags;
    lock();
    reload();
    DevList *l = calloc(1, sizeof *l + 2 * BMAX * sizeof(Dev));
    for (int i = 0; l && i < BMAX; i++) {
        Board *b = &boards[i];
        char id[160], path[200];
        if (!b->used || !b->plugged) continue;
        snprintf(id, sizeof id, "USB\\%s\\%s", usb_ids[b->kind],
                 b->kind == SC1 && !strcmp(b->serial, "-") ? "5&1A2B3C4D&0&1" : b->serial);
        dev_add(l, id, "", enumr);
        if (b->kind != SC1) {
            snprintf(id, sizeof id, "HID\\%s\\6&%s&0&0000", usb_ids[b->kind], b->serial);
            hid_path(b, path, sizeof path);
            dev_add(l, id, path, enumr);
        }
    }
    unlock();
    return l ? (void *)l : INVALID_HANDLE;
}

int SetupDiEnumDeviceInfo(void *list, uint32_t index, SP_DEVINFO_DATA *d)
{
    if (index >= (uint32_t)((DevList *)list)->n) return fail(259);
    d->DevInst = index + 1;
    return 1;
}

int SetupDiGetDeviceInstanceId(void *list, SP_DEVINFO_DATA *d, char *buf, int chars, int *required)
{
    DevList *l = list;
    if (d->DevInst < 1 || d->DevInst > (uint32_t)l->n) return fail(87);
    const char *id = l->d[d->DevInst - 1].id;
    int need = strlen(id) + 1;
    if (required) *required = need;
    if (!buf || chars < need) return fail(122);
    memcpy(buf, id, need);
    return 1;
}

/* the k-th HID child (device with an interface path) in the list */
static Dev *nth_if(DevList *l, uintptr_t k)
{
    for (int i = 0; i < l->n; i++)
        if (l->d[i].path[0] && k-- == 0) return &l->d[i];
    return NULL;
}

int SetupDiEnumDeviceInterfaces(void *list, void *dev, const GUID *g, uint32_t index, SP_DEVICE_INTERFACE_DATA *d)
{
    (void)dev;
    if (!g || memcmp(g, &hid_guid, sizeof *g) || !nth_if(list, index)) return fail(259);
    d->InterfaceClassGuid = hid_guid, d->Flags = 1, d->Reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *list, SP_DEVICE_INTERFACE_DATA *d, void *detail, uint32_t size,
                                    uint32_t *required, void *dev)
{
    (void)dev;
    Dev *v = nth_if(list, d->Reserved);
    if (!v) return fail(87);
    uint32_t need = 4 + strlen(v->path) + 1;
    if (required) *required = need;
    if (!detail || size < need) return fail(122);
    memcpy((char *)detail + 4, v->path, need - 4);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *list)
{
    free(list);
    return 1;
}

/* ---- hid.dll ---- */
void HidD_GetHidGuid(GUID *g) { *g = hid_guid; }

int HidD_GetPreparsedData(void *h, void **pp)
{
    lock();
    Handle *x = h_get(h, H_FILE);
    unlock();
    if (!x) return fail(6);
    return (*pp = malloc(16)) ? 1 : fail(8);
}

int HidD_FreePreparsedData(void *pp)
{
    free(pp);
    return 1;
}

/* the board's USB serial number in UTF-16, null-terminated; len counts bytes */
int HidD_GetSerialNumberString(void *h, uint16_t *buf, uint32_t len)
{
    lock();
    Handle *x = h_get(h, H_FILE);
    Board *b = x ? h_board(x) : NULL;
    size_t n = b ? strlen(b->serial) : 0;
    int ok = b && len >= 2 * (n + 1);
    for (size_t i = 0; ok && i <= n; i++) buf[i] = (uint8_t)b->serial[i];
    unlock();
    return ok ? 1 : fail(b ? 122 : 6);
}

int HidP_GetCaps(void *pp, uint16_t *caps)
{
    if (!pp) return (int)0xC0110001;     /* HIDP_STATUS_INVALID_PREPARSED_DATA */
    memset(caps, 0, 32 * sizeof *caps);
    caps[0] = 1, caps[1] = 0xFF00;       /* Usage, UsagePage */
    caps[2] = caps[3] = 64;              /* input / output report length */
    return 0x00110000;                   /* HIDP_STATUS_SUCCESS */
}

/* ---- kernel32 ---- */
void *CreateFile(const char *path, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags,
                 void *tmpl)
{
    (void)access, (void)share, (void)sec, (void)disp, (void)flags, (void)tmpl;
    void *h = INVALID_HANDLE;
    int err = 2;
    lock();
    reload();
    for (int i = 0; path && i < BMAX; i++) {
        Board *b = &boards[i];
        char p[200];
        if (!b->used || !b->plugged || b->kind == SC1) continue;
        hid_path(b, p, sizeof p);
        if (strcasecmp(p, path)) continue;
        int shared = 0;                  /* another open handle keeps the board's queue and protocol */
        for (int k = 0; k < HMAX; k++) shared |= hs[k].type == H_FILE && hs[k].board == i && hs[k].gen == b->gen;
        if (!(h = h_new(H_FILE, i))) h = INVALID_HANDLE, err = 4;   /* ERROR_TOO_MANY_OPEN_FILES */
        if (!shared) {
            b->qn = b->rxlen = b->rxbad = b->resplen = b->respoff = b->got = 0;   /* fresh queue and protocol */
            b->rov = NULL;
        }
        break;
    }
    unlock();
    if (h == INVALID_HANDLE) errno = err;
    return h;
}

/* drop the handle's pending read, completing it as cancelled */
static void cancel_read(void *h, Handle *x)
{
    Board *b = &boards[x->board];
    if (b->rov && b->rowner == h_idx(h)) complete(b->rov, 0, STATUS_CANCELLED), b->rov = NULL;
}

int CloseHandle(void *h)
{
    int ok = 1;
    lock();
    Handle *x = h_get(h, H_FILE);
    if (x) cancel_read(h, x);
    else if (!(x = h_get(h, H_EVENT))) ok = 0;
    if (x) x->type = H_FREE;
    unlock();
    return ok ? 1 : fail(6);
}

void *CreateEvent(void *sec, int manual, int initial, const char *name)
{
    (void)sec, (void)name;
    lock();
    void *h = h_new(H_EVENT, -1);
    if (h) h_get(h, H_EVENT)->manual = manual, h_get(h, H_EVENT)->signalled = initial != 0;
    unlock();
    if (!h) errno = 8;
    return h;
}

uint32_t WaitForSingleObject(void *h, uint32_t ms)
{
    struct timespec dl;
    uint32_t r = 0x102;                  /* WAIT_TIMEOUT */
    int timedout = 0;
    clock_gettime(CLOCK_REALTIME, &dl);
    dl.tv_sec += ms / 1000, dl.tv_nsec += (long)(ms % 1000) * 1000000;
    if (dl.tv_nsec >= 1000000000) dl.tv_sec++, dl.tv_nsec -= 1000000000;
    lock();
    for (;;) {
        Handle *x = h_get(h, H_EVENT);
        if (!x) {
            r = 0xFFFFFFFF;              /* WAIT_FAILED */
            break;
        }
        if (x->signalled) {
            if (!x->manual) x->signalled = 0;
            r = 0;
            break;
        }
        if (ms == 0 || timedout) break;
        if (ms == 0xFFFFFFFF) pthread_cond_wait(&cv, &mu);
        else timedout = pthread_cond_timedwait(&cv, &mu, &dl) == ETIMEDOUT;
    }
    unlock();
    if (r == 0xFFFFFFFF) errno = 6;
    return r;
}

int ReadFile(void *h, void *buf, uint32_t n, uint32_t *nread, OVERLAPPED *ov)
{
    int err = 0;
    lock();
    reload();
    Handle *x = h_get(h, H_FILE);
    Board *b = x ? h_board(x) : NULL;
    if (!x) err = 6;
    else if (!b) err = 1167;
    else if (!ov) err = 87;
    else if (b->qn) {
        uint32_t c = n < 64 ? n : 64;
        memcpy(buf, b->q[b->qhead], c);
        b->qhead = (b->qhead + 1) % QMAX, b->qn--;
        if (nread) *nread = c;
        complete(ov, c, 0);
    } else {                             /* pend until the board queues a report */
        Handle *e = h_get(ov->hEvent, H_EVENT);
        b->rbuf = buf, b->rn = n, b->rov = ov, b->rowner = h_idx(h);
        ov->Internal = STATUS_PENDING, ov->InternalHigh = 0;
        if (e) e->signalled = 0;
        if (nread) *nread = 0;
        err = 997;
    }
    unlock();
    return err ? fail(err) : 1;
}

int WriteFile(void *h, const void *buf, uint32_t n, uint32_t *nwritten, OVERLAPPED *ov)
{
    int err = 0;
    lock();
    reload();
    Handle *x = h_get(h, H_FILE);
    Board *b = x ? h_board(x) : NULL;
    if (!x) err = 6;
    else if (!b) err = 1167;
    else if (n < 64) err = 87;           /* ERROR_INVALID_PARAMETER */
    else {
        if (b->kind == SC2) sc2_report(b, buf);
        else scp_report(b, buf);
        if (nwritten) *nwritten = n;
        if (ov) complete(ov, n, 0);
    }
    unlock();
    return err ? fail(err) : 1;
}

int GetOverlappedResult(void *h, OVERLAPPED *ov, uint32_t *n, int wait)
{
    (void)h;
    lock();
    while (wait && ov->Internal == STATUS_PENDING) pthread_cond_wait(&cv, &mu);
    uintptr_t st = ov->Internal;
    if (st != STATUS_PENDING && n) *n = ov->InternalHigh;
    unlock();
    if (st == STATUS_PENDING) return fail(996);   /* ERROR_IO_INCOMPLETE */
    return st == 0 ? 1 : fail(995);
}

int CancelIo(void *h)
{
    lock();
    Handle *x = h_get(h, H_FILE);
    if (x) cancel_read(h, x);
    unlock();
    return x ? 1 : fail(6);
}

void *LoadLibrary(const char *name)
{
    char p[4096], *s;
    Dl_info di;
    if (!name) return NULL;
    snprintf(p, sizeof p, "%s", name);
    for (s = p; *s; s++) if (*s == '\\') *s = '/';
    if (!strchr(p, '/') && dladdr((void *)LoadLibrary, &di) && di.dli_fname && (s = strrchr(di.dli_fname, '/')))
        snprintf(p, sizeof p, "%.*s/%s", (int)(s - di.dli_fname), di.dli_fname, name);
    void *lib = dlopen(p, RTLD_NOW);
    if (!lib) errno = 126;               /* ERROR_MOD_NOT_FOUND */
    return lib;
}

void *GetProcAddress(void *lib, const char *name)
{
    void *f = dlsym(lib, name);
    if (!f) errno = 127;                 /* ERROR_PROC_NOT_FOUND */
    return f;
}

int FreeLibrary(void *lib)
{
    dlclose(lib);
    return 1;
}

/* ---- ftd2xx / LibFT4222 ---- */
static void d2xx_serial(Board *b, char *out, size_t n)
{
    snprintf(out, n, "%sA", strcmp(b->serial, "-") ? b->serial : "");
}

int FT_OpenEx(const char *arg, uint32_t flags, void **h)
{
    int st = 2;                          /* FT_DEVICE_NOT_FOUND */
    lock();
    reload();
    for (int i = 0; arg && flags == 1 && i < BMAX; i++) {
        char s[80];
        if (!boards[i].used || !boards[i].plugged || boards[i].kind != SC1) continue;
        d2xx_serial(&boards[i], s, sizeof s);
        if (!strcmp(s, arg)) {
            st = (*h = h_new(H_FT, i)) ? 0 : 5;   /* FT_INSUFFICIENT_RESOURCES */
            break;
        }
    }
    unlock();
    return st;
}

int FT_Close(void *h)
{
    lock();
    Handle *x = h_get(h, H_FT);
    if (x) x->type = H_FREE;
    unlock();
    return x ? 0 : 1;
}

/* lock, reload and resolve an FT handle: 0 ok, 1 invalid handle, 4 I/O error (unplugged) */
static int ft_begin(void *h, Handle **x, Board **b)
{
    lock();
    reload();
    if (!(*x = h_get(h, H_FT))) return 1;
    return (*b = h_board(*x)) ? 0 : 4;
}

int FT_GetDeviceInfo(void *h, int *type, uint32_t *id, char *serial, char *desc, void *dummy)
{
    (void)dummy;
    Handle *x; Board *b = NULL;
    int st = ft_begin(h, &x, &b);
    if (!st) {
        char s[80];
        d2xx_serial(b, s, sizeof s);
        if (type) *type = 10;            /* FT_DEVICE_4222H_0 */
        if (id) *id = 0x0403601C;
        if (serial) snprintf(serial, 16, "%.15s", s);
        if (desc) snprintf(desc, 64, "FT4222 A");
    }
    unlock();
    return st;
}

static int ft_simple(void *h)
{
    Handle *x; Board *b = NULL;
    int st = ft_begin(h, &x, &b);
    unlock();
    return st;
}

int FT4222_UnInitialize(void *h) { return ft_simple(h); }
int FT4222_SetSuspendOut(void *h, int enable) { (void)enable; return ft_simple(h); }
int FT4222_I2CMaster_Init(void *h, uint32_t kbps) { (void)kbps; return ft_simple(h); }

int FT4222_I2CMaster_Write(void *h, uint16_t addr, const uint8_t *buf, uint16_t n, uint16_t *sent)
{
    Handle *x; Board *b = NULL;
    int st = ft_begin(h, &x, &b);
    if (!st) {
        int ack = bus(b, addr, 0, (uint8_t *)buf, n);
        if (sent) *sent = ack ? n : 0;
        x->i2cstat = ack ? 0x20 : 0x26;  /* IDLE, or IDLE|ERROR|ADDRESS_NACK */
    }
    unlock();
    return st;
}

int FT4222_I2CMaster_Read(void *h, uint16_t addr, uint8_t *buf, uint16_t n, uint16_t *got)
{
    Handle *x; Board *b = NULL;
    int st = ft_begin(h, &x, &b);
    if (!st) {
        int ack = bus(b, addr, 1, buf, n);
        if (got) *got = ack ? n : 0;
        x->i2cstat = ack ? 0x20 : 0x26;
    }
    unlock();
    return st;
}

int FT4222_I2CMaster_GetStatus(void *h, uint8_t *status)
{
    Handle *x; Board *b = NULL;
    int st = ft_begin(h, &x, &b);
    if (!st && status) *status = x->i2cstat;
    unlock();
    return st;
}

/* ---- test hook ---- */
int bench_board_lines(const char *serial)
{
    int r = -1;
    lock();
    reload();
    for (int i = 0; serial && i < BMAX; i++) {
        Board *b = &boards[i];
        if (!b->used || !b->plugged || strcmp(b->serial, serial)) continue;
        r = powered(b);
        if (b->kind == SC2) r |= b->txdis == 0 ? 6 : 0;
        else if (b->kind == SCP) r |= b->ctl[0x9A] != 0xFF ? 6 : 0;
        else r |= (b->gpio[4] & 0x04 ? 2 : 0) | (b->gpio[5] & 0x20 ? 4 : 0);
        break;
    }
    unlock();
    return r;
}
