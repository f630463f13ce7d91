/* Exact arithmetic on .NET decimal values (96-bit magnitude, scale 0-28), carried out on a
 * 256-bit intermediate so that a result is rounded once, half to even, like System.Decimal. */
#include "welvoro_native.h"

#include <math.h>
#include <string.h>

#define LIMBS 8

typedef struct { uint32_t w[LIMBS]; } u256;
typedef struct { u256 m; int scale; int neg; } num;

static int u_zero(const u256 *a)
{
    for (int i = 0; i < LIMBS; i++)
        if (a->w[i]) return 0;
    return 1;
}

static int u_bits(const u256 *a)
{
    for (int i = LIMBS - 1; i >= 0; i--)
        if (a->w[i]) return i * 32 + 32 - __builtin_clz(a->w[i]);
    return 0;
}

static int u_cmp(const u256 *a, const u256 *b)
{
    for (int i = LIMBS - 1; i >= 0; i--)
        if (a->w[i] != b->w[i]) return a->w[i] < b->w[i] ? -1 : 1;
    return 0;
}

static int u_add(u256 *r, const u256 *a, const u256 *b)
{
    uint64_t carry = 0;
    for (int i = 0; i < LIMBS; i++) {
        carry += (uint64_t)a->w[i] + b->w[i];
        r->w[i] = (uint32_t)carry;
        carry >>= 32;
    }
    return carry != 0;
}

static void u_sub(u256 *r, const u256 *a, const u256 *b)
{
    int64_t borrow = 0;
    for (int i = 0; i < LIMBS; i++) {
        int64_t d = (int64_t)a->w[i] - b->w[i] - borrow;
        borrow = d < 0;
        r->w[i] = (uint32_t)(d + (borrow ? ((int64_t)1 << 32) : 0));
    }
}

static int u_mul_small(u256 *a, uint32_t m, uint32_t add)
{
    uint64_t carry = add;
    for (int i = 0; i < LIMBS; i++) {
        carry += (uint64_t)a->w[i] * m;
        a->w[i] = (uint32_t)carry;
        carry >>= 32;
    }
    return carry != 0;
}

static uint32_t u_div_small(u256 *a, uint32_t d)
{
    uint64_t rem = 0;
    for (int i = LIMBS - 1; i >= 0; i--) {
        uint64_t cur = (rem << 32) | a->w[i];
        a->w[i] = (uint32_t)(cur / d);
        rem = cur % d;
    }
    return (uint32_t)rem;
}

static int u_mul(u256 *r, const u256 *a, const u256 *b)
{
    uint32_t out[2 * LIMBS] = {0};
    for (int i = 0; i < LIMBS; i++) {
        uint64_t carry = 0;
        if (!a->w[i]) continue;
        for (int j = 0; j < LIMBS; j++) {
            carry += (uint64_t)a->w[i] * b->w[j] + out[i + j];
            out[i + j] = (uint32_t)carry;
            carry >>= 32;
        }
        out[i + LIMBS] = (uint32_t)carry;
    }
    for (int i = LIMBS; i < 2 * LIMBS; i++)
        if (out[i]) return 1;
    memcpy(r->w, out, sizeof r->w);
    return 0;
}

/* Shift-subtract long division: q = a / b, rem = a % b. */
static void u_divmod(const u256 *a, const u256 *b, u256 *q, u256 *rem)
{
    u256 quotient = {{0}}, r = {{0}};
    for (int bit = u_bits(a) - 1; bit >= 0; bit--) {
        u_add(&r, &r, &r);
        r.w[0] |= (a->w[bit / 32] >> (bit % 32)) & 1u;
        if (u_cmp(&r, b) >= 0) {
            u_sub(&r, &r, b);
            quotient.w[bit / 32] |= 1u << (bit % 32);
        }
    }
    *q = quotient;
    if (rem) *rem = r;
}

static int u_scale_up(u256 *a, int digits)
{
    for (; digits > 0; digits--)
        if (u_mul_small(a, 10, 0)) return 1;
    return 0;
}

static num from_dec(wn_dec d)
{
    num n;
    memset(&n, 0, sizeof n);
    n.m.w[0] = (uint32_t)d.lo;
    n.m.w[1] = (uint32_t)d.mid;
    n.m.w[2] = (uint32_t)d.hi;
    n.scale = (d.flags >> 16) & 0xFF;
    n.neg = d.flags < 0;
    return n;
}

