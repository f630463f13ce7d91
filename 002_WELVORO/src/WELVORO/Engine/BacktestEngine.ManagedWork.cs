/*
 * Stops and awaits background workers and runs one cancellable unit of work per ManagedWork
 * instance. Lifetime.DisposeAsync first asks flagged registrations to cancel, then awaits each
 * producer's shutdown and settles the shared disposal task with either success or every failure it
 * collected. ManagedWork.Start registers with the lifetime and launches the factory once on the
 * thread pool. The result is committed only if Cancel has not set the stopping flag, and cleanup
 * runs whatever the outcome.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    sealed partial class Lifetime
    {
        sealed partial record Registration;

        public static async Task DisposeAsync(
            IReadOnlyList<Registration> registrations,
            ExecutionOwner? owner,
            TaskCompletionSource disposalResult)
        {
            var producerFailures = new List<Exception>();

            // All flagged registrations are asked to cancel before any wait begins, so workers
            // wind down together rather than one after another.
            foreach (var registration in registrations)
            {
                if (registration.RequestOwnerCancellation)
                {
                    try
                    {
                        // If the owner throws, this registration's Producer.Cancel is skipped; the
                        // failure is recorded and the loop continues.
                        owner?.RequestCancellation();
                        registration.Producer.Cancel();
                    }
                    catch (Exception ex)
                    {
                        RecordFailure(producerFailures, ex);
                    }
                }
            }

            // Independent cleanup per worker.
            foreach (var registration in registrations)
            {
                try
                {
                    // Each wait has its own try, so one failing producer does not stop the rest
                    // from being awaited.
                    await registration.Producer.WaitForShutdownAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RecordFailure(producerFailures, ex);
                }
            }

            if (producerFailures.Count == 0)
            {
                disposalResult.TrySetResult();
            }
            else
            {
                // For example, if two producers fail, the task faults with one AggregateException
                // holding both exceptions.
                disposalResult.TrySetException(
                    new AggregateException(
                        BacktestingEngineResource.BacktestEngineCompletedWithErrors(),
                        producerFailures));
            }
        }
    }

    sealed partial class ManagedWork<T0>(
        Lifetime lifetime, 
        Func<CancellationToken, Task<T0>> factory, 
        Action<T0> commit,
        Action<ManagedWork<T0>> cleanup) : IBacktestWorker
    {
        /// <summary>
        /// Guards _cts, _completion and the commit check against concurrent Start, Cancel and
        /// completion.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Lifetime _lifetime = lifetime;
        private readonly Func<CancellationToken, Task<T0>> _factory = factory;
        private readonly Action<T0> _commit = commit;
        // Invoked once the work has finished, whatever its outcome.
        private readonly Action<ManagedWork<T0>> _cleanup = cleanup;
        private CancellationTokenSource? _cts;
        private CancellationToken _ct;
        private Task<T0>? _completion;
        /// <summary>
        /// Stays 0 until Cancel writes 1 and is read with Volatile outside the lock.
        /// </summary>
        private int _stopping;
        public Task<T0> Start()
        {
            lock (_gate)
            {
                // A repeated Start returns the first task and does not register again.
                if (_completion != null)
                {
                    return _completion;
                }

                // When registration is refused, nothing is started and the caller gets
                // ObjectDisposedException.
                if (!_lifetime.TryRegister(this))
                {
                    throw new ObjectDisposedException(
                        BacktestingEngineResource.ManagedWorkObjectName(),
                        BacktestingEngineResource.ManagedWorkRegistrationClosed());
                }

                var cts = new CancellationTokenSource();
                _cts = cts;
                _ct = cts.Token;
                // Task.Run gets CancellationToken.None, so cancellation reaches the work only
                // through the token handed to the factory.
                _completion = Task.Run(() => RunAsync(cts), CancellationToken.None);
                // These options run the continuation only for a faulted task, and reading
                // Exception marks that fault as observed.
                _ = _completion.ContinueWith(
                    static task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | 
                        TaskContinuationOptions.NotOnCanceled | 
                        TaskContinuationOptions.ExecuteSynchronously, 
                    TaskScheduler.Default);
                return _completion;
            }
        }

        async Task<T0> RunAsync(CancellationTokenSource cts)
        {
            try
            {
                var result = await _factory(cts.Token)
                    .ConfigureAwait(false);
                // If Cancel is called before Start, _cts is still null and nothing is cancelled,
                // but the flag is already 1, so the result is returned and never committed.
                lock (_gate) if (_stopping == 0) _commit(result);
                return result;
            }
            catch (OperationCanceledException ex) when
                (Volatile.Read(ref _stopping) != 0 && ex.CancellationToken == _ct)
            {
                throw;
            }
            finally
            {
                // Runs on success, fault and cancellation alike.
                _cleanup.Invoke(this);
            }
        }

        public Task Completion
        {
            get
            {
                // Before Start there is nothing to wait for, so an already completed task is
                // returned.
                lock (_gate) return _completion ?? Task.CompletedTask;
            }
        }

        public void Cancel()
        {
            Volatile.Write(ref _stopping, 1);
            CancellationTokenSource? cts;
            object gate;
            lock (gate = _gate) cts = _cts;
            // A source that is already disposed is tolerated here.
            try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public async Task WaitForShutdownAsync()
        {
            try
            {
                // Faults and cancellations from other tokens propagate, and DisposeAsync records
                // them as failures.
                await Completion.ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when
                (Volatile.Read(ref _stopping) != 0 && ex.CancellationToken == _ct)
            {
                // Cancellation requested through Cancel() is an expected end.
            }
        }
    }
}
