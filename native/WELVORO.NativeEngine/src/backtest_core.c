/* BacktestCore: the clock, warmup handoff, last prices and quotes per symbol, interval timers and
 * the drawdown stops of one backtest run. Times are DateTime ticks of the run's one clock kind. */
#include "welvoro_native.h"

#include <stdlib.h>
#include <string.h>

#define TICKS_PER_DAY 864000000000LL

typedef struct { int32_t timer_id; int64_t fire_ticks; } wn_timer_fire;
typedef struct { int32_t triggered; wn_dec peak_equity, drawdown_pct, drawdown_amount, allowed_drawdown; } wn_drawdown_stop;

typedef struct { int32_t id; int64_t interval, next; } timer;

typedef struct {
    int has_price, has_open, has_bid, has_ask;
    wn_dec price, open, bid, ask;
} symbol_state;

typedef struct {
    int64_t now, warmup_end, last_bar_end;
    int warming, cap_gaps_at_midnight, has_last_bar_end;
    wn_dec starting_cash, peak_equity;
    symbol_state *symbols;
    int symbol_count;
    timer *timers;
    int timer_count, timer_capacity;
} core;

static symbol_state *symbol_at(core *c, int32_t id, int create)
{
    if (id < 0) return NULL;
    if (id >= c->symbol_count) {
        if (!create) return NULL;
        int count = id + 16;
        symbol_state *grown = realloc(c->symbols, sizeof *grown * (size_t)count);
        if (!grown) return NULL;
        memset(grown + c->symbol_count, 0, sizeof *grown * (size_t)(count - c->symbol_count));
        c->symbols = grown;
        c->symbol_count = count;
    }
    return &c->symbols[id];
}

WN_EXPORT int welvoro_native_backtest_core_create(int64_t start, int64_t warmup_end, int32_t warming,
                                                  const wn_dec *starting_cash, int32_t cap_gaps, core **result)
{
    core *c = calloc(1, sizeof *c);
    if (!c) return WN_ARITHMETIC;
    c->now = start;
    c->warmup_end = warmup_end;
    c->warming = warming != 0;
    c->starting_cash = *starting_cash;
    c->peak_equity = *starting_cash;
    c->cap_gaps_at_midnight = cap_gaps != 0;
    *result = c;
    return WN_OK;
}

WN_EXPORT void welvoro_native_backtest_core_destroy(core *c)
{
    if (!c) return;
    free(c->symbols);
    free(c->timers);
    free(c);
}

