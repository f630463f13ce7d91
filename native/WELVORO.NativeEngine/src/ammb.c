/* AMMB market-data files: header probe, bar decoding (decimal and scaled), chunked tick reading
 * and bar consolidation. A file is a 32-byte little-endian header ("AMMB", version 1-3, record
 * count at 6, price divisor at 10, timezone-id length at 14, record type at 16 and timeframe at 17
 * from version 2, record size at 18 from version 3), the timezone id, then fixed-size records
 * that start with a yyyyMMdd date and the milliseconds of that day in the file's timezone. */
#define _GNU_SOURCE
#include "welvoro_native.h"

#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define TICKS_PER_MS 10000LL
#define TICKS_PER_SECOND 10000000LL
#define TICKS_PER_HOUR 36000000000LL
#define TICKS_PER_DAY 864000000000LL
#define UNIX_EPOCH_TICKS 621355968000000000LL

enum { TYPE_TRADE_BAR, TYPE_QUOTE_BAR, TYPE_TRADE_TICK, TYPE_QUOTE_TICK, TYPE_TRADE_BAR_WITH_COUNT, TYPE_RICH_TRADE_TICK,
       TYPE_TRADE_BAR_WIDE, TYPE_WIDE_TRADE_TICK, TYPE_WIDE_QUOTE_TICK, TYPE_TRADE_BAR_EXACT, TYPE_WIDE_RICH_TRADE_TICK };
enum { TF_MINUTE, TF_DAILY, TF_TICK, TF_SECOND, TF_FIFTEEN_MINUTE, TF_HOUR };
enum { SOURCE_TRADE, SOURCE_QUOTE };

typedef struct {
    int64_t timestamp;
    int32_t timeframe, source;
    wn_dec open, high, low, close;
    int64_t volume;
    wn_dec ask_open, ask_high, ask_low, ask_close;
    int64_t bid_volume, ask_volume, source_count;
    int32_t has_vwap, reserved;
    wn_dec vwap;
} wn_bar;

typedef struct {
    int64_t timestamp;
    int32_t timeframe, source;
    int32_t open, high, low, close;
    int64_t volume;
    uint32_t divisor;
    int32_t ask_open, ask_high, ask_low, ask_close;
    int64_t bid_volume, ask_volume, source_count;
    int32_t vwap, has_vwap;
} wn_scaled_bar;

typedef struct {
    int64_t timestamp;
    int32_t tick_type, reserved;
    wn_dec price;
    int64_t size;
    wn_dec bid, ask;
    int64_t bid_size, ask_size;
    uint64_t conditions[4];
    int32_t correction, exchange;
    int64_t sequence, sip_ns, participant_ns, trf_ns;
    const uint8_t *trade_id;
    int32_t trade_id_length, flags;
} wn_tick;

typedef struct { void *items; int32_t count; } wn_buffer;

typedef struct {
    int32_t processable;
    uint16_t version, reserved;
    uint32_t record_count, price_divisor;
    int32_t record_type, timeframe, start_date, end_date, has_date_range, reserved_tail;
    wn_text timezone;
} wn_metadata;

/* A zone's UTC offsets from its TZif file; no transitions means a fixed offset. */
typedef struct {
    int64_t *times;
    int32_t *offsets; /* offset after each transition */
    int count;
    int32_t initial;
} zone;

typedef struct {
    const uint8_t *data;
    size_t length;
    uint16_t version;
    uint32_t count, divisor;
    int type, timeframe, record_size;
    size_t data_offset;
    int bad_format;
    char tz[129];
    zone zone;
} ammb_file;

