/* Stand-in for declcftusb3.dll, the native driver of the USB3 RF signal-generator board, and
 * for the board itself (a device). One board; its registers, DDR, TF pages and MCU tables are
 * kept in memory. Only the functions that Usb3Device's public calls reach are exported.
 * Built with gcc into libdeclcftusb3.so, which Mono loads for [DllImport("declcftusb3.dll")]. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define BOARD ((void *)0x5EB0A4D)
#define PAGE 512
#define TF_PAGES 65536
#define DDR_BYTES (64u << 20)
#define ALC_BYTES (1u << 24)
#define QMC_VALUES 65536

static const char serial[] = "SG-0001";
static const char *idn[3] = { "SG6000", "A1B2C3D4E5F6", "V1.02-2026-1214" };

static uint32_t regs[256];
static uint8_t *tf, *ddr, *alc;
static int16_t qmc[QMC_VALUES], staged[256];
static int staged_count;
static uint32_t alc_address;
static uint32_t freq_low, freq_high;
static int16_t power;
static uint8_t rf, mod, ext_ref;
static int clock_chunk;
static uint32_t reply;

static int board(void *h)
{
    if (h != BOARD)
        return 0;
    if (!tf) {
        tf = calloc(TF_PAGES, PAGE);
        ddr = calloc(DDR_BYTES, 1);
        alc = calloc(ALC_BYTES, 1);
    }
    return tf && ddr && alc;
}

static uint32_t bytes3(const uint8_t *c) { return c[1] | c[2] << 8 | (uint32_t)c[3] << 16; }
/* Byte 0 of every reply is 1, so a set command's reply leaves 1 modulo 8. */
static uint32_t answer(uint32_t value) { return 1u | (value & 0xFFFFFF) << 8; }

int GetActiveDevices(void) { return 1; }

int GetSerial(uint8_t *out, uint8_t index)
{
    if (index != 0)
        return 0;
    memset(out, 0, 16);
    memcpy(out, serial, sizeof serial - 1);
    return 1;
}

int GetHandelByIndex(uint8_t index, void **handle)
{
    if (index != 0)
        return 0;
    *handle = BOARD;
    return 1;
}

int InitGPIO(void *h) { return board(h); }
int RestDevice(void *h, uint64_t ms) { (void)ms; return board(h); }
int UnLink(void *h) { return board(h); }
int CloseHandel(void *h) { return board(h); }

int LinkDevice(void *h, uint8_t *ack)
{
    if (!board(h))
        return 0;
    memcpy(ack, "ACK", 4);
    return 1;
}

int ReadReg(void *h, uint8_t address, uint32_t *value)
{
    if (!board(h))
        return 0;
    *value = regs[address];
    return 1;
}

int WriteReg(void *h, uint8_t address, uint32_t value)
{
    if (!board(h))
        return 0;
    regs[address] = value;
    return 1;
}

/* VID, PID, the manufacturer's text, then two USB string descriptors (length, type 3, UTF-16). */
int GetConfig(void *h, uint8_t *conf)
{
    static const char *texts[3] = { "Bench Instruments", "RF Signal Generator", serial };
    int pos = 4, i, t;
    if (!board(h))
        return 0;
    memset(conf, 0, 128);
    conf[0] = 0xB4; conf[1] = 0x04; conf[2] = 0xF1; conf[3] = 0x00;
    for (t = 0; t < 3; t++) {
        if (t > 0) {
            conf[pos++] = (uint8_t)(2 + 2 * strlen(texts[t]));
            conf[pos++] = 3;
        }
        for (i = 0; texts[t][i]; i++) {
            conf[pos++] = (uint8_t)texts[t][i];
            conf[pos++] = 0;
        }
    }
    return 1;
}

int TFRead(void *h, uint32_t address, uint8_t *data)
{
    if (!board(h) || address >= TF_PAGES)
        return 0;
    memcpy(data, tf + (size_t)address * PAGE, PAGE);
    return PAGE;
}

int TFWrite(void *h, uint32_t address, const uint8_t *data)
{
    if (!board(h) || address >= TF_PAGES)
        return 0;
    memcpy(tf + (size_t)address * PAGE, data, PAGE);
    return 1;
}

int TFReadPages(void *h, uint32_t address, uint32_t count, uint8_t *data)
{
    if (!board(h) || address + (uint64_t)count > TF_PAGES)
        return 0;
    memcpy(data, tf + (size_t)address * PAGE, (size_t)count * PAGE);
    return 1;
}

int TFWritePages(void *h, uint32_t address, uint32_t count, const uint8_t *data)
{
    if (!board(h) || address + (uint64_t)count > TF_PAGES)
        return 0;
    memcpy(tf + (size_t)address * PAGE, data, (size_t)count * PAGE);
    return 1;
}

/* The address counts 8-byte units; len64 counts 64-byte blocks. */
int WriteDDR(void *h, uint32_t address, const uint8_t *data, uint16_t len64)
{
    if (!board(h) || (uint64_t)address * 8 + (uint64_t)len64 * 64 > DDR_BYTES)
        return 0;
    memcpy(ddr + (size_t)address * 8, data, (size_t)len64 * 64);
    return 1;
}

int DacSet(void *h, uint8_t setting) { (void)setting; return board(h); }

