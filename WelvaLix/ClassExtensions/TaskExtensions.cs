/*
 * Exposes a Task through the Begin/End asynchronous pattern: the returned task serves as the
 * IAsyncResult, its AsyncState is the caller's state, and the callback runs once it finishes.
 */
using System;
using System.Threading.Tasks;

namespace WelvaLix.ClassExtensions
{
    public static class TaskExtensions
    {
        public static Task<TResult> ToAPM<TResult>(this Task<TResult> task, AsyncCallback callback, object state)
        {
            // A task that already carries the requested state can be returned as is; otherwise a
            // TaskCompletionSource created with that state mirrors its outcome.
            if (task.AsyncState == state)
            {
                if (callback != null)
                {
                    task.ContinueWith(h => callback(task), System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                }
                return task;
            }
            var tcs = new TaskCompletionSource<TResult>(state);
            task.ContinueWith(h =>
            {
                // InnerExceptions are copied so the wrapper faults with the same exceptions
                // instead of a nested AggregateException.
                if (task.IsFaulted) tcs.TrySetException(task.Exception.InnerExceptions);
                else if (task.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(task.Result);

                if (callback != null) callback(tcs.Task);
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return tcs.Task;
        }

    }
}