static uint16_t rd16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static int32_t rd32(const uint8_t *p) { return (int32_t)((uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24); }
static int64_t rd64(const uint8_t *p) { return (int64_t)((uint64_t)(uint32_t)rd32(p) | (uint64_t)(uint32_t)rd32(p + 4) << 32); }
static int64_t be64(const uint8_t *p) { int64_t v = 0; for (int i = 0; i < 8; i++) v = v << 8 | p[i]; return v; }
static int32_t be32(const uint8_t *p) { return (int32_t)((uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3]); }

static int64_t days_from_civil(int64_t y, int m, int d)
{
    y -= m <= 2;
    int64_t era = (y >= 0 ? y : y - 399) / 400;
    int64_t yoe = y - era * 400;
    int64_t doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    int64_t doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
    return era * 146097 + doe - 306; /* days since 0001-01-01 */
}

static void civil_from_days(int64_t z, int *year, int *month, int *day)
{
    z += 306;
    int64_t era = (z >= 0 ? z : z - 146096) / 146097;
    int64_t doe = z - era * 146097;
    int64_t yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
    int64_t doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
    int64_t mp = (5 * doy + 2) / 153;
    *day = (int)(doy - (153 * mp + 2) / 5 + 1);
    *month = (int)(mp < 10 ? mp + 3 : mp - 9);
    *year = (int)(yoe + era * 400 + (*month <= 2));
}

static int is_utc(const char *id)
{
    return !*id || !strcasecmp(id, "UTC") || !strcasecmp(id, "Etc/UTC") || !strcasecmp(id, "GMT") || !strcasecmp(id, "Etc/GMT");
}

/* Loads /usr/share/zoneinfo/<id> (the 64-bit block of a version 2+ file). */
static int zone_load(const char *id, zone *z)
{
    char path[512];
    memset(z, 0, sizeof *z);
    if (is_utc(id)) return WN_OK;
    if (strstr(id, "..") || id[0] == '/' || strlen(id) > 200) return WN_INVALID_ARGUMENT;
    snprintf(path, sizeof path, "/usr/share/zoneinfo/%s", id);
    int fd = open(path, O_RDONLY);
    if (fd < 0) return WN_INVALID_ARGUMENT;
    struct stat st;
    uint8_t *buf = NULL;
    if (fstat(fd, &st) == 0 && st.st_size > 44 && st.st_size < (1 << 20) && (buf = malloc((size_t)st.st_size)) &&
        read(fd, buf, (size_t)st.st_size) != st.st_size) {
        free(buf);
        buf = NULL;
    }
    close(fd);
    if (!buf || memcmp(buf, "TZif", 4)) {
        free(buf);
        return WN_INVALID_ARGUMENT;
    }
    const uint8_t *p = buf, *end = buf + st.st_size;
    int time_size = 4;
    for (int pass = 0; pass < 2; pass++) {
        if (p + 44 > end || memcmp(p, "TZif", 4)) break;
        int32_t isut = be32(p + 20), isstd = be32(p + 24), leap = be32(p + 28), timecnt = be32(p + 32),
                typecnt = be32(p + 36), charcnt = be32(p + 40);
        const uint8_t *body = p + 44;
        size_t block = (size_t)timecnt * time_size + timecnt + (size_t)typecnt * 6 + charcnt +
                       (size_t)leap * (time_size + 4) + isstd + isut;
        if (body + block > end || typecnt <= 0) break;
        if (pass == 0 && p[4] >= '2') {
            p = body + block;
            time_size = 8;
            continue;
        }
        const uint8_t *types = body + (size_t)timecnt * time_size, *info = types + timecnt;
        z->times = malloc(sizeof *z->times * (size_t)(timecnt ? timecnt : 1));
        z->offsets = malloc(sizeof *z->offsets * (size_t)(timecnt ? timecnt : 1));
        if (!z->times || !z->offsets) break;
        z->initial = be32(info);
        for (int t = 0; t < typecnt; t++)
            if (!info[t * 6 + 4]) { z->initial = be32(info + t * 6); break; }
        for (int i = 0; i < timecnt; i++) {
            z->times[i] = time_size == 8 ? be64(body + (size_t)i * 8) : be32(body + (size_t)i * 4);
            int type = types[i] < typecnt ? types[i] : 0;
            z->offsets[i] = be32(info + type * 6);
        }
        z->count = timecnt;
        free(buf);
        return WN_OK;
    }
    free(z->times);
    free(z->offsets);
    memset(z, 0, sizeof *z);
    free(buf);
    return WN_INVALID_ARGUMENT;
}

static void zone_free(zone *z)
{
    free(z->times);
    free(z->offsets);
    memset(z, 0, sizeof *z);
}

static int32_t zone_offset(const zone *z, int64_t unix_seconds)
{
    int lo = 0, hi = z->count;
    if (!z->count || unix_seconds < z->times[0]) return z->initial;
    while (hi - lo > 1) {
        int mid = (lo + hi) / 2;
        if (z->times[mid] <= unix_seconds) lo = mid;
        else hi = mid;
    }
    return z->offsets[lo];
}

/* Wall-clock ticks in the zone to UTC ticks. */
static int64_t zone_to_utc(const zone *z, int64_t local_ticks)
{
    if (!z->count && !z->initial) return local_ticks;
    int64_t local_seconds = (local_ticks - UNIX_EPOCH_TICKS) / TICKS_PER_SECOND;
    int32_t offset = zone_offset(z, local_seconds - zone_offset(z, local_seconds));
    return local_ticks - (int64_t)offset * TICKS_PER_SECOND;
}

static int record_size_of(int type, int declared)
{
    static const int sizes[] = {28, 48, 20, 28, 40, 0, 48, 32, 40, 72, 0};
    if (type < 0 || type > TYPE_WIDE_RICH_TRADE_TICK) return 0;
    if (type == TYPE_RICH_TRADE_TICK || type == TYPE_WIDE_RICH_TRADE_TICK) return declared == 112 ? 112 : 0;
    return sizes[type];
}

/* The managed side marshals file paths as UTF-16. */
static int utf16_to_utf8(const uint16_t *in, char *out, size_t capacity)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (n + 4 >= capacity) return WN_INVALID_ARGUMENT;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) out[n++] = (char)(0xC0 | c >> 6), out[n++] = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000) out[n++] = (char)(0xE0 | c >> 12), out[n++] = (char)(0x80 | (c >> 6 & 0x3F)), out[n++] = (char)(0x80 | (c & 0x3F));
        else out[n++] = (char)(0xF0 | c >> 18), out[n++] = (char)(0x80 | (c >> 12 & 0x3F)), out[n++] = (char)(0x80 | (c >> 6 & 0x3F)), out[n++] = (char)(0x80 | (c & 0x3F));
    }
    out[n] = 0;
    return n ? WN_OK : WN_INVALID_ARGUMENT;
}