/* Rounds the value to 96 bits and scale <= 28 once, half to even, and packs it. */
static int to_dec(num n, wn_dec *out)
{
    int last = 0, sticky = 0;
    while (n.scale > 28 || u_bits(&n.m) > 96) {
        if (n.scale <= 0) return WN_OVERFLOW;
        sticky |= last != 0;
        last = (int)u_div_small(&n.m, 10);
        n.scale--;
        if (n.scale <= 28 && u_bits(&n.m) <= 96) {
            if (last > 5 || (last == 5 && (sticky || (n.m.w[0] & 1u)))) {
                u256 one = {{1}};
                u_add(&n.m, &n.m, &one);
            }
            last = 0;
            sticky = 0;
        }
    }
    if (u_zero(&n.m)) n.neg = 0;
    out->lo = (int32_t)n.m.w[0];
    out->mid = (int32_t)n.m.w[1];
    out->hi = (int32_t)n.m.w[2];
    out->flags = (int32_t)(((uint32_t)n.scale << 16) | (n.neg ? 0x80000000u : 0u));
    return WN_OK;
}

/* Brings both magnitudes to the larger scale. */
static int align(num *a, num *b)
{
    if (a->scale < b->scale) {
        if (u_scale_up(&a->m, b->scale - a->scale)) return WN_OVERFLOW;
        a->scale = b->scale;
    } else if (b->scale < a->scale) {
        if (u_scale_up(&b->m, a->scale - b->scale)) return WN_OVERFLOW;
        b->scale = a->scale;
    }
    return WN_OK;
}

wn_dec wd_int(int64_t value)
{
    return wd_scaled(value, 0);
}

wn_dec wd_scaled(int64_t value, int scale)
{
    uint64_t magnitude = value < 0 ? (uint64_t)0 - (uint64_t)value : (uint64_t)value;
    wn_dec d;
    d.lo = (int32_t)(uint32_t)magnitude;
    d.mid = (int32_t)(uint32_t)(magnitude >> 32);
    d.hi = 0;
    d.flags = (int32_t)(((uint32_t)scale << 16) | (value < 0 ? 0x80000000u : 0u));
    return d;
}

int wd_valid(wn_dec a)
{
    return (a.flags & 0x7F00FFFF) == 0 && ((a.flags >> 16) & 0xFF) <= 28;
}

int wd_is_zero(wn_dec a)
{
    return a.lo == 0 && a.mid == 0 && a.hi == 0;
}

int wd_sign(wn_dec a)
{
    return wd_is_zero(a) ? 0 : (a.flags < 0 ? -1 : 1);
}

wn_dec wd_neg(wn_dec a)
{
    if (!wd_is_zero(a)) a.flags ^= (int32_t)0x80000000u;
    return a;
}

wn_dec wd_abs(wn_dec a)
{
    a.flags &= 0x7FFFFFFF;
    return a;
}

int wd_cmp(wn_dec a, wn_dec b)
{
    int sa = wd_sign(a), sb = wd_sign(b);
    if (sa != sb) return sa < sb ? -1 : 1;
    if (sa == 0) return 0;
    num x = from_dec(a), y = from_dec(b);
    align(&x, &y);
    int c = u_cmp(&x.m, &y.m);
    return sa < 0 ? -c : c;
}

wn_dec wd_max(wn_dec a, wn_dec b)
{
    return wd_cmp(a, b) >= 0 ? a : b;
}

wn_dec wd_min(wn_dec a, wn_dec b)
{
    return wd_cmp(a, b) <= 0 ? a : b;
}

int wd_add(wn_dec a, wn_dec b, wn_dec *r)
{
    num x = from_dec(a), y = from_dec(b), z;
    WN_TRY(align(&x, &y));
    z.scale = x.scale;
    if (x.neg == y.neg) {
        if (u_add(&z.m, &x.m, &y.m)) return WN_OVERFLOW;
        z.neg = x.neg;
    } else if (u_cmp(&x.m, &y.m) >= 0) {
        u_sub(&z.m, &x.m, &y.m);
        z.neg = x.neg;
    } else {
        u_sub(&z.m, &y.m, &x.m);
        z.neg = y.neg;
    }
    return to_dec(z, r);
}

int wd_sub(wn_dec a, wn_dec b, wn_dec *r)
{
    return wd_add(a, wd_neg(b), r);
}

