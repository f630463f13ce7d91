/* Accounting rules the backtest and live engines rest on: tick and price-grid rounding, slippage
 * and spread, margin, cash, PnL, equity and drawdown, netting and hedge transitions, pending-order
 * fills, commission schedules, corporate actions and portfolio valuation. Amounts are exact
 * decimals; prices round half away from zero to their grid. */
#include "welvoro_native.h"

typedef struct { wn_dec equity, peak, drawdown, max_drawdown; } wn_equity_update;
typedef struct {
    wn_dec new_quantity, new_average, closed, opened, realized, released, required, commission, cash;
    int32_t kind;
} wn_transition;
typedef struct { wn_dec fill_price; int32_t should_fill, triggered; } wn_fill_decision;
typedef struct { wn_dec realized, cash, total_cash; } wn_hedge_close;
typedef struct { wn_dec quantity, price; } wn_split;
typedef struct { wn_dec up_to_notional, leverage; } wn_tier_value;
typedef struct {
    int32_t basis, side, rounding, tier_offset, tier_count, reserved;
    wn_dec rate, minimum, maximum, maximum_percent_notional, rounding_increment;
} wn_component;
typedef struct { wn_dec up_to_basis, rate; } wn_tier_entry;
typedef struct {
    int32_t account_index, is_long, profit_identity, profit_inverse;
    wn_dec entry, current, quantity, contract_size, profit_bid, profit_ask;
} wn_position_observation;
typedef struct {
    int32_t reporting_identity, reporting_inverse, reserved0, reserved1;
    wn_dec cash, locked_margin, reporting_bid, reporting_ask;
} wn_account_observation;
typedef struct { wn_dec cash, non_cash; wn_equity_update update; } wn_portfolio_observation;

enum { TRANSITION_OPEN_INCREASE = 1, TRANSITION_REDUCE = 2, TRANSITION_CLOSE = 3, TRANSITION_REVERSE = 4 };
enum { ORDER_MARKET = 0, ORDER_LIMIT = 1, ORDER_STOP = 2, ORDER_STOP_LIMIT = 3 };
enum { BASIS_FIXED, BASIS_QUANTITY, BASIS_LOTS, BASIS_NOTIONAL, BASIS_MILLION_NOTIONAL, BASIS_PERCENT_NOTIONAL };
enum { SIDE_BOTH, SIDE_BUY, SIDE_SELL };
enum { COMMISSION_ROUND_NONE, COMMISSION_ROUND_UP, COMMISSION_ROUND_NEAREST };

static const wn_dec ZERO = {0, 0, 0, 0};

static int mul3(wn_dec a, wn_dec b, wn_dec c, wn_dec *r)
{
    wn_dec t;
    WN_TRY(wd_mul(a, b, &t));
    return wd_mul(t, c, r);
}

static int round_to_tick(wn_dec price, wn_dec tick, wn_dec *r)
{
    /* A tick of zero or less means the instrument has no price grid. */
    if (wd_sign(tick) <= 0) {
        *r = price;
        return WN_OK;
    }
    return wd_round_step(price, ZERO, tick, WN_ROUND_AWAY, r);
}

/* quantity x price x contract size / leverage; leverage must be positive. */
static int margin_of(wn_dec quantity, wn_dec price, wn_dec contract_size, wn_dec leverage, wn_dec *r)
{
    wn_dec notional;
    WN_REQUIRE(wd_sign(leverage) > 0);
    WN_TRY(mul3(wd_abs(quantity), price, contract_size, &notional));
    return wd_div(notional, leverage, r);
}

/* Moves the price against the trader by slippageBps basis points. */
static int slip(wn_dec price, wn_dec bps, int is_buy, wn_dec tick, int round, wn_dec *r)
{
    wn_dec move, moved;
    WN_TRY(mul3(price, bps, wd_scaled(1, 4), &move));
    WN_TRY(is_buy ? wd_add(price, move, &moved) : wd_sub(price, move, &moved));
    return round ? round_to_tick(moved, tick, r) : (*r = moved, WN_OK);
}