static void ammb_close(ammb_file *f)
{
    if (f->data && f->length) munmap((void *)f->data, f->length);
    zone_free(&f->zone);
    memset(f, 0, sizeof *f);
}

/* Maps and validates a file; a file that is not a readable AMMB layout fails with bad_format set
 * and nothing left mapped. */
static int ammb_open(const uint16_t *path16, const char *default_tz, ammb_file *f, int load_zone)
{
    char path[4096];
    struct stat st;
    memset(f, 0, sizeof *f);
    WN_TRY(utf16_to_utf8(path16, path, sizeof path));
    int fd = open(path, O_RDONLY);
    if (fd < 0) return WN_IO_ERROR;
    if (fstat(fd, &st) != 0 || st.st_size < 32) {
        close(fd);
        return WN_IO_ERROR;
    }
    void *map = mmap(NULL, (size_t)st.st_size, PROT_READ, MAP_PRIVATE, fd, 0);
    close(fd);
    if (map == MAP_FAILED) return WN_IO_ERROR;
    f->data = map;
    f->length = (size_t)st.st_size;
    const uint8_t *h = f->data;
    f->version = rd16(h + 4);
    f->count = (uint32_t)rd32(h + 6);
    f->divisor = (uint32_t)rd32(h + 10);
    uint16_t tz_length = rd16(h + 14);
    f->type = f->version >= 2 ? h[16] : TYPE_TRADE_BAR;
    f->timeframe = f->version >= 2 ? h[17] : TF_MINUTE;
    f->record_size = record_size_of(f->type, f->version >= 3 ? rd16(h + 18) : 0);
    f->data_offset = 32 + (size_t)tz_length;
    if (memcmp(h, "AMMB", 4) || f->version < 1 || f->version > 3 || tz_length > 128 || f->record_size == 0 ||
        f->data_offset + (uint64_t)f->count * (uint64_t)f->record_size > f->length) {
        uint16_t version = f->version;
        ammb_close(f);
        f->version = version;
        f->bad_format = 1;
        return WN_IO_ERROR;
    }
    memcpy(f->tz, h + 32, tz_length);
    f->tz[tz_length] = 0;
    if (!*f->tz && default_tz) snprintf(f->tz, sizeof f->tz, "%s", default_tz);
    int status = load_zone ? zone_load(f->tz, &f->zone) : WN_OK;
    if (status != WN_OK) ammb_close(f);
    return status;
}

static const uint8_t *record_at(const ammb_file *f, uint32_t index)
{
    return f->data + f->data_offset + (size_t)index * (size_t)f->record_size;
}

static int64_t record_local_ticks(const uint8_t *r)
{
    int32_t date = rd32(r), ms = rd32(r + 4);
    return days_from_civil(date / 10000, date / 100 % 100, date % 100) * TICKS_PER_DAY + (int64_t)ms * TICKS_PER_MS;
}

