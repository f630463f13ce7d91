/* Equity-curve statistics for optimization scoring and the weighted combination of strategy
 * equity curves into one portfolio curve. Daily returns come from the last equity of each UTC day;
 * ratios are annualized over 252 trading days and returns over 365.25 calendar days. */
#include "welvoro_native.h"

#include <math.h>
#include <stdlib.h>

#define TICKS_PER_DAY 864000000000LL
#define TRADING_DAYS 252.0
#define DAYS_PER_YEAR 365.25

typedef struct {
    double sharpe, sortino, recency_weighted_annual_return, annualized_return;
    int32_t daily_return_count, has_annualized_return, has_sharpe, has_sortino, has_recency_weighted;
} wn_equity_metrics;

typedef struct {
    uint32_t struct_size, abi_version;
    wn_equity_metrics metrics;
    double annualized_volatility;
    int32_t has_annualized_volatility, reserved;
} wn_equity_risk_metrics;

typedef struct { double first, second, third, fourth, fifth; int32_t value_count; } wn_double_block;

/* Fills returns (one slot per day) and the day index of each; returns the count or -1. */
static int daily_returns(const int64_t *ticks, const double *equity, int count, double *returns, int64_t *days)
{
    int n = 0;
    double previous_close = 0;
    int have_previous = 0;
    for (int i = 0; i < count; i++) {
        if (!isfinite(equity[i]) || (i > 0 && ticks[i] < ticks[i - 1])) return -1;
        int last_of_day = i == count - 1 || ticks[i + 1] / TICKS_PER_DAY != ticks[i] / TICKS_PER_DAY;
        if (!last_of_day) continue;
        if (have_previous && previous_close != 0) {
            returns[n] = equity[i] / previous_close - 1.0;
            days[n] = ticks[i] / TICKS_PER_DAY;
            n++;
        }
        previous_close = equity[i];
        have_previous = 1;
    }
    return n;
}

static int equity_metrics(const int64_t *ticks, const double *equity, int count, double recency_lambda,
                          wn_equity_metrics *m, double *volatility, int *has_volatility)
{
    double *returns;
    int64_t *days;
    int n;
    *m = (wn_equity_metrics){0};
    *volatility = 0;
    *has_volatility = 0;
    WN_REQUIRE(count >= 0 && (count == 0 || (ticks && equity)) && isfinite(recency_lambda) && recency_lambda >= 0);
    if (count == 0) return WN_OK;
    returns = malloc(sizeof *returns * (size_t)count);
    days = malloc(sizeof *days * (size_t)count);
    if (!returns || !days) {
        free(returns);
        free(days);
        return WN_ARITHMETIC;
    }
    n = daily_returns(ticks, equity, count, returns, days);
    if (n < 0) {
        free(returns);
        free(days);
        return WN_INVALID_ARGUMENT;
    }
    m->daily_return_count = n;
    double span_days = (double)(ticks[count - 1] - ticks[0]) / TICKS_PER_DAY;
    if (equity[0] > 0 && equity[count - 1] > 0 && span_days >= 1.0) {
        m->annualized_return = pow(equity[count - 1] / equity[0], DAYS_PER_YEAR / span_days) - 1.0;
        m->has_annualized_return = 1;
    }
    if (n >= 2) {
        double mean = 0, variance = 0, downside = 0;
        for (int i = 0; i < n; i++) mean += returns[i];
        mean /= n;
        for (int i = 0; i < n; i++) {
            variance += (returns[i] - mean) * (returns[i] - mean);
            if (returns[i] < 0) downside += returns[i] * returns[i];
        }
        double deviation = sqrt(variance / (n - 1));
        downside = sqrt(downside / n);
        if (deviation > 0) {
            m->sharpe = mean / deviation * sqrt(TRADING_DAYS);
            m->has_sharpe = 1;
        }
        if (downside > 0) {
            m->sortino = mean / downside * sqrt(TRADING_DAYS);
            m->has_sortino = 1;
        }
        *volatility = deviation * sqrt(TRADING_DAYS);
        *has_volatility = 1;
    }
    if (n >= 1) {
        /* Each day's return weighs exp(-lambda x its age in years), so recent days count more. */
        double weighted = 0, total = 0;
        for (int i = 0; i < n; i++) {
            double age_years = (double)(days[n - 1] - days[i]) / DAYS_PER_YEAR;
            double w = exp(-recency_lambda * age_years);
            weighted += w * returns[i];
            total += w;
        }
        m->recency_weighted_annual_return = weighted / total * TRADING_DAYS;
        m->has_recency_weighted = 1;
    }
    free(returns);
    free(days);
    return WN_OK;
}