static int convert(wn_dec amount, wn_dec bid, wn_dec ask, int inverse, wn_dec *r)
{
    /* A direct route sells the source currency at the bid and buys it back at the ask; an inverse
     * route divides by the ask (or the bid for a debt). */
    WN_REQUIRE(wd_sign(bid) > 0 && wd_cmp(ask, bid) >= 0);
    int positive = wd_sign(amount) >= 0;
    if (!inverse) return wd_mul(amount, positive ? bid : ask, r);
    return wd_div(amount, positive ? ask : bid, r);
}

static int equity_update(wn_dec cash, wn_dec unrealized, wn_dec peak, wn_dec max_drawdown, wn_equity_update *r)
{
    WN_TRY(wd_add(cash, unrealized, &r->equity));
    r->peak = wd_max(peak, r->equity);
    r->drawdown = ZERO;
    if (wd_sign(r->peak) > 0) {
        wn_dec gap;
        WN_TRY(wd_sub(r->peak, r->equity, &gap));
        WN_TRY(wd_div(gap, r->peak, &r->drawdown));
    }
    r->max_drawdown = wd_max(max_drawdown, r->drawdown);
    return WN_OK;
}

WN_EXPORT int welvoro_native_accounting_round_to_tick(const wn_dec *price, const wn_dec *tick, wn_dec *result)
{
    return round_to_tick(*price, *tick, result);
}

/* direction: 0 nearest, above 0 up, below 0 down. */
WN_EXPORT int welvoro_native_accounting_round_to_price_grid(const wn_dec *price, const wn_dec *origin, const wn_dec *step,
                                                            int32_t direction, wn_dec *result)
{
    int mode = direction == 0 ? WN_ROUND_AWAY : direction > 0 ? WN_ROUND_CEIL : WN_ROUND_FLOOR;
    return wd_round_step(*price, *origin, *step, mode, result);
}

/* direction: 0 or above floors to the grid, below 0 ceils. */
WN_EXPORT int welvoro_native_accounting_floor_to_price_grid(const wn_dec *price, const wn_dec *origin, const wn_dec *step,
                                                            int32_t direction, wn_dec *result)
{
    return wd_round_step(*price, *origin, *step, direction >= 0 ? WN_ROUND_FLOOR : WN_ROUND_CEIL, result);
}

WN_EXPORT int welvoro_native_accounting_apply_slippage(const wn_dec *price, const wn_dec *bps, int32_t is_buy,
                                                       const wn_dec *tick, int32_t round, wn_dec *result)
{
    return slip(*price, *bps, is_buy, *tick, round, result);
}

/* Under the cTrader contract prices are bids and a buy pays the whole spread; otherwise prices
 * are mids and each side pays half of it. Slippage follows, then tick rounding. */
WN_EXPORT int welvoro_native_accounting_apply_spread_slippage(const wn_dec *price, const wn_dec *spread, const wn_dec *bps,
                                                              int32_t is_buy, int32_t ctrader, const wn_dec *tick,
                                                              int32_t round, wn_dec *result)
{
    wn_dec charge = *spread, quoted;
    WN_REQUIRE(wd_sign(*spread) >= 0);
    if (!ctrader) WN_TRY(wd_div(*spread, wd_int(2), &charge));
    else if (!is_buy) charge = ZERO;
    WN_TRY(is_buy ? wd_add(*price, charge, &quoted) : wd_sub(*price, charge, &quoted));
    return slip(quoted, *bps, is_buy, *tick, round, result);
}

WN_EXPORT int welvoro_native_accounting_required_margin(const wn_dec *quantity, const wn_dec *price, const wn_dec *contract_size,
                                                        const wn_dec *leverage, wn_dec *result)
{
    return margin_of(*quantity, *price, *contract_size, *leverage, result);
}

/* Opening locks the margin and pays the commission; closing releases the margin less the
 * commission. Cash never holds locked margin. */
WN_EXPORT int welvoro_native_accounting_cash_impact(const wn_dec *quantity, const wn_dec *margin_price, const wn_dec *contract_size,
                                                    const wn_dec *leverage, const wn_dec *commission, int32_t is_closing,
                                                    wn_dec *result)
{
    wn_dec margin;
    WN_TRY(margin_of(*quantity, *margin_price, *contract_size, *leverage, &margin));
    return wd_sub(is_closing ? margin : wd_neg(margin), *commission, result);
}