int DacStart(void *h, uint32_t start, uint32_t stop, uint8_t *msg)
{
    if (!board(h) || stop < start || (uint64_t)stop * 8 >= DDR_BYTES)
        return 0;
    memcpy(msg, "ACK", 4);
    return 1;
}

int DacStop(void *h, uint8_t *msg)
{
    if (!board(h))
        return 0;
    memcpy(msg, "STOP", 4);
    return 1;
}

int ConfigMMCM(void *h, uint16_t d, uint32_t m, uint32_t m0, uint32_t m1, uint32_t m2)
{
    (void)d; (void)m; (void)m0; (void)m1; (void)m2;
    return board(h);
}

/* The built-in waveforms: one period of a cosine/sine pair, a square wave and a ramp, as
 * interleaved 16-bit I and Q samples at the start of DDR. */
static int builtin(void *h, uint8_t index)
{
    int n;
    if (!board(h))
        return 0;
    for (n = 0; n < 256; n++) {
        int16_t i, q;
        if (index == 1) {
            static const int16_t quarter[4] = { 32767, 0, -32767, 0 };
            i = quarter[(n / 64) & 3];
            q = quarter[((n / 64) + 3) & 3];
        } else if (index == 2) {
            i = q = n < 128 ? 32767 : -32767;
        } else {
            i = q = (int16_t)(n * 256 - 32768);
        }
        memcpy(ddr + 4 * n, &i, 2);
        memcpy(ddr + 4 * n + 2, &q, 2);
    }
    return 1;
}

int Write_Wavwform1(void *h) { return builtin(h, 1); }
int Write_Wavwform2(void *h) { return builtin(h, 2); }
int Write_Wavwform3(void *h) { return builtin(h, 3); }

static void mcu(const uint8_t *c)
{
    uint32_t value = bytes3(c);
    if (clock_chunk) { /* the clock's upper bytes */
        clock_chunk = 0;
        reply = answer(0);
        return;
    }
    switch (c[0]) {
    case 0x00: reply = answer(value); break;           /* link */
    case 0x81: rf = 0; reply = answer(0); break;        /* close */
    case 0x15: freq_low = value; reply = answer(value); break;
    case 0x14: freq_high = value; reply = answer(value); break;
    case 0x1F: reply = answer(freq_low); break;
    case 0x1E: reply = answer(freq_high); break;
    case 0x16:
        power = (int16_t)(c[2] | c[3] << 8);
        reply = answer(value);
        break;
    case 0x20:
        reply = answer(power < 0 ? (uint32_t)(-power) | 0x800000u : (uint32_t)power);
        break;
    case 0x18: rf = c[1] != 0; reply = answer(rf); break;
    case 0x97: mod = c[1] != 0; reply = answer(mod); break;
    case 0x19: ext_ref = c[1] != 0; reply = answer(ext_ref); break;
    case 0x1D: reply = answer(rf | mod << 8 | (uint32_t)ext_ref << 16); break;
    case 0x23: case 0x24: case 0x25: /* DSA, VCA0, VCA1 */
    case 0x2F: case 0x30: reply = answer(value); break; /* power offsets */
    case 0x31: reply = answer(0); break;                /* no over-voltage */
    case 0x2D: {
        const char *text = c[1] < 3 ? idn[c[1]] : "";
        uint8_t chars[3] = { 0, 0, 0 };
        size_t len = strlen(text), k;
        for (k = 0; k < 3 && c[3] + k < len; k++)
            chars[k] = (uint8_t)text[c[3] + k];
        reply = answer(chars[0] | chars[1] << 8 | (uint32_t)chars[2] << 16);
        break;
    }
    case 0x26:
        alc_address = value;
        staged_count = 0;
        reply = answer(value);
        break;
    case 0x27:
        if (staged_count < 256)
            staged[staged_count++] = (int16_t)(c[1] | c[2] << 8);
        reply = answer(staged_count);
        break;
    case 0x28:
        if (alc_address + PAGE <= ALC_BYTES) {
            memcpy(alc + alc_address, staged, PAGE);
            reply = answer(1);
        } else {
            reply = 0;
        }
        staged_count = 0;
        break;
    case 0x29:
        reply = value + 2 <= ALC_BYTES ? answer((uint16_t)(alc[value] | alc[value + 1] << 8)) : 0;
        break;
    case 0x2A:
        staged[c[1]] = (int16_t)(c[2] | c[3] << 8);
        reply = answer(c[1] + 1);
        break;
    case 0x2B:
        memcpy(qmc + c[1] * 256, staged, PAGE);
        memset(staged, 0, PAGE);
        reply = answer(1);
        break;
    case 0x2C: reply = answer((uint16_t)qmc[c[1] | c[2] << 8]); break;
    case 0x92:
        clock_chunk = 1;
        reply = answer(0);
        break;
    default: reply = 0; break;
    }
}

int WriteMcu(void *h, const uint8_t *cmd)
{
    if (!board(h))
        return 0;
    mcu(cmd);
    return 1;
}

int WriteMcuDirect(void *h, const uint8_t *cmd)
{
    return WriteMcu(h, cmd);
}

int ReadMcu(void *h, uint32_t *data)
{
    if (!board(h))
        return 0;
    *data = reply;
    return 1;
}