int wd_mul(wn_dec a, wn_dec b, wn_dec *r)
{
    num x = from_dec(a), y = from_dec(b), z;
    if (u_mul(&z.m, &x.m, &y.m)) return WN_OVERFLOW;
    z.scale = x.scale + y.scale;
    z.neg = x.neg != y.neg;
    return to_dec(z, r);
}

int wd_div(wn_dec a, wn_dec b, wn_dec *r)
{
    num x = from_dec(a), y = from_dec(b), z;
    if (u_zero(&y.m)) return WN_ARITHMETIC;
    /* The dividend is widened by enough digits for 29 significant result digits; an inexact
     * quotient gets one sticky digit so that the single final rounding sees no false tie. */
    int extra = 38;
    u256 rem;
    if (u_scale_up(&x.m, extra)) return WN_OVERFLOW;
    u_divmod(&x.m, &y.m, &z.m, &rem);
    z.scale = x.scale - y.scale + extra;
    z.neg = x.neg != y.neg;
    if (!u_zero(&rem)) {
        u_mul_small(&z.m, 10, 1);
        z.scale++;
    } else {
        /* An exact quotient keeps no more trailing zeros than the operands' scales imply. */
        int floor_scale = x.scale - y.scale;
        if (floor_scale < 0) floor_scale = 0;
        while (z.scale > floor_scale) {
            u256 t = z.m;
            if (u_div_small(&t, 10) != 0) break;
            z.m = t;
            z.scale--;
        }
    }
    while (z.scale < 0) {
        if (u_mul_small(&z.m, 10, 0)) return WN_OVERFLOW;
        z.scale++;
    }
    return to_dec(z, r);
}

int wd_round(wn_dec a, int mode, wn_dec *r)
{
    num x = from_dec(a);
    int last = 0, sticky = 0;
    while (x.scale > 0) {
        sticky |= last != 0;
        last = (int)u_div_small(&x.m, 10);
        x.scale--;
    }
    int up;
    switch (mode) {
    case WN_ROUND_AWAY: up = last >= 5; break;
    case WN_ROUND_EVEN: up = last > 5 || (last == 5 && (sticky || (x.m.w[0] & 1u))); break;
    case WN_ROUND_FLOOR: up = x.neg && (last || sticky); break;
    case WN_ROUND_CEIL: up = !x.neg && (last || sticky); break;
    default: up = 0; break;
    }
    if (up) {
        u256 one = {{1}};
        u_add(&x.m, &x.m, &one);
    }
    return to_dec(x, r);
}

int wd_round_step(wn_dec a, wn_dec origin, wn_dec step, int mode, wn_dec *r)
{
    wn_dec offset, steps, whole, back;
    if (wd_sign(step) <= 0) return WN_INVALID_ARGUMENT;
    WN_TRY(wd_sub(a, origin, &offset));
    WN_TRY(wd_div(offset, step, &steps));
    WN_TRY(wd_round(steps, mode, &whole));
    WN_TRY(wd_mul(whole, step, &back));
    return wd_add(origin, back, r);
}

int wd_to_i64(wn_dec a, int64_t *out)
{
    num x = from_dec(a);
    while (x.scale > 0) {
        if (u_div_small(&x.m, 10) != 0) return WN_INVALID_ARGUMENT;
        x.scale--;
    }
    if (u_bits(&x.m) > 63) {
        if (x.neg && u_bits(&x.m) == 64 && x.m.w[1] == 0x80000000u && x.m.w[0] == 0) {
            *out = INT64_MIN;
            return WN_OK;
        }
        return WN_OVERFLOW;
    }
    uint64_t m = ((uint64_t)x.m.w[1] << 32) | x.m.w[0];
    *out = x.neg ? -(int64_t)m : (int64_t)m;
    return WN_OK;
}

double wd_to_double(wn_dec a)
{
    double m = (double)(uint32_t)a.hi * 18446744073709551616.0 +
               (double)(((uint64_t)(uint32_t)a.mid << 32) | (uint32_t)a.lo);
    double v = m / pow(10.0, (a.flags >> 16) & 0xFF);
    return a.flags < 0 ? -v : v;
}

void wn_set_text(wn_text *out, const char *text)
{
    size_t length = strlen(text);
    if (length > sizeof out->bytes) length = sizeof out->bytes;
    memset(out, 0, sizeof *out);
    memcpy(out->bytes, text, length);
    out->length = (int32_t)length;
}