WN_EXPORT int welvoro_native_accounting_currency_convert(const wn_dec *amount, const wn_dec *bid, const wn_dec *ask,
                                                         int32_t inverse, wn_dec *result)
{
    return convert(*amount, *bid, *ask, inverse, result);
}

WN_EXPORT int welvoro_native_accounting_converted_cash_impact(const wn_dec *released, const wn_dec *required,
                                                              const wn_dec *realized, const wn_dec *commission, wn_dec *result)
{
    wn_dec t;
    WN_TRY(wd_sub(*released, *required, &t));
    WN_TRY(wd_add(t, *realized, &t));
    return wd_sub(t, *commission, result);
}

WN_EXPORT int welvoro_native_accounting_position_unrealized(const wn_dec *current, const wn_dec *average,
                                                            const wn_dec *signed_quantity, wn_dec *result)
{
    wn_dec move;
    WN_TRY(wd_sub(*current, *average, &move));
    return wd_mul(move, *signed_quantity, result);
}

WN_EXPORT int welvoro_native_accounting_position_unrealized_pct(const wn_dec *current, const wn_dec *average,
                                                                const wn_dec *signed_quantity, wn_dec *result)
{
    wn_dec move, ratio;
    if (wd_sign(*average) == 0 || wd_sign(*signed_quantity) == 0) {
        *result = ZERO;
        return WN_OK;
    }
    WN_TRY(wd_sub(*current, *average, &move));
    WN_TRY(wd_div(move, *average, &ratio));
    if (wd_sign(*signed_quantity) < 0) ratio = wd_neg(ratio);
    return wd_mul(ratio, wd_int(100), result);
}

WN_EXPORT int welvoro_native_accounting_directional_pnl(const wn_dec *entry, const wn_dec *current, const wn_dec *quantity,
                                                        const wn_dec *contract_size, int32_t is_long, wn_dec *result)
{
    wn_dec move;
    WN_TRY(is_long ? wd_sub(*current, *entry, &move) : wd_sub(*entry, *current, &move));
    return mul3(move, *quantity, *contract_size, result);
}

/* Drawdown is a fraction of the peak: 0.25 for an account a quarter below its high-water mark. */
WN_EXPORT int welvoro_native_accounting_equity_update(const wn_dec *cash, const wn_dec *unrealized, const wn_dec *peak,
                                                      const wn_dec *max_drawdown, wn_equity_update *result)
{
    return equity_update(*cash, *unrealized, *peak, *max_drawdown, result);
}

WN_EXPORT int welvoro_native_accounting_account_equity(const wn_dec *cash, const wn_dec *margin, const wn_dec *unrealized,
                                                       wn_dec *result)
{
    wn_dec t;
    WN_TRY(wd_add(*cash, *margin, &t));
    return wd_add(t, *unrealized, result);
}

WN_EXPORT int welvoro_native_accounting_total_return_pct(const wn_dec *start, const wn_dec *current, wn_dec *result)
{
    wn_dec gain, ratio;
    if (wd_sign(*start) <= 0) {
        *result = ZERO;
        return WN_OK;
    }
    WN_TRY(wd_sub(*current, *start, &gain));
    WN_TRY(wd_div(gain, *start, &ratio));
    return wd_mul(ratio, wd_int(100), result);
}

static int margin_level_at_or_below(wn_dec equity, wn_dec used, wn_dec level, int *result)
{
    wn_dec lhs, rhs;
    *result = 0;
    if (wd_sign(used) <= 0) return WN_OK;
    /* equity / used x 100 <= level, compared without dividing. */
    WN_TRY(wd_mul(equity, wd_int(100), &lhs));
    WN_TRY(wd_mul(used, level, &rhs));
    *result = wd_cmp(lhs, rhs) <= 0;
    return WN_OK;
}

WN_EXPORT int welvoro_native_accounting_margin_stop_out_triggered(const wn_dec *equity, const wn_dec *used, const wn_dec *level,
                                                                  int32_t *result)
{
    int triggered;
    WN_TRY(margin_level_at_or_below(*equity, *used, *level, &triggered));
    *result = triggered;
    return WN_OK;
}

