/* Deterministic helpers the broker and data providers share: scaled price integers, pip sizes,
 * order type and status codes of Interactive Brokers and Alpaca, IB history periods, ISO dates
 * and Unix milliseconds. */
#include "welvoro_native.h"

#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define TICKS_PER_MILLISECOND 10000LL
#define UNIX_EPOCH_TICKS 621355968000000000LL
#define MAX_TICKS 3155378975999999999LL

enum { STATUS_ACCEPTED, STATUS_FILLED, STATUS_CANCELLED, STATUS_EXPIRED, STATUS_REJECTED };
enum { TYPE_MARKET, TYPE_LIMIT, TYPE_STOP, TYPE_STOP_LIMIT };

typedef struct { const char *code; int value; } wn_code;

static int lookup(const wn_code *codes, size_t count, const char *text, int32_t *result)
{
    char trimmed[64];
    size_t length;
    while (isspace((unsigned char)*text)) text++;
    length = strlen(text);
    while (length && isspace((unsigned char)text[length - 1])) length--;
    if (length >= sizeof trimmed) return WN_UNSUPPORTED;
    memcpy(trimmed, text, length);
    trimmed[length] = 0;
    for (size_t i = 0; i < count; i++)
        if (strcasecmp(codes[i].code, trimmed) == 0) {
            *result = codes[i].value;
            return WN_OK;
        }
    return WN_UNSUPPORTED;
}

WN_EXPORT int welvoro_native_provider_convert_price(int64_t raw, int32_t digits, wn_dec *result)
{
    WN_REQUIRE(digits >= 0 && digits <= 28);
    *result = wd_scaled(raw, digits);
    return WN_OK;
}

/* cTrader sends prices as integers in units of 1e-5. */
WN_EXPORT int welvoro_native_ctrader_relative_price_to_decimal(int64_t relative, wn_dec *result)
{
    *result = wd_scaled(relative, 5);
    return WN_OK;
}

/* An explicit pip position wins; JPY pairs use 0.01; 3- and 5-digit quotes carry a fractional
 * pip, so their pip is ten points. */
WN_EXPORT int welvoro_native_provider_get_pip_size(int32_t digits, int32_t pip_position, int32_t is_jpy, wn_dec *result)
{
    int places;
    WN_REQUIRE(digits >= 0 && digits <= 28 && pip_position >= 0 && pip_position <= 28);
    if (pip_position > 0) places = pip_position;
    else if (is_jpy) places = 2;
    else if (digits == 3 || digits == 5) places = digits - 1;
    else places = digits;
    *result = wd_scaled(1, places);
    return WN_OK;
}

WN_EXPORT int welvoro_native_provider_to_relative_price(const wn_dec *price, int32_t digits, int64_t *result)
{
    wn_dec scaled = *price;
    WN_REQUIRE(digits >= 0 && digits <= 18);
    for (int i = 0; i < digits; i++) WN_TRY(wd_mul(scaled, wd_int(10), &scaled));
    WN_TRY(wd_round(scaled, WN_ROUND_AWAY, &scaled));
    return wd_to_i64(scaled, result);
}

/* Upper case, with '.' and '/' class separators and runs of blanks turned into one space:
 * "brk.b" becomes "BRK B". */
WN_EXPORT int welvoro_native_provider_normalize_interactive_brokers_symbol(const char *symbol, wn_text *result)
{
    char out[129];
    size_t n = 0;
    int pending_space = 0;
    for (const char *p = symbol; *p; p++) {
        unsigned char c = (unsigned char)*p;
        if (isspace(c) || c == '.' || c == '/') {
            pending_space = n > 0;
            continue;
        }
        if (pending_space && n < 128) out[n++] = ' ';
        pending_space = 0;
        if (n >= 128) return WN_INVALID_ARGUMENT;
        out[n++] = (char)toupper(c);
    }
    WN_REQUIRE(n > 0);
    out[n] = 0;
    wn_set_text(result, out);
    return WN_OK;
}

/* Upper-case letters and digits only: " es-Mar 25 " becomes "ESMAR25". */
WN_EXPORT int welvoro_native_provider_normalize_lookup_key(const char *value, wn_text *result)
{
    char out[129];
    size_t n = 0;
    for (const char *p = value; *p; p++) {
        unsigned char c = (unsigned char)*p;
        if (!isalnum(c)) continue;
        if (n >= 128) return WN_INVALID_ARGUMENT;
        out[n++] = (char)toupper(c);
    }
    WN_REQUIRE(n > 0);
    out[n] = 0;
    wn_set_text(result, out);
    return WN_OK;
}

static const wn_code IB_STATUS[] = {
    {"ApiPending", STATUS_ACCEPTED}, {"PendingSubmit", STATUS_ACCEPTED}, {"PreSubmitted", STATUS_ACCEPTED},
    {"Submitted", STATUS_ACCEPTED}, {"PendingCancel", STATUS_ACCEPTED}, {"Filled", STATUS_FILLED},
    {"Cancelled", STATUS_CANCELLED}, {"ApiCancelled", STATUS_CANCELLED}, {"Inactive", STATUS_REJECTED}};

static const wn_code IB_TYPE[] = {
    {"MKT", TYPE_MARKET}, {"LMT", TYPE_LIMIT}, {"STP", TYPE_STOP}, {"STP LMT", TYPE_STOP_LIMIT}};

static const wn_code ALPACA_TYPE[] = {
    {"market", TYPE_MARKET}, {"limit", TYPE_LIMIT}, {"stop", TYPE_STOP}, {"stop_limit", TYPE_STOP_LIMIT}};