static int64_t record_utc(const ammb_file *f, uint32_t index)
{
    return zone_to_utc(&f->zone, record_local_ticks(record_at(f, index)));
}

/* First record at or after the UTC instant (records are sorted by time). */
static uint32_t lower_bound(const ammb_file *f, int64_t utc)
{
    uint32_t lo = 0, hi = f->count;
    while (lo < hi) {
        uint32_t mid = lo + (hi - lo) / 2;
        if (record_utc(f, mid) < utc) lo = mid + 1;
        else hi = mid;
    }
    return lo;
}

static int is_bar_type(int type)
{
    return type == TYPE_TRADE_BAR || type == TYPE_QUOTE_BAR || type == TYPE_TRADE_BAR_WITH_COUNT ||
           type == TYPE_TRADE_BAR_WIDE || type == TYPE_TRADE_BAR_EXACT;
}

/* Raw integer fields of one bar record, whatever its width. */
typedef struct {
    int64_t open, high, low, close, volume, ask_open, ask_high, ask_low, ask_close, bid_volume, ask_volume, count, vwap;
    int source, has_vwap;
} raw_bar;

static void read_bar(const ammb_file *f, const uint8_t *r, raw_bar *b)
{
    memset(b, 0, sizeof *b);
    switch (f->type) {
    case TYPE_TRADE_BAR:
        b->open = rd32(r + 8), b->high = rd32(r + 12), b->low = rd32(r + 16), b->close = rd32(r + 20), b->volume = rd32(r + 24);
        break;
    case TYPE_TRADE_BAR_WITH_COUNT:
        b->open = rd32(r + 8), b->high = rd32(r + 12), b->low = rd32(r + 16), b->close = rd32(r + 20);
        b->volume = rd64(r + 24), b->count = rd32(r + 32);
        break;
    case TYPE_QUOTE_BAR:
        b->source = SOURCE_QUOTE;
        b->open = rd32(r + 8), b->high = rd32(r + 12), b->low = rd32(r + 16), b->close = rd32(r + 20);
        b->ask_open = rd32(r + 24), b->ask_high = rd32(r + 28), b->ask_low = rd32(r + 32), b->ask_close = rd32(r + 36);
        b->bid_volume = rd32(r + 40), b->ask_volume = rd32(r + 44), b->volume = b->bid_volume + b->ask_volume;
        break;
    case TYPE_TRADE_BAR_WIDE:
        b->open = rd64(r + 8), b->high = rd64(r + 16), b->low = rd64(r + 24), b->close = rd64(r + 32), b->volume = rd64(r + 40);
        break;
    case TYPE_TRADE_BAR_EXACT:
        b->open = rd64(r + 8), b->high = rd64(r + 16), b->low = rd64(r + 24), b->close = rd64(r + 32);
        b->volume = rd64(r + 40), b->count = rd64(r + 48), b->vwap = rd64(r + 56), b->has_vwap = rd32(r + 64) != 0;
        break;
    }
}

static int scaled_price(int64_t raw, uint32_t divisor, wn_dec *r)
{
    return wd_div(wd_int(raw), wd_int(divisor), r);
}

static int collect_range(const ammb_file *f, int64_t start, int64_t end, uint32_t *first, uint32_t *last)
{
    *first = lower_bound(f, start);
    *last = end > start ? lower_bound(f, end) : *first;
    if (*last < *first) *last = *first;
    return WN_OK;
}

WN_EXPORT void welvoro_native_ammb_free_bars(void *items)
{
    free(items);
}

WN_EXPORT void welvoro_native_ammb_free_scaled_bars(void *items)
{
    free(items);
}