/* Smallest quantity, in whole steps and at most the position, whose close lifts the margin level
 * above the stop-out level: closing q releases q x price x size / leverage of margin and costs its
 * share of the closing commission. */
WN_EXPORT int welvoro_native_accounting_smart_stop_out_quantity(const wn_dec *equity, const wn_dec *used, const wn_dec *level,
                                                                const wn_dec *position, const wn_dec *step, const wn_dec *price,
                                                                const wn_dec *contract_size, const wn_dec *leverage,
                                                                const wn_dec *closing_commission, wn_dec *result)
{
    int triggered;
    wn_dec quantity = wd_abs(*position), unit_margin, unit_cost, k, lhs, rhs, need, q;
    WN_TRY(margin_level_at_or_below(*equity, *used, *level, &triggered));
    if (!triggered || wd_sign(quantity) == 0) {
        *result = ZERO;
        return WN_OK;
    }
    WN_TRY(margin_of(wd_int(1), *price, *contract_size, *leverage, &unit_margin));
    WN_TRY(wd_div(*closing_commission, quantity, &unit_cost));
    /* (E - c q) x 100 > L x (U - m q)  <=>  q x (L m - 100 c) > L U - 100 E */
    WN_TRY(wd_mul(*level, unit_margin, &lhs));
    WN_TRY(wd_mul(unit_cost, wd_int(100), &rhs));
    WN_TRY(wd_sub(lhs, rhs, &k));
    if (wd_sign(k) <= 0) {
        *result = quantity;
        return WN_OK;
    }
    WN_TRY(wd_mul(*level, *used, &lhs));
    WN_TRY(wd_mul(*equity, wd_int(100), &rhs));
    WN_TRY(wd_sub(lhs, rhs, &need));
    WN_TRY(wd_div(need, k, &q));
    if (wd_sign(*step) > 0) {
        wn_dec rounded;
        WN_TRY(wd_round_step(q, ZERO, *step, WN_ROUND_CEIL, &rounded));
        /* Landing exactly on the level is still a stop-out, so one more step is needed. */
        if (wd_cmp(rounded, q) == 0) WN_TRY(wd_add(rounded, *step, &rounded));
        q = rounded;
    }
    *result = wd_min(q, quantity);
    return WN_OK;
}

/* Pips: rate pips per lot per day, each pip worth pip size x contract size. Percentage: an annual
 * rate on the position's notional over a 360-day year. */
WN_EXPORT int welvoro_native_accounting_swap_amount(const wn_dec *rate, const wn_dec *lots, const wn_dec *contract_size,
                                                    const wn_dec *last_price, const wn_dec *pip_size, int32_t multiplier,
                                                    int32_t calculation_type, wn_dec *result)
{
    wn_dec units, value;
    WN_TRY(wd_mul(*lots, *contract_size, &units));
    if (calculation_type == 0) {
        WN_TRY(mul3(*rate, units, *pip_size, &value));
    } else if (calculation_type == 1) {
        WN_TRY(mul3(*rate, units, *last_price, &value));
        WN_TRY(wd_div(value, wd_int(36000), &value));
    } else {
        return WN_INVALID_ARGUMENT;
    }
    return wd_mul(value, wd_int(multiplier), result);
}

