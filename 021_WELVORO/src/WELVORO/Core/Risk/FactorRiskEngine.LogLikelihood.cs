/*
 * Gives the probability that a binomial count over the given observations, each breaching with the
 * given probability, reaches at least the breach count.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace WELVORO.Core.Risk;

public sealed partial class FactorRiskEngine
{
    private static double Binomial(int observations, int breaches, double probability)
    {
        if (breaches <= 0)
        {
            return 1.0;
        }

        double cumulative = 0.0;
        double binomialTerm = observations * Math.Log(1.0 - probability);
        for (int k = 0; k < breaches; k++)
        {
            cumulative += Math.Exp(binomialTerm);
            // Moves the log term from k to k+1 successes by adding log((n-k)/(k+1)) and
            // log(p/(1-p)).
            binomialTerm += Math.Log((double)(observations - k) / (k + 1)) + Math.Log(probability / (1.0 - probability));
        }

        return Math.Clamp(1.0 - cumulative, 0.0, 1.0);
    }
}