static const wn_code ALPACA_STATUS[] = {
    {"new", STATUS_ACCEPTED}, {"accepted", STATUS_ACCEPTED}, {"pending_new", STATUS_ACCEPTED},
    {"accepted_for_bidding", STATUS_ACCEPTED}, {"partially_filled", STATUS_ACCEPTED},
    {"pending_cancel", STATUS_ACCEPTED}, {"pending_replace", STATUS_ACCEPTED}, {"replaced", STATUS_ACCEPTED},
    {"calculated", STATUS_ACCEPTED}, {"held", STATUS_ACCEPTED}, {"done_for_day", STATUS_ACCEPTED},
    {"stopped", STATUS_ACCEPTED}, {"suspended", STATUS_ACCEPTED}, {"filled", STATUS_FILLED},
    {"canceled", STATUS_CANCELLED}, {"expired", STATUS_EXPIRED}, {"rejected", STATUS_REJECTED}};

#define COUNT(a) (sizeof(a) / sizeof((a)[0]))

WN_EXPORT int welvoro_native_provider_map_interactive_brokers_order_status(const char *status, int32_t *result)
{
    return lookup(IB_STATUS, COUNT(IB_STATUS), status, result);
}

WN_EXPORT int welvoro_native_provider_map_interactive_brokers_order_type(const char *type, int32_t *result)
{
    return lookup(IB_TYPE, COUNT(IB_TYPE), type, result);
}

WN_EXPORT int welvoro_native_provider_map_alpaca_order_type(const char *type, int32_t *result)
{
    return lookup(ALPACA_TYPE, COUNT(ALPACA_TYPE), type, result);
}

WN_EXPORT int welvoro_native_provider_map_alpaca_order_status(const char *status, int32_t *result)
{
    return lookup(ALPACA_STATUS, COUNT(ALPACA_STATUS), status, result);
}

/* A limit price must come with limit types and a stop price with stop types. */
WN_EXPORT int welvoro_native_provider_get_interactive_brokers_order_type_code(int32_t type, int32_t has_limit,
                                                                               int32_t has_stop, wn_text *result)
{
    WN_REQUIRE(type >= TYPE_MARKET && type <= TYPE_STOP_LIMIT);
    WN_REQUIRE(!(type == TYPE_LIMIT || type == TYPE_STOP_LIMIT) || has_limit);
    WN_REQUIRE(!(type == TYPE_STOP || type == TYPE_STOP_LIMIT) || has_stop);
    wn_set_text(result, IB_TYPE[type].code);
    return WN_OK;
}

WN_EXPORT int welvoro_native_provider_get_alpaca_order_type_code(int32_t type, wn_text *result)
{
    WN_REQUIRE(type >= TYPE_MARKET && type <= TYPE_STOP_LIMIT);
    wn_set_text(result, ALPACA_TYPE[type].code);
    return WN_OK;
}

/* IB history durations: seconds below a day, whole days up to a year, whole years beyond; each
 * rounds up so that the period covers the whole span. */
WN_EXPORT int welvoro_native_provider_build_interactive_brokers_period(int64_t span_ticks, wn_text *result)
{
    const int64_t second = 10000000LL, day = 86400LL * second;
    char text[32];
    WN_REQUIRE(span_ticks > 0);
    if (span_ticks < day) {
        snprintf(text, sizeof text, "%lld S", (long long)((span_ticks + second - 1) / second));
    } else {
        int64_t days = (span_ticks + day - 1) / day;
        if (days <= 365) snprintf(text, sizeof text, "%lld D", (long long)days);
        else snprintf(text, sizeof text, "%lld Y", (long long)((days + 364) / 365));
    }
    wn_set_text(result, text);
    return WN_OK;
}

static int days_in_month(int year, int month)
{
    static const int days[] = {31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};
    int leap = (year % 4 == 0 && year % 100 != 0) || year % 400 == 0;
    return month == 2 && leap ? 29 : days[month - 1];
}

/* yyyy-MM-dd, optionally followed by a 'T' time part that is ignored. */
WN_EXPORT int welvoro_native_provider_parse_iso_date(const char *value, int32_t *year, int32_t *month, int32_t *day)
{
    int y = 0, m = 0, d = 0;
    size_t length = strlen(value);
    WN_REQUIRE(length == 10 || (length > 10 && value[10] == 'T'));
    for (int i = 0; i < 10; i++) {
        if (i == 4 || i == 7) {
            WN_REQUIRE(value[i] == '-');
            continue;
        }
        WN_REQUIRE(isdigit((unsigned char)value[i]));
    }
    sscanf(value, "%4d-%2d-%2d", &y, &m, &d);
    WN_REQUIRE(y >= 1 && m >= 1 && m <= 12 && d >= 1 && d <= days_in_month(y, m));
    *year = y;
    *month = m;
    *day = d;
    return WN_OK;
}

WN_EXPORT int welvoro_native_provider_unix_milliseconds_to_ticks(int64_t milliseconds, int64_t *ticks)
{
    const int64_t lowest = -UNIX_EPOCH_TICKS / TICKS_PER_MILLISECOND;
    const int64_t highest = (MAX_TICKS - UNIX_EPOCH_TICKS) / TICKS_PER_MILLISECOND;
    WN_REQUIRE(milliseconds >= lowest && milliseconds <= highest);
    *ticks = UNIX_EPOCH_TICKS + milliseconds * TICKS_PER_MILLISECOND;
    return WN_OK;
}