WN_EXPORT int welvoro_native_order_netting_transition(const wn_dec *current_quantity, const wn_dec *current_average,
                                                      const wn_dec *fill_quantity, const wn_dec *fill_price,
                                                      const wn_dec *leverage, const wn_dec *commission,
                                                      const wn_dec *contract_size, wn_transition *r)
{
    wn_dec cur = *current_quantity, fill = *fill_quantity, price = *fill_price, t;
    int cur_sign = wd_sign(cur), fill_sign = wd_sign(fill);
    WN_REQUIRE(fill_sign != 0 && wd_sign(*leverage) > 0);
    r->commission = *commission;
    r->closed = r->realized = r->released = ZERO;
    WN_TRY(wd_add(cur, fill, &r->new_quantity));
    if (cur_sign == 0 || cur_sign == fill_sign) {
        /* The average is weighted by absolute size: 100 at 10 plus 50 at 13 averages 11. */
        wn_dec old_cost, new_cost;
        r->kind = TRANSITION_OPEN_INCREASE;
        r->opened = wd_abs(fill);
        WN_TRY(wd_mul(wd_abs(cur), *current_average, &old_cost));
        WN_TRY(wd_mul(r->opened, price, &new_cost));
        WN_TRY(wd_add(old_cost, new_cost, &t));
        WN_TRY(wd_div(t, wd_abs(r->new_quantity), &r->new_average));
    } else {
        int cmp = wd_cmp(wd_abs(fill), wd_abs(cur));
        r->closed = wd_min(wd_abs(fill), wd_abs(cur));
        WN_TRY(wd_sub(price, *current_average, &t));
        if (cur_sign < 0) t = wd_neg(t);
        WN_TRY(mul3(t, r->closed, *contract_size, &r->realized));
        WN_TRY(margin_of(r->closed, *current_average, *contract_size, *leverage, &r->released));
        if (cmp < 0) {
            r->kind = TRANSITION_REDUCE;
            r->opened = ZERO;
            r->new_average = *current_average;
        } else if (cmp == 0) {
            r->kind = TRANSITION_CLOSE;
            r->opened = ZERO;
            r->new_average = ZERO;
        } else {
            r->kind = TRANSITION_REVERSE;
            WN_TRY(wd_sub(wd_abs(fill), r->closed, &r->opened));
            r->new_average = price;
        }
    }
    if (wd_sign(r->opened) > 0) WN_TRY(margin_of(r->opened, price, *contract_size, *leverage, &r->required));
    else r->required = ZERO;
    return welvoro_native_accounting_converted_cash_impact(&r->released, &r->required, &r->realized, commission, &r->cash);
}

WN_EXPORT int welvoro_native_order_close_hedge_position(const wn_dec *entry, const wn_dec *fill, const wn_dec *quantity,
                                                        const wn_dec *contract_size, const wn_dec *leverage,
                                                        const wn_dec *commission, int32_t is_long, wn_hedge_close *r)
{
    wn_dec released;
    WN_TRY(welvoro_native_accounting_directional_pnl(entry, fill, quantity, contract_size, is_long, &r->realized));
    WN_TRY(margin_of(*quantity, *entry, *contract_size, *leverage, &released));
    WN_TRY(wd_add(released, r->realized, &r->cash));
    return wd_sub(r->cash, *commission, &r->total_cash);
}

/* Decides whether a pending order fills on a bar. Buy orders trigger on the ask series and sell
 * orders on the bid series when the bid/ask trigger model is on, otherwise on the bar's OHLC.
 * Limits fill at their price or at a better open; stops and markets fill at the trigger or a
 * worse open, then pay the spread (for buys priced off the bid) and the slippage. */