WN_EXPORT int welvoro_native_ammb_decode_bars(const uint16_t *path, int64_t start, int64_t end, const char *timezone,
                                              wn_buffer *result)
{
    ammb_file f;
    uint32_t first, last;
    int status;
    result->items = NULL;
    result->count = 0;
    WN_TRY(ammb_open(path, timezone, &f, 1));
    if (!is_bar_type(f.type) || f.divisor == 0) {
        ammb_close(&f);
        return WN_UNSUPPORTED;
    }
    collect_range(&f, start, end, &first, &last);
    wn_bar *bars = calloc(last - first ? last - first : 1, sizeof *bars);
    if (!bars) {
        ammb_close(&f);
        return WN_ARITHMETIC;
    }
    status = WN_OK;
    for (uint32_t i = first; i < last && status == WN_OK; i++) {
        raw_bar b;
        wn_bar *out = &bars[i - first];
        read_bar(&f, record_at(&f, i), &b);
        out->timestamp = record_utc(&f, i);
        out->timeframe = f.timeframe;
        out->source = b.source;
        out->volume = b.volume, out->bid_volume = b.bid_volume, out->ask_volume = b.ask_volume, out->source_count = b.count;
        if ((status = scaled_price(b.open, f.divisor, &out->open)) || (status = scaled_price(b.high, f.divisor, &out->high)) ||
            (status = scaled_price(b.low, f.divisor, &out->low)) || (status = scaled_price(b.close, f.divisor, &out->close)))
            break;
        if (b.source == SOURCE_QUOTE &&
            ((status = scaled_price(b.ask_open, f.divisor, &out->ask_open)) || (status = scaled_price(b.ask_high, f.divisor, &out->ask_high)) ||
             (status = scaled_price(b.ask_low, f.divisor, &out->ask_low)) || (status = scaled_price(b.ask_close, f.divisor, &out->ask_close))))
            break;
        out->has_vwap = b.has_vwap;
        if (b.has_vwap) status = scaled_price(b.vwap, f.divisor, &out->vwap);
    }
    ammb_close(&f);
    if (status != WN_OK) {
        free(bars);
        return status;
    }
    result->items = bars;
    result->count = (int32_t)(last - first);
    return WN_OK;
}

/* Scaled bars keep raw integers; a record whose values do not fit 32 bits sheds common trailing
 * zeros together with its divisor, and overflows when it cannot. */
WN_EXPORT int welvoro_native_ammb_decode_scaled_bars(const uint16_t *path, int64_t start, int64_t end, const char *timezone,
                                                     wn_buffer *result)
{
    ammb_file f;
    uint32_t first, last;
    int status = WN_OK;
    result->items = NULL;
    result->count = 0;
    WN_TRY(ammb_open(path, timezone, &f, 1));
    if (!is_bar_type(f.type) || f.divisor == 0) {
        ammb_close(&f);
        return WN_UNSUPPORTED;
    }
    collect_range(&f, start, end, &first, &last);
    wn_scaled_bar *bars = calloc(last - first ? last - first : 1, sizeof *bars);
    if (!bars) {
        ammb_close(&f);
        return WN_ARITHMETIC;
    }
    for (uint32_t i = first; i < last; i++) {
        raw_bar b;
        wn_scaled_bar *out = &bars[i - first];
        read_bar(&f, record_at(&f, i), &b);
        int64_t *prices[] = {&b.open, &b.high, &b.low, &b.close, &b.ask_open, &b.ask_high, &b.ask_low, &b.ask_close, &b.vwap};
        uint32_t divisor = f.divisor;
        for (;;) {
            int fits = 1, divisible = divisor % 10 == 0;
            for (int k = 0; k < 9; k++) {
                fits &= *prices[k] >= INT32_MIN && *prices[k] <= INT32_MAX;
                divisible &= *prices[k] % 10 == 0;
            }
            if (fits) break;
            if (!divisible) {
                status = WN_OVERFLOW;
                break;
            }
            for (int k = 0; k < 9; k++) *prices[k] /= 10;
            divisor /= 10;
        }
        if (status != WN_OK) break;
        out->timestamp = record_utc(&f, i);
        out->timeframe = f.timeframe;
        out->source = b.source;
        out->open = (int32_t)b.open, out->high = (int32_t)b.high, out->low = (int32_t)b.low, out->close = (int32_t)b.close;
        out->ask_open = (int32_t)b.ask_open, out->ask_high = (int32_t)b.ask_high;
        out->ask_low = (int32_t)b.ask_low, out->ask_close = (int32_t)b.ask_close;
        out->volume = b.volume, out->bid_volume = b.bid_volume, out->ask_volume = b.ask_volume, out->source_count = b.count;
        out->divisor = divisor;
        out->vwap = (int32_t)b.vwap, out->has_vwap = b.has_vwap;
    }
    ammb_close(&f);
    if (status != WN_OK) {
        free(bars);
        return status;
    }
    result->items = bars;
    result->count = (int32_t)(last - first);
    return WN_OK;
}

