/*
 * Runs an action once, cancels assa, and completes one shared task only after the task in asse and
 * every task then in assb finish. Errors from the action or cancellation fault that task together;
 * the asrz lock guards the shared state.
 */
using Localization;

namespace WalkForwardAudit;

internal sealed partial class ActionGate {
	private int _counter;
	private Task? _drainTask;

	internal Task Run(Action action) {
		ArgumentNullException.ThrowIfNull(action, Messages.BbH());
		TaskCompletionSource completion;
		Task previous;
		lock (asrz) {
			// Later calls get the first call's task, so the action runs at most once.
			if (_drainTask != null) return _drainTask;
			assc = false;
			previous = asse.Task;
			// Continuations of awaiters won't run inline on the thread that completes this task in
			// Drain.
			completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			_drainTask = completion.Task;
		}

		List<Exception>? errors = null;
		try {
			action();
		} catch (Exception actionError) {
			errors = [actionError];
		}

		try {
			// Passing false lets every callback run, with failures collected instead of thrown
			// here.
			assa.Cancel(throwOnFirstException: false);
		} catch (Exception cancelError) {
			errors ??= [];
			errors.Add(cancelError);
		}

		// Not awaited; callers see the outcome through completion.Task.
		Drain(previous, completion, errors);
		return completion.Task;
	}

	private async Task Drain(Task previous, TaskCompletionSource completion, IReadOnlyCollection<Exception>? errors) {
		try {
			try {
				await previous.ConfigureAwait(false);
				Task[] pending;
				lock (asrz) {
					pending = assb.Values.ToArray();
				}

				if (pending.Length > 0) {
					try {
						await Task.WhenAll(pending).ConfigureAwait(false);
					} catch {
						// Failures of pending tasks are only observed, not added to the result.
						foreach (var task in pending) _ = task.Exception;
					}
				}

				if (errors is { Count: > 0 }) {
					completion.TrySetException(new AggregateException(errors));
				} else {
					completion.TrySetResult();
				}
			} catch (Exception error) {
				completion.TrySetException(error);
			}
		} finally {
			assa.Dispose();
		}
	}

	private async Task RemoveEntry(Task task, string key) {
		try {
			await task.ConfigureAwait(false);
		} catch {
			_ = task.Exception;
		} finally {
			// The key is removed only while it still maps to this task, so a newer task under that
			// key stays.
			lock (asrz) if (assb.TryGetValue(key, out var current) && ReferenceEquals(current, task)) assb.Remove(key);
		}
	}
}