WN_EXPORT int welvoro_native_order_pending_fill_price(
    int32_t order_type, int32_t is_buy, int32_t bid_ask_trigger, int32_t stop_immediate, int32_t stop_triggered,
    const wn_dec *bar_open, const wn_dec *bar_high, const wn_dec *bar_low, const wn_dec *bid_open, const wn_dec *ask_open,
    const wn_dec *bid_high, const wn_dec *ask_high, const wn_dec *bid_low, const wn_dec *ask_low, const wn_dec *limit,
    const wn_dec *stop, const wn_dec *spread, const wn_dec *bps, const wn_dec *tick, int32_t round, wn_fill_decision *r)
{
    wn_dec open = *bar_open, high = *bar_high, low = *bar_low, price = ZERO;
    int fills = 0, triggered = 0, market_fill = 0;
    if (bid_ask_trigger) {
        open = is_buy ? *ask_open : *bid_open;
        high = is_buy ? *ask_high : *bid_high;
        low = is_buy ? *ask_low : *bid_low;
    }
    WN_REQUIRE(order_type >= ORDER_MARKET && order_type <= ORDER_STOP_LIMIT);
    if (order_type == ORDER_MARKET) {
        fills = 1;
        market_fill = 1;
        price = open;
    } else if (order_type == ORDER_LIMIT) {
        fills = is_buy ? wd_cmp(low, *limit) <= 0 : wd_cmp(high, *limit) >= 0;
        price = is_buy ? wd_min(open, *limit) : wd_max(open, *limit);
    } else {
        int reached = stop_triggered || (is_buy ? wd_cmp(high, *stop) >= 0 : wd_cmp(low, *stop) <= 0);
        wn_dec trigger_price = stop_triggered || stop_immediate ? open : (is_buy ? wd_max(open, *stop) : wd_min(open, *stop));
        triggered = reached && !stop_triggered;
        if (reached && order_type == ORDER_STOP) {
            fills = 1;
            market_fill = 1;
            price = trigger_price;
        } else if (reached) {
            fills = is_buy ? wd_cmp(low, *limit) <= 0 && wd_cmp(trigger_price, *limit) <= 0
                           : wd_cmp(high, *limit) >= 0 && wd_cmp(trigger_price, *limit) >= 0;
            price = *limit;
        }
    }
    if (fills && market_fill) {
        wn_dec quoted = price;
        if (!bid_ask_trigger && is_buy) WN_TRY(wd_add(price, *spread, &quoted));
        WN_TRY(slip(quoted, *bps, is_buy, *tick, 0, &price));
    }
    if (fills && round) WN_TRY(round_to_tick(price, *tick, &price));
    r->fill_price = fills ? price : ZERO;
    r->should_fill = fills;
    r->triggered = triggered;
    return WN_OK;
}

static int commission_rounding(wn_dec amount, int rounding, wn_dec increment, wn_dec *r)
{
    if (rounding == COMMISSION_ROUND_NONE || wd_sign(increment) <= 0) {
        *r = amount;
        return WN_OK;
    }
    return wd_round_step(amount, ZERO, increment, rounding == COMMISSION_ROUND_UP ? WN_ROUND_CEIL : WN_ROUND_AWAY, r);
}

/* Minimum, maximum and percent-of-notional caps (zero means none), then rounding. */
static int assess(wn_dec raw, wn_dec notional, wn_dec minimum, wn_dec maximum, wn_dec maximum_pct, int rounding,
                  wn_dec increment, wn_dec *r)
{
    wn_dec amount = raw;
    if (wd_sign(minimum) > 0 && wd_sign(raw) > 0) amount = wd_max(amount, minimum);
    if (wd_sign(maximum) > 0) amount = wd_min(amount, maximum);
    if (wd_sign(maximum_pct) > 0) {
        wn_dec cap;
        WN_TRY(mul3(wd_abs(notional), maximum_pct, wd_scaled(1, 2), &cap));
        amount = wd_min(amount, cap);
    }
    return commission_rounding(amount, rounding, increment, r);
}

WN_EXPORT int welvoro_native_accounting_commission_assess_cumulative(const wn_dec *raw, const wn_dec *notional,
                                                                     const wn_dec *minimum, const wn_dec *maximum,
                                                                     const wn_dec *maximum_pct, int32_t rounding,
                                                                     const wn_dec *increment, const wn_dec *prior,
                                                                     wn_dec *delta, wn_dec *assessed)
{
    WN_TRY(assess(*raw, *notional, *minimum, *maximum, *maximum_pct, rounding, *increment, assessed));
    return wd_sub(*assessed, *prior, delta);
}

static int commission_basis(int basis, wn_dec quantity, wn_dec lots, wn_dec notional, wn_dec *r)
{
    switch (basis) {
    case BASIS_FIXED: *r = wd_int(1); return WN_OK;
    case BASIS_QUANTITY: *r = wd_abs(quantity); return WN_OK;
    case BASIS_LOTS: *r = wd_abs(lots); return WN_OK;
    case BASIS_NOTIONAL: *r = wd_abs(notional); return WN_OK;
    case BASIS_MILLION_NOTIONAL: return wd_mul(wd_abs(notional), wd_scaled(1, 6), r);
    case BASIS_PERCENT_NOTIONAL: return wd_mul(wd_abs(notional), wd_scaled(1, 2), r);
    default: return WN_INVALID_ARGUMENT;
    }
}