/* Dates are the raw calendar dates for daily files and UTC dates otherwise. A file that is not
 * AMMB or has an unknown layout reports processable = 0 rather than an error. */
WN_EXPORT int welvoro_native_ammb_probe_metadata(const uint16_t *path, const char *timezone, wn_metadata *result)
{
    ammb_file f;
    memset(result, 0, sizeof *result);
    int status = ammb_open(path, timezone, &f, 1);
    if (status == WN_IO_ERROR && f.bad_format) {
        result->version = f.version;
        return WN_OK;
    }
    if (status != WN_OK) return status;
    result->processable = 1;
    result->version = f.version;
    result->record_count = f.count;
    result->price_divisor = f.divisor;
    result->record_type = f.type;
    result->timeframe = f.timeframe;
    wn_set_text(&result->timezone, f.tz);
    if (f.count > 0) {
        int y, m, d;
        const uint8_t *a = record_at(&f, 0), *b = record_at(&f, f.count - 1);
        if (f.timeframe == TF_DAILY) {
            result->start_date = rd32(a);
            result->end_date = rd32(b);
        } else {
            civil_from_days(record_utc(&f, 0) / TICKS_PER_DAY, &y, &m, &d);
            result->start_date = y * 10000 + m * 100 + d;
            civil_from_days(record_utc(&f, f.count - 1) / TICKS_PER_DAY, &y, &m, &d);
            result->end_date = y * 10000 + m * 100 + d;
        }
        result->has_date_range = 1;
    }
    ammb_close(&f);
    return WN_OK;
}

typedef struct {
    ammb_file file;
    uint32_t next, end;
    int32_t capacity;
    wn_tick *chunk;
} tick_reader;

static int is_tick_type(int type)
{
    return type == TYPE_TRADE_TICK || type == TYPE_QUOTE_TICK || type == TYPE_RICH_TRADE_TICK ||
           type == TYPE_WIDE_TRADE_TICK || type == TYPE_WIDE_QUOTE_TICK || type == TYPE_WIDE_RICH_TRADE_TICK;
}

static int read_tick(const ammb_file *f, uint32_t index, wn_tick *t)
{
    const uint8_t *r = record_at(f, index);
    int64_t price = 0, bid = 0, ask = 0;
    memset(t, 0, sizeof *t);
    t->timestamp = record_utc(f, index);
    t->correction = INT32_MIN;
    t->exchange = INT32_MIN;
    t->sequence = INT64_MIN;
    switch (f->type) {
    case TYPE_TRADE_TICK: price = rd32(r + 8), t->size = rd32(r + 12), t->flags = 7; break;
    case TYPE_WIDE_TRADE_TICK: price = rd64(r + 8), t->size = rd64(r + 16), t->sequence = rd64(r + 24), t->flags = 7; break;
    case TYPE_QUOTE_TICK: bid = rd32(r + 8), ask = rd32(r + 12), t->bid_size = rd32(r + 16), t->ask_size = rd32(r + 20); break;
    case TYPE_WIDE_QUOTE_TICK: bid = rd64(r + 8), ask = rd64(r + 16), t->bid_size = rd64(r + 24), t->ask_size = rd64(r + 32); break;
    default:
        /* Rich trades: price low half at 8 (high half at 108 when wide), size at 12, sequence at
         * 60, update flags and aggressor code at 104. */
        price = f->type == TYPE_WIDE_RICH_TRADE_TICK ? (int64_t)((uint64_t)(uint32_t)rd32(r + 8) | (uint64_t)(uint32_t)rd32(r + 108) << 32)
                                                     : rd32(r + 8);
        t->size = rd64(r + 12), t->sequence = rd64(r + 60), t->flags = rd32(r + 104) & 0x1F;
        break;
    }
    t->tick_type = f->type == TYPE_QUOTE_TICK || f->type == TYPE_WIDE_QUOTE_TICK;
    if (t->tick_type) {
        WN_TRY(scaled_price(bid, f->divisor, &t->bid));
        WN_TRY(scaled_price(ask, f->divisor, &t->ask));
        return WN_OK;
    }
    return scaled_price(price, f->divisor, &t->price);
}

