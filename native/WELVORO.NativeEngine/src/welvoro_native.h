/* WELVORO.NativeEngine: the engine's native library behind WELVORO.Engine.Native.NativeEngine.
 * Every exported function follows the C ABI that NativeEngine's [LibraryImport] declarations
 * name; the struct layouts mirror the blittable structs of part 006 field for field. */
#ifndef WELVORO_NATIVE_H
#define WELVORO_NATIVE_H

#include <stddef.h>
#include <stdint.h>

#define WN_EXPORT __attribute__((visibility("default")))

/* NativeEngineError; WN_IO_ERROR has no managed name and surfaces as NativeEngineException. */
enum { WN_OK = 0, WN_INVALID_ARGUMENT = 1, WN_OVERFLOW = 2, WN_ARITHMETIC = 3, WN_UNSUPPORTED = 4,
       WN_CANCELLED = 5, WN_IO_ERROR = 6 };

/* decimal.GetBits words: 96-bit magnitude, scale in flags bits 16-23, sign in bit 31. */
typedef struct { int32_t lo, mid, hi, flags; } wn_dec;

typedef struct { int32_t length; uint8_t bytes[128]; } wn_text;

enum { WN_ROUND_AWAY = 0, WN_ROUND_FLOOR = 1, WN_ROUND_CEIL = 2, WN_ROUND_TRUNC = 3, WN_ROUND_EVEN = 4 };

wn_dec wd_int(int64_t value);
/* value / 10^scale */
wn_dec wd_scaled(int64_t value, int scale);
int wd_is_zero(wn_dec a);
int wd_sign(wn_dec a);
int wd_cmp(wn_dec a, wn_dec b);
wn_dec wd_neg(wn_dec a);
wn_dec wd_abs(wn_dec a);
wn_dec wd_max(wn_dec a, wn_dec b);
wn_dec wd_min(wn_dec a, wn_dec b);
int wd_valid(wn_dec a);
int wd_add(wn_dec a, wn_dec b, wn_dec *r);
int wd_sub(wn_dec a, wn_dec b, wn_dec *r);
int wd_mul(wn_dec a, wn_dec b, wn_dec *r);
int wd_div(wn_dec a, wn_dec b, wn_dec *r);
/* Rounds to a whole number with the given WN_ROUND_* mode. */
int wd_round(wn_dec a, int mode, wn_dec *r);
/* Rounds to a multiple of step (step > 0), counted from origin. */
int wd_round_step(wn_dec a, wn_dec origin, wn_dec step, int mode, wn_dec *r);
/* Whole-number decimal to int64; fractions are refused. */
int wd_to_i64(wn_dec a, int64_t *out);
double wd_to_double(wn_dec a);

/* Copies at most 128 bytes of text into a managed StringBuffer/FixedStringHandle. */
void wn_set_text(wn_text *out, const char *text);
int wn_sha256_hex(const uint8_t *data, size_t length, char hex[65]);

#define WN_TRY(expr) do { int wn_status_ = (expr); if (wn_status_ != WN_OK) return wn_status_; } while (0)
#define WN_REQUIRE(cond) do { if (!(cond)) return WN_INVALID_ARGUMENT; } while (0)

#endif