/* A graduated schedule charges each slice of [prior, prior + basis] at the rate of the tier it
 * falls in; a tier's bound of zero marks the open last tier. */
static int graduated(const wn_tier_entry *tiers, int count, wn_dec prior, wn_dec basis, wn_dec *r)
{
    wn_dec lower = ZERO, end, total = ZERO;
    WN_TRY(wd_add(prior, basis, &end));
    for (int i = 0; i < count; i++) {
        int open = wd_is_zero(tiers[i].up_to_basis);
        wn_dec upper = open ? end : wd_min(tiers[i].up_to_basis, end);
        wn_dec from = wd_max(lower, prior), slice, charge;
        if (wd_cmp(upper, from) > 0) {
            WN_TRY(wd_sub(upper, from, &slice));
            WN_TRY(wd_mul(slice, tiers[i].rate, &charge));
            WN_TRY(wd_add(total, charge, &total));
        }
        if (open || wd_cmp(tiers[i].up_to_basis, end) >= 0) break;
        lower = tiers[i].up_to_basis;
    }
    *r = total;
    return WN_OK;
}

WN_EXPORT int welvoro_native_accounting_commission_schedule_components(
    const wn_dec *quantity, const wn_dec *lots, const wn_dec *notional, int32_t is_buy, const wn_component *components,
    int32_t component_count, const wn_tier_entry *tiers, int32_t tier_count, const wn_dec *prior_basis, wn_dec *deltas,
    wn_dec *raw_amounts, wn_dec *amounts, wn_dec *result)
{
    wn_dec total = ZERO;
    WN_REQUIRE(component_count >= 0 && tier_count >= 0);
    for (int i = 0; i < component_count; i++) {
        const wn_component *c = &components[i];
        wn_dec basis, raw, amount;
        int applies = c->side == SIDE_BOTH || (c->side == SIDE_BUY) == (is_buy != 0);
        deltas[i] = raw_amounts[i] = amounts[i] = ZERO;
        if (!applies) continue;
        WN_REQUIRE(c->tier_offset >= 0 && c->tier_count >= 0 && c->tier_offset + c->tier_count <= tier_count);
        WN_TRY(commission_basis(c->basis, *quantity, *lots, *notional, &basis));
        if (c->tier_count > 0) WN_TRY(graduated(tiers + c->tier_offset, c->tier_count, prior_basis[i], basis, &raw));
        else WN_TRY(wd_mul(c->rate, basis, &raw));
        WN_TRY(assess(raw, *notional, c->minimum, c->maximum, c->maximum_percent_notional, c->rounding,
                      c->rounding_increment, &amount));
        deltas[i] = basis;
        raw_amounts[i] = raw;
        amounts[i] = amount;
        WN_TRY(wd_add(total, amount, &total));
    }
    *result = total;
    return WN_OK;
}

/* A split of splitFrom into splitTo shares: 1 into 2 doubles the quantity and halves the price. */
WN_EXPORT int welvoro_native_accounting_corporate_action_split(const wn_dec *quantity, const wn_dec *price, const wn_dec *from,
                                                               const wn_dec *to, wn_split *r)
{
    wn_dec t;
    WN_REQUIRE(wd_sign(*from) > 0 && wd_sign(*to) > 0);
    WN_TRY(wd_mul(*quantity, *to, &t));
    WN_TRY(wd_div(t, *from, &r->quantity));
    WN_TRY(wd_mul(*price, *from, &t));
    return wd_div(t, *to, &r->price);
}

WN_EXPORT int welvoro_native_accounting_corporate_action_dividend(const wn_dec *quantity, const wn_dec *cash,
                                                                  const wn_dec *multiplier, wn_dec *result)
{
    return mul3(*quantity, *cash, *multiplier, result);
}

/* Max charges the larger side, Sum both sides, Net the difference. */
WN_EXPORT int welvoro_native_accounting_total_margin(int32_t mode, const wn_dec *long_margin, const wn_dec *short_margin,
                                                     wn_dec *result)
{
    wn_dec difference;
    switch (mode) {
    case 0: *result = wd_max(*long_margin, *short_margin); return WN_OK;
    case 1: return wd_add(*long_margin, *short_margin, result);
    case 2: WN_TRY(wd_sub(*long_margin, *short_margin, &difference)); *result = wd_abs(difference); return WN_OK;
    default: return WN_INVALID_ARGUMENT;
    }
}