WN_EXPORT int welvoro_native_ammb_tick_reader_open(const uint16_t *path, int64_t start, int64_t end, const char *timezone,
                                                   int32_t capacity, tick_reader **result)
{
    tick_reader *reader;
    *result = NULL;
    WN_REQUIRE(capacity > 0);
    if (!(reader = calloc(1, sizeof *reader))) return WN_ARITHMETIC;
    int status = ammb_open(path, timezone, &reader->file, 1);
    if (status == WN_OK && (!is_tick_type(reader->file.type) || reader->file.divisor == 0)) status = WN_UNSUPPORTED;
    if (status == WN_OK && !(reader->chunk = calloc((size_t)capacity, sizeof *reader->chunk))) status = WN_ARITHMETIC;
    if (status != WN_OK) {
        ammb_close(&reader->file);
        free(reader);
        return status;
    }
    collect_range(&reader->file, start, end, &reader->next, &reader->end);
    reader->capacity = capacity;
    *result = reader;
    return WN_OK;
}

/* The chunk stays valid until the next call or close; an empty chunk ends the stream. */
WN_EXPORT int welvoro_native_ammb_tick_reader_next(tick_reader *reader, wn_buffer *chunk)
{
    int32_t n = 0;
    chunk->items = NULL;
    chunk->count = 0;
    WN_REQUIRE(reader);
    while (n < reader->capacity && reader->next < reader->end) {
        WN_TRY(read_tick(&reader->file, reader->next, &reader->chunk[n]));
        reader->next++;
        n++;
    }
    chunk->items = reader->chunk;
    chunk->count = n;
    return WN_OK;
}

WN_EXPORT void welvoro_native_ammb_tick_reader_close(tick_reader *reader)
{
    if (!reader) return;
    ammb_close(&reader->file);
    free(reader->chunk);
    free(reader);
}

enum { UNIT_TICK, UNIT_SECOND, UNIT_MINUTE, UNIT_HOUR, UNIT_DAY, UNIT_WEEK, UNIT_MONTH };
enum { ALIGN_UTC_MIDNIGHT = 0, ALIGN_FIXED_SESSION_START = 1, ALIGN_CTRADER_US_DST = 2 };

/* US daylight time runs from the second Sunday of March, 07:00 UTC, to the first Sunday of
 * November, 06:00 UTC. */
static int us_dst(int64_t utc)
{
    int y, m, d;
    civil_from_days(utc / TICKS_PER_DAY, &y, &m, &d);
    int64_t march = days_from_civil(y, 3, 1), november = days_from_civil(y, 11, 1);
    int64_t second_sunday = march + (6 - (march % 7) + 7) % 7 + 7; /* day 0 of the calendar is a Monday */
    int64_t first_sunday = november + (6 - (november % 7) + 7) % 7;
    return utc >= second_sunday * TICKS_PER_DAY + 7 * TICKS_PER_HOUR && utc < first_sunday * TICKS_PER_DAY + 6 * TICKS_PER_HOUR;
}

typedef struct { int unit, value, mode; int64_t offset; } period_rule;

static int64_t floor_div(int64_t a, int64_t b) { return a / b - (a % b != 0 && (a < 0) != (b < 0)); }

/* The period a bar belongs to: [start, end). Days begin at midnight plus the session offset;
 * the cTrader US session opens at 17:00 New York time. Weeks begin on Monday. */
static void period_of(const period_rule *rule, int64_t t, int64_t *start, int64_t *end)
{
    int64_t offset = rule->offset;
    if (rule->mode == ALIGN_UTC_MIDNIGHT) offset = 0;
    else if (rule->mode == ALIGN_CTRADER_US_DST) offset = (us_dst(t) ? 21 : 22) * TICKS_PER_HOUR - TICKS_PER_DAY;
    int64_t day_start = floor_div(t - offset, TICKS_PER_DAY) * TICKS_PER_DAY + offset;
    int64_t length;
    switch (rule->unit) {
    case UNIT_SECOND: length = rule->value * TICKS_PER_SECOND; break;
    case UNIT_MINUTE: length = rule->value * 60 * TICKS_PER_SECOND; break;
    case UNIT_HOUR: length = rule->value * TICKS_PER_HOUR; break;
    case UNIT_DAY: length = rule->value * TICKS_PER_DAY; day_start = offset; break;
    case UNIT_WEEK: length = rule->value * 7 * TICKS_PER_DAY; day_start = offset; break;
    default: {
        int y, m, d;
        civil_from_days(floor_div(t - offset, TICKS_PER_DAY), &y, &m, &d);
        int64_t index = floor_div((int64_t)y * 12 + m - 1, rule->value) * rule->value, next = index + rule->value;
        *start = days_from_civil(index / 12, (int)(index % 12) + 1, 1) * TICKS_PER_DAY + offset;
        *end = days_from_civil(next / 12, (int)(next % 12) + 1, 1) * TICKS_PER_DAY + offset;
        return;
    }
    }
    *start = day_start + floor_div(t - day_start, length) * length;
    *end = *start + length;
}