WN_EXPORT int welvoro_native_optimization_equity_metrics(const int64_t *ticks, const double *equity, int32_t count,
                                                         double recency_lambda, wn_equity_metrics *result)
{
    double volatility;
    int has_volatility;
    return equity_metrics(ticks, equity, count, recency_lambda, result, &volatility, &has_volatility);
}

WN_EXPORT int welvoro_native_optimization_equity_risk_metrics(const int64_t *ticks, const double *equity, int32_t count,
                                                              double recency_lambda, wn_equity_risk_metrics *result)
{
    int has_volatility;
    result->struct_size = sizeof *result;
    result->abi_version = 13;
    result->reserved = 0;
    WN_TRY(equity_metrics(ticks, equity, count, recency_lambda, &result->metrics, &result->annualized_volatility,
                          &has_volatility));
    result->has_annualized_volatility = has_volatility;
    return WN_OK;
}

/* returns is date-major: the cumulative return of strategy s at date d sits at d x strategies + s.
 * Unweighted cash stays cash. Metrics: final equity, total return %, annualized return % (NaN
 * under a day), max drawdown % and the largest one-step move %. */
WN_EXPORT int welvoro_native_portfolio_combine_equity(const int64_t *ticks, const double *returns, int32_t count,
                                                      int32_t strategies, const double *weights, double starting_cash,
                                                      double *equity, wn_double_block *metrics)
{
    double weight_total = 0, peak = 0, max_drawdown = 0, max_jump = 0;
    WN_REQUIRE(count > 0 && strategies > 0 && isfinite(starting_cash) && starting_cash > 0);
    for (int s = 0; s < strategies; s++) {
        WN_REQUIRE(isfinite(weights[s]) && weights[s] >= 0);
        weight_total += weights[s];
    }
    for (int d = 0; d < count; d++) {
        double value = starting_cash * (weight_total < 1.0 ? 1.0 - weight_total : 0.0);
        WN_REQUIRE(d == 0 || ticks[d] >= ticks[d - 1]);
        for (int s = 0; s < strategies; s++) {
            double r = returns[(size_t)d * (size_t)strategies + (size_t)s];
            WN_REQUIRE(isfinite(r));
            value += starting_cash * weights[s] * (1.0 + r);
        }
        equity[d] = value;
        if (value > peak) peak = value;
        if (peak > 0 && (peak - value) / peak > max_drawdown) max_drawdown = (peak - value) / peak;
        if (d > 0 && equity[d - 1] != 0 && fabs(value / equity[d - 1] - 1.0) > max_jump)
            max_jump = fabs(value / equity[d - 1] - 1.0);
    }
    double final_equity = equity[count - 1];
    double span_days = (double)(ticks[count - 1] - ticks[0]) / TICKS_PER_DAY;
    metrics->first = final_equity;
    metrics->second = (final_equity / starting_cash - 1.0) * 100.0;
    metrics->third = span_days >= 1.0 && final_equity > 0
        ? (pow(final_equity / starting_cash, DAYS_PER_YEAR / span_days) - 1.0) * 100.0 : NAN;
    metrics->fourth = max_drawdown * 100.0;
    metrics->fifth = max_jump * 100.0;
    metrics->value_count = 5;
    return WN_OK;
}
