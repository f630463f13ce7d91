/*
 * Runs three trade commands: closing a position, amending a position's protection and amending a
 * pending order. Each handler takes a route and target from the service's B method and reads its
 * typed request from the JSON node with the command name. It then passes a call object's
 * InvokeAsync to the service's generic A method together with markDispatched. After the execution
 * event arrives, it calls G on the target and returns the event through A as the DataBase64 of a
 * serialized LiveBrokerProtoPayload. The call objects hold the target and the request, so the
 * delegate they hand over needs only a cancellation token.
 */
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private sealed partial class jg
    {
        internal async Task<JsonNode> ajc(Action markDispatched)
        {
            ClosePositionCall call = new ClosePositionCall();
            (hx route, hu target) = aix.B(aiy, aiz);
            call.Target = target;
            call.Request = BrokerRelayService.a<LiveBrokerClosePositionRequest>(aja, a);
            // The same handler serves both close forms: when the command name equals hd.jz.Cb(),
            // the volume-and-side overload is used, and otherwise the plain close is used.
            call.IsVolumeClose = a == hd.jz.Cb();

            // A volume close needs a positive volume and an expected side of exactly 1 or 2. For
            // example, Volume 0 or ExpectedSide 3 throws here before anything is dispatched, which
            // is what makes the null-forgiving reads in InvokeAsync hold.
            if (call.IsVolumeClose && (call.Request.Volume is null or <= 0 || call.Request.ExpectedSide is not (1 or 2)))
            {
                throw new ArgumentException(hd.jz.HY());
            }

            // The service's A method receives the delegate and not a running task, so the broker
            // call starts only when A invokes it with its own operation token.
            ProtoOAExecutionEvent executionEvent = await aix.A<ProtoOAExecutionEvent>(aiy, route, call.Target, a, ajb, call.InvokeAsync, markDispatched);
            // G runs only after the execution event has been received; if the call throws, it is
            // skipped.
            BrokerRelayService.G(call.Target);

            return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload
            {
                DataBase64 = BrokerRelayService.A(executionEvent)
            });
        }
    }

    private sealed class ClosePositionCall
    {
        public bool IsVolumeClose;
        public hu Target;
        public LiveBrokerClosePositionRequest Request;

        public Task<ProtoOAExecutionEvent> InvokeAsync(CancellationToken operationToken)
        {
            // Only the volume branch unwraps Volume and ExpectedSide, and both were checked in
            // ajc. The plain branch passes Volume through unchanged, so it may be null.
            return IsVolumeClose
                ? Target.BrokerClient.ClosePositionVolumeAsync(Request.PositionId, Request.Volume!.Value, (ProtoOATradeSide)Request.ExpectedSide!.Value, operationToken)
                : Target.BrokerClient.ClosePositionAsync(Request.PositionId, Request.Volume, operationToken);
        }
    }

    private sealed class ji
    {
        public BrokerRelayService ajm;
        public BrokerRelayClientSession ajn;
        public string ajo;
        public JsonNode ajp;
        public CancellationToken ajq;

        internal async Task<JsonNode> ajr(Action markDispatched)
        {
            (hx route, hu target) = ajm.B(ajn, ajo);
            AmendPositionProtectionCall call = new AmendPositionProtectionCall();
            call.Target = target;
            // The command name given to the parser is the same value passed to A just below.
            call.Request = BrokerRelayService.a<LiveBrokerAmendPositionProtectionRequest>(ajp, hd.jz.Cc());

            ProtoOAExecutionEvent executionEvent = await ajm.A<ProtoOAExecutionEvent>(ajn, route, call.Target, hd.jz.Cc(), ajq, call.InvokeAsync, markDispatched);
            BrokerRelayService.G(call.Target);

            return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload
            {
                DataBase64 = BrokerRelayService.A(executionEvent)
            });
        }
    }

    private sealed class AmendPositionProtectionCall
    {
        public hu Target;
        public LiveBrokerAmendPositionProtectionRequest Request;

        public Task<ProtoOAExecutionEvent> InvokeAsync(CancellationToken operationToken)
        {
            // The clear flags travel alongside StopLoss and TakeProfit, so the broker client
            // receives both a value and a clear request for each level.
            return Target
                .BrokerClient
                .AmendPositionProtectionAsync(Request.PositionId, Request.StopLoss, Request.TakeProfit, Request.ClearStopLoss, Request.ClearTakeProfit, operationToken);
        }
    }

    private sealed class jk
    {
        public BrokerRelayService aka;
        public BrokerRelayClientSession akb;
        public string akc;
        public JsonNode akd;
        public CancellationToken ake;

        internal async Task<JsonNode> akf(Action markDispatched)
        {
            (hx route, hu target) = aka.B(akb, akc);
            AmendPendingOrderCall call = new AmendPendingOrderCall();
            call.Target = target;
            call.Request = BrokerRelayService.a<LiveBrokerAmendPendingOrderRequest>(akd, hd.jz.Cd());

            ProtoOAExecutionEvent executionEvent = await aka.A<ProtoOAExecutionEvent>(akb, route, call.Target, hd.jz.Cd(), ake, call.InvokeAsync, markDispatched);
            BrokerRelayService.G(call.Target);

            return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload
            {
                DataBase64 = BrokerRelayService.A(executionEvent)
            });
        }
    }

    private sealed class AmendPendingOrderCall
    {
        public hu Target;
        public LiveBrokerAmendPendingOrderRequest Request;

        public Task<ProtoOAExecutionEvent> InvokeAsync(CancellationToken operationToken)
        {
            // OrderId, LimitPrice and StopPrice go to the broker client exactly as parsed, with no
            // checks in this class.
            return Target
                .BrokerClient
                .AmendPendingOrderAsync(Request.OrderId, Request.LimitPrice, Request.StopPrice, operationToken);
        }
    }

    private sealed partial class jm
    {
        /// <summary>
        /// These fields have the same shape as those of ji and jk: service, session, routing
        /// string, request JSON and cancellation token.
        /// </summary>
        public BrokerRelayService ako;
        public BrokerRelayClientSession akp;
        public string akq;
        public JsonNode akr;
        public CancellationToken aks;
    }
}