static int merge(wn_bar *into, const wn_bar *bar, wn_dec *vwap_sum)
{
    wn_dec weighted;
    into->high = wd_max(into->high, bar->high);
    into->low = wd_min(into->low, bar->low);
    into->close = bar->close;
    into->ask_high = wd_max(into->ask_high, bar->ask_high);
    into->ask_low = wd_min(into->ask_low, bar->ask_low);
    into->ask_close = bar->ask_close;
    into->volume += bar->volume;
    into->bid_volume += bar->bid_volume;
    into->ask_volume += bar->ask_volume;
    into->source_count += bar->source_count;
    into->has_vwap &= bar->has_vwap;
    if (into->has_vwap) {
        WN_TRY(wd_mul(bar->vwap, wd_int(bar->volume), &weighted));
        WN_TRY(wd_add(*vwap_sum, weighted, vwap_sum));
    }
    return WN_OK;
}

static int finish(wn_bar *bar, wn_dec vwap_sum)
{
    if (bar->has_vwap && bar->volume > 0) return wd_div(vwap_sum, wd_int(bar->volume), &bar->vwap);
    bar->has_vwap = 0;
    bar->vwap = (wn_dec){0, 0, 0, 0};
    return WN_OK;
}

/* Consolidates time-sorted bars into periods of value x unit, each stamped with its period start.
 * The last period is emitted only when it has ended by flush_ticks. */
WN_EXPORT int welvoro_native_ammb_consolidate_bars(const wn_bar *bars, int32_t count, int32_t unit, int32_t value,
                                                   int32_t alignment_mode, int64_t session_offset_ticks,
                                                   int64_t flush_ticks, wn_buffer *result)
{
    period_rule rule = {unit, value, alignment_mode, session_offset_ticks};
    int timeframe = unit == UNIT_SECOND ? TF_SECOND : unit == UNIT_MINUTE ? (value == 15 ? TF_FIFTEEN_MINUTE : TF_MINUTE)
                  : unit == UNIT_HOUR ? TF_HOUR : TF_DAILY;
    int64_t period_start = 0, period_end = 0;
    wn_dec vwap_sum = {0, 0, 0, 0};
    int n = 0;
    result->items = NULL;
    result->count = 0;
    WN_REQUIRE(count >= 0 && (bars || count == 0) && value > 0);
    WN_REQUIRE(unit >= UNIT_SECOND && unit <= UNIT_MONTH);
    if (alignment_mode != ALIGN_UTC_MIDNIGHT && alignment_mode != ALIGN_FIXED_SESSION_START &&
        alignment_mode != ALIGN_CTRADER_US_DST)
        return WN_UNSUPPORTED;
    wn_bar *out = calloc(count ? (size_t)count : 1, sizeof *out);
    if (!out) return WN_ARITHMETIC;
    for (int i = 0; i < count; i++) {
        int64_t start, end;
        period_of(&rule, bars[i].timestamp, &start, &end);
        if (i > 0 && bars[i].timestamp < bars[i - 1].timestamp) {
            free(out);
            return WN_INVALID_ARGUMENT;
        }
        int status = WN_OK;
        if (n > 0 && start == period_start) {
            status = merge(&out[n - 1], &bars[i], &vwap_sum);
        } else {
            if (n > 0) status = finish(&out[n - 1], vwap_sum);
            out[n] = bars[i];
            out[n].timestamp = start;
            out[n].timeframe = timeframe;
            vwap_sum = (wn_dec){0, 0, 0, 0};
            if (status == WN_OK && out[n].has_vwap) status = wd_mul(bars[i].vwap, wd_int(bars[i].volume), &vwap_sum);
            n++;
            period_start = start;
            period_end = end;
        }
        if (status != WN_OK) {
            free(out);
            return status;
        }
    }
    if (n > 0) {
        int status = finish(&out[n - 1], vwap_sum);
        if (status != WN_OK) {
            free(out);
            return status;
        }
        if (period_end > flush_ticks) n--;
    }
    result->items = out;
    result->count = n;
    return WN_OK;
}