/* Margin for growing exposure from before to after: each slice of notional is charged at its
 * tier's leverage, never above the account's leverage. */
WN_EXPORT int welvoro_native_accounting_tiered_margin(int32_t schema_version, const wn_dec *exposure_before,
                                                      const wn_dec *exposure_after, const wn_dec *account_leverage,
                                                      const wn_tier_value *tiers, int32_t tier_count, wn_dec *result)
{
    wn_dec lower = ZERO, total = ZERO;
    WN_REQUIRE(schema_version == 1 && tier_count > 0 && wd_sign(*account_leverage) > 0);
    WN_REQUIRE(wd_sign(*exposure_before) >= 0 && wd_cmp(*exposure_after, *exposure_before) >= 0);
    for (int i = 0; i < tier_count; i++) {
        int open = i == tier_count - 1;
        wn_dec upper = open ? *exposure_after : wd_min(tiers[i].up_to_notional, *exposure_after);
        wn_dec from = wd_max(lower, *exposure_before), slice, margin;
        WN_REQUIRE(wd_sign(tiers[i].leverage) > 0);
        if (wd_cmp(upper, from) > 0) {
            WN_TRY(wd_sub(upper, from, &slice));
            WN_TRY(wd_div(slice, wd_min(tiers[i].leverage, *account_leverage), &margin));
            WN_TRY(wd_add(total, margin, &total));
        }
        if (open || wd_cmp(tiers[i].up_to_notional, *exposure_after) >= 0) break;
        lower = tiers[i].up_to_notional;
    }
    *result = total;
    return WN_OK;
}

static int convert_route(wn_dec amount, int identity, int inverse, wn_dec bid, wn_dec ask, wn_dec *r)
{
    if (identity) {
        *r = amount;
        return WN_OK;
    }
    return convert(amount, bid, ask, inverse, r);
}

/* Values every account in the reporting currency: cash on its own, and locked margin plus the
 * open positions' PnL (converted from each profit currency) as non-cash equity. */
WN_EXPORT int welvoro_native_accounting_portfolio_observation(const wn_position_observation *positions, int32_t position_count,
                                                              const wn_account_observation *accounts, int32_t account_count,
                                                              const wn_dec *peak_equity, const wn_dec *max_drawdown,
                                                              wn_portfolio_observation *r)
{
    wn_dec cash = ZERO, non_cash = ZERO;
    WN_REQUIRE(position_count >= 0 && account_count >= 0);
    for (int i = 0; i < position_count; i++)
        WN_REQUIRE(positions[i].account_index >= 0 && positions[i].account_index < account_count);
    for (int a = 0; a < account_count; a++) {
        const wn_account_observation *account = &accounts[a];
        wn_dec open = account->locked_margin, converted;
        for (int i = 0; i < position_count; i++) {
            const wn_position_observation *p = &positions[i];
            wn_dec pnl;
            if (p->account_index != a) continue;
            WN_TRY(welvoro_native_accounting_directional_pnl(&p->entry, &p->current, &p->quantity, &p->contract_size,
                                                             p->is_long, &pnl));
            WN_TRY(convert_route(pnl, p->profit_identity, p->profit_inverse, p->profit_bid, p->profit_ask, &pnl));
            WN_TRY(wd_add(open, pnl, &open));
        }
        WN_TRY(convert_route(account->cash, account->reporting_identity, account->reporting_inverse,
                             account->reporting_bid, account->reporting_ask, &converted));
        WN_TRY(wd_add(cash, converted, &cash));
        WN_TRY(convert_route(open, account->reporting_identity, account->reporting_inverse, account->reporting_bid,
                             account->reporting_ask, &converted));
        WN_TRY(wd_add(non_cash, converted, &non_cash));
    }
    r->cash = cash;
    r->non_cash = non_cash;
    return equity_update(cash, non_cash, *peak_equity, *max_drawdown, &r->update);
}