WN_EXPORT int welvoro_native_backtest_core_get_current_time(core *c, int64_t *ticks)
{
    *ticks = c->now;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_advance_time(core *c, int64_t ticks)
{
    c->now = ticks;
    return WN_OK;
}

/* The handoff happens once, at the first observation at or after the warmup end. */
WN_EXPORT int welvoro_native_backtest_core_complete_warmup_if_needed(core *c, int64_t observation, int32_t *completed)
{
    *completed = 0;
    if (c->warming && observation >= c->warmup_end) {
        c->warming = 0;
        c->now = observation;
        *completed = 1;
    }
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_mark_warmup_complete(core *c, int64_t completion)
{
    c->warming = 0;
    c->now = completion;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_update_bar_price(core *c, int32_t symbol, const wn_dec *open, const wn_dec *close,
                                                            int32_t timeframe_minutes)
{
    symbol_state *s = symbol_at(c, symbol, 1);
    WN_REQUIRE(s && timeframe_minutes >= 0);
    s->open = *open;
    s->price = *close;
    s->has_open = s->has_price = 1;
    return WN_OK;
}

/* A missing bid or ask keeps the last one seen. */
WN_EXPORT int welvoro_native_backtest_core_update_tick_price(core *c, int32_t symbol, const wn_dec *price, int32_t has_bid,
                                                             const wn_dec *bid, int32_t has_ask, const wn_dec *ask)
{
    symbol_state *s = symbol_at(c, symbol, 1);
    WN_REQUIRE(s);
    s->price = *price;
    s->has_price = 1;
    if (has_bid) s->bid = *bid, s->has_bid = 1;
    if (has_ask) s->ask = *ask, s->has_ask = 1;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_apply_bar_state(core *c, int64_t end, int32_t symbol, const wn_dec *open,
                                                           const wn_dec *close, int32_t timeframe_minutes)
{
    WN_TRY(welvoro_native_backtest_core_update_bar_price(c, symbol, open, close, timeframe_minutes));
    c->now = end;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_apply_tick_state(core *c, int64_t timestamp, int32_t symbol, const wn_dec *price,
                                                            int32_t has_bid, const wn_dec *bid, int32_t has_ask,
                                                            const wn_dec *ask)
{
    WN_TRY(welvoro_native_backtest_core_update_tick_price(c, symbol, price, has_bid, bid, has_ask, ask));
    c->now = timestamp;
    return WN_OK;
}

/* Replaces the whole price state: a cleared flag leaves that value absent. */
WN_EXPORT int welvoro_native_backtest_core_rebase_price_state(core *c, int32_t symbol, int32_t has_price, const wn_dec *price,
                                                              int32_t has_open, const wn_dec *open, int32_t has_bid,
                                                              const wn_dec *bid, int32_t has_ask, const wn_dec *ask)
{
    symbol_state *s = symbol_at(c, symbol, 1);
    WN_REQUIRE(s);
    s->has_price = has_price != 0, s->price = *price;
    s->has_open = has_open != 0, s->open = *open;
    s->has_bid = has_bid != 0, s->bid = *bid;
    s->has_ask = has_ask != 0, s->ask = *ask;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_get_last_price(core *c, int32_t symbol, wn_dec *value, int32_t *has_value)
{
    symbol_state *s = symbol_at(c, symbol, 0);
    WN_REQUIRE(symbol >= 0);
    *has_value = s && s->has_price;
    if (*has_value) *value = s->price;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_get_last_open_price(core *c, int32_t symbol, wn_dec *value, int32_t *has_value)
{
    symbol_state *s = symbol_at(c, symbol, 0);
    WN_REQUIRE(symbol >= 0);
    *has_value = s && s->has_open;
    if (*has_value) *value = s->open;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_get_last_quote(core *c, int32_t symbol, wn_dec *bid, int32_t *has_bid, wn_dec *ask,
                                                          int32_t *has_ask)
{
    symbol_state *s = symbol_at(c, symbol, 0);
    WN_REQUIRE(symbol >= 0);
    *has_bid = s && s->has_bid;
    *has_ask = s && s->has_ask;
    if (*has_bid) *bid = s->bid;
    if (*has_ask) *ask = s->ask;
    return WN_OK;
}

/* A timer fires one interval after its start, then every interval; restarting an id replaces it. */
WN_EXPORT int welvoro_native_backtest_core_start_timer(core *c, int32_t id, int64_t interval, int64_t start)
{
    WN_REQUIRE(interval > 0);
    for (int i = 0; i < c->timer_count; i++)
        if (c->timers[i].id == id) {
            c->timers[i].interval = interval;
            c->timers[i].next = start + interval;
            return WN_OK;
        }
    if (c->timer_count == c->timer_capacity) {
        int capacity = c->timer_capacity ? c->timer_capacity * 2 : 8;
        timer *grown = realloc(c->timers, sizeof *grown * (size_t)capacity);
        if (!grown) return WN_ARITHMETIC;
        c->timers = grown;
        c->timer_capacity = capacity;
    }
    c->timers[c->timer_count++] = (timer){id, interval, start + interval};
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_stop_timer(core *c, int32_t id)
{
    for (int i = 0; i < c->timer_count; i++)
        if (c->timers[i].id == id) {
            c->timers[i] = c->timers[--c->timer_count];
            return WN_OK;
        }
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_stop_all_timers(core *c)
{
    c->timer_count = 0;
    return WN_OK;
}

/* Emits due fires in time order (a lower id first on a tie), each timer advancing by its
 * interval, until max fires are written or none is due by the limit. */
static int drain(core *c, int64_t limit, wn_timer_fire *fires, int32_t max, int32_t *count)
{
    int n = 0;
    WN_REQUIRE(max >= 0 && (fires || max == 0));
    while (n < max) {
        timer *due = NULL;
        for (int i = 0; i < c->timer_count; i++) {
            timer *t = &c->timers[i];
            if (t->next <= limit && (!due || t->next < due->next || (t->next == due->next && t->id < due->id))) due = t;
        }
        if (!due) break;
        fires[n++] = (wn_timer_fire){due->id, due->next};
        due->next += due->interval;
    }
    *count = n;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_drain_due_timers(core *c, int64_t now, wn_timer_fire *fires, int32_t max,
                                                            int32_t *count)
{
    return drain(c, now, fires, max, count);
}

/* Across a data gap the timers fire up to the gap's end; with gaps capped at midnight only up to
 * the first midnight after the gap's start, and fires between that midnight and the gap's end are
 * skipped. */
WN_EXPORT int welvoro_native_backtest_core_drain_gap_timers(core *c, int64_t gap_start, int64_t gap_end, wn_timer_fire *fires,
                                                            int32_t max, int32_t *count)
{
    int64_t limit = gap_end;
    WN_REQUIRE(gap_end >= gap_start);
    if (c->cap_gaps_at_midnight) {
        int64_t midnight = (gap_start / TICKS_PER_DAY + 1) * TICKS_PER_DAY;
        if (midnight < limit) limit = midnight;
    }
    WN_TRY(drain(c, limit, fires, max, count));
    if (*count < max && limit < gap_end)
        for (int i = 0; i < c->timer_count; i++) {
            timer *t = &c->timers[i];
            if (t->next <= gap_end) t->next += ((gap_end - t->next) / t->interval + 1) * t->interval;
        }
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_set_last_bar_end(core *c, int64_t ticks)
{
    c->last_bar_end = ticks;
    c->has_last_bar_end = 1;
    return WN_OK;
}

WN_EXPORT int welvoro_native_backtest_core_get_last_bar_end(core *c, int64_t *ticks, int32_t *has_value)
{
    *has_value = c->has_last_bar_end;
    *ticks = c->last_bar_end;
    return WN_OK;
}

/* reference x threshold% is the allowed drawdown; the stop triggers once the drawdown reaches it. */
static int drawdown(wn_dec reference, wn_dec equity, wn_dec threshold_pct, wn_drawdown_stop *r)
{
    memset(r, 0, sizeof *r);
    r->peak_equity = reference;
    WN_TRY(wd_sub(reference, equity, &r->drawdown_amount));
    if (wd_sign(reference) > 0) {
        WN_TRY(wd_div(r->drawdown_amount, reference, &r->drawdown_pct));
        WN_TRY(wd_mul(r->drawdown_pct, wd_int(100), &r->drawdown_pct));
    }
    WN_TRY(wd_mul(reference, threshold_pct, &r->allowed_drawdown));
    WN_TRY(wd_div(r->allowed_drawdown, wd_int(100), &r->allowed_drawdown));
    r->triggered = wd_sign(threshold_pct) > 0 && wd_sign(r->drawdown_amount) > 0 &&
                   wd_cmp(r->drawdown_amount, r->allowed_drawdown) >= 0;
    return WN_OK;
}

/* Measured from the highest equity seen, starting at the starting cash. */
WN_EXPORT int welvoro_native_backtest_core_evaluate_trailing_drawdown(core *c, const wn_dec *equity, const wn_dec *threshold,
                                                                      wn_drawdown_stop *result)
{
    c->peak_equity = wd_max(c->peak_equity, *equity);
    return drawdown(c->peak_equity, *equity, *threshold, result);
}

/* Measured from the starting cash. */
WN_EXPORT int welvoro_native_backtest_core_evaluate_start_drawdown(core *c, const wn_dec *equity, const wn_dec *threshold,
                                                                   wn_drawdown_stop *result)
{
    return drawdown(c->starting_cash, *equity, *threshold, result);
}
