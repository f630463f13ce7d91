/*
 * Routes a relay request from a client to the handler for its operation and returns that handler's
 * JSON result. DispatchAsync compares the request's operation string with a series of values
 * returned by hd.jz, in a fixed order, and the first match decides which handler overload receives
 * the client id, lease id, payload and cancellation token. Several handler names are overloaded,
 * so the argument list in each branch, not only the name, picks the target. An operation that
 * matches none of the values ends in an InvalidOperationException rather than a null result.
 */
using System.Text.Json.Nodes;
using WELVORO.Core.Models.BrokerRelay;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Each branch hands the chosen handler's JsonNode back unchanged, so the method yields null
    /// only when a handler returns null.
    /// </summary>
    private async Task<JsonNode?> DispatchAsync(string clientId, BrokerRelayRequest request, CancellationToken cancellationToken)
    {
        // Read once into a local so every comparison below tests the same value. String == is
        // ordinal and case-sensitive, so a value that differs only in letter case falls through to
        // the exception at the end. A null operation matches a branch only if one of the compared
        // calls returns null.
        string? operation = request.Operation;

        // Comparisons run top to bottom and return on the first match, so if two of these calls
        // ever yielded the same string, only the earlier branch would be reached.
        if (operation == hd.jz.Cq())
            return await A(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.by())
            return await H(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CD())
            return await M(clientId, request.LeaseId, request.Payload, cancellationToken);
        // Both values go to one handler, and the raw operation string is passed along so that
        // handler can tell the two requests apart.
        if (operation == hd.jz.CB() || operation == hd.jz.Cb())
            return await A(clientId, request.LeaseId, request.Payload, request.Operation, cancellationToken);
        if (operation == hd.jz.Cl())
            return await E(clientId, request.LeaseId, request.Payload, cancellationToken);
        // This branch and the ones for CP, Ge, bx, FG and Co pass no payload. The same handler
        // name with a payload argument is a different overload, as the next branch shows with C.
        if (operation == hd.jz.Cp())
            return await C(clientId, request.LeaseId, cancellationToken);
        if (operation == hd.jz.Ga())
            return await C(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Ce())
            return await o(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CP())
            return await b(clientId, request.LeaseId, cancellationToken);
        if (operation == hd.jz.Cf())
            return await b(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Ge())
            return await c(clientId, request.LeaseId, cancellationToken);
        if (operation == hd.jz.CN())
            return await G(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.bY())
            return await g(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Cd())
            return await n(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.bZ())
            return await h(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Cr())
            return await B(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Cj())
            return await T(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.GC())
            return await t(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CL())
            return await d(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CT())
            return await p(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CA())
            return await j(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.GF())
            return await m(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Ca())
            return await K(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CR())
            return await a(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.bt())
            return await R(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Cm())
            return await F(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Cs())
            return await v(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CU())
            return await l(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CM())
            return await e(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CG())
            return await J(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CS())
            return await u(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.br())
            return await Q(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CF())
            return await P(clientId, request.LeaseId, request.Payload, cancellationToken);
        // Depth, TradePrints and MarketByOrder requests share one handler that takes the data kind
        // as an argument. The matched value from hd.jz is passed as well, so the handler receives
        // the same string it was dispatched on.
        if (operation == hd.jz.Cg())
            return await A(clientId, request.LeaseId, request.Payload, RelayMarketDataKind.Depth, hd.jz.Cg(), cancellationToken);
        if (operation == hd.jz.Cn())
            return await V(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CK())
            return await c(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.fz())
            return await U(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CJ())
            return await s(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.bx())
            return await A(clientId, request.LeaseId, cancellationToken);
        if (operation == hd.jz.FG())
            return await a(clientId, request.LeaseId, cancellationToken);
        if (operation == hd.jz.CQ())
            return await i(clientId, request.LeaseId, request.Payload, cancellationToken);
        // The only branch without await: this overload of A returns its JsonNode directly, and the
        // async method completes its task with that value.
        if (operation == hd.jz.bW())
            return A(clientId, request.LeaseId, request.Payload);
        if (operation == hd.jz.Ci())
            return await S(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CO())
            return await f(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Cc())
            return await N(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Co())
            return await B(clientId, request.LeaseId, cancellationToken);
        if (operation == hd.jz.bs())
            return await q(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Ch())
            return await A(clientId, request.LeaseId, request.Payload, RelayMarketDataKind.TradePrints, hd.jz.Ch(), cancellationToken);
        if (operation == hd.jz.CC())
            return await k(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.Ct())
            return await L(clientId, request.LeaseId, request.Payload, cancellationToken);
        // The one branch that passes no lease id, only the client id, payload and token.
        if (operation == hd.jz.fN())
            return await A(clientId, request.Payload, cancellationToken);
        if (operation == hd.jz.Ck())
            return await D(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CI())
            return await r(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CE())
            return await O(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.bz())
            return await I(clientId, request.LeaseId, request.Payload, cancellationToken);
        if (operation == hd.jz.CH())
            return await A(clientId, request.LeaseId, request.Payload, RelayMarketDataKind.MarketByOrder, hd.jz.CH(), cancellationToken);

        // Reached only when no branch matched. The message places the received operation between
        // two values from hd.jz, and a null operation adds nothing between them because string
        // concatenation treats null as empty.
        throw new InvalidOperationException(hd.jz.Gf() + request.Operation + hd.jz.aE());
    }
}
