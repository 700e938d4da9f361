/*
 * Stands for an operation that has already finished when its Begin method returns. The wait handle
 * starts signaled and both completion flags read true. Any callback runs inside the constructor,
 * on the caller's thread, once AsyncState and the handle are set; End never waits and only checks
 * the result's type.
 */
namespace WelvaLix.CustomChannels.Common
{
    using System;
    using System.Threading;

    /// <summary>
    /// An IAsyncResult for work that is already done when the Begin call returns.
    /// </summary>
    public class CompletedAsyncResult : IAsyncResult
    {
        public CompletedAsyncResult(AsyncCallback callback, object state)
        {
            AsyncState = state;
            AsyncWaitHandle = new ManualResetEvent(true);
            if (callback != null)
                callback(this);
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle { get; private set; }

        public bool CompletedSynchronously
        {
            get { return true; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }

        public static void End(IAsyncResult result)
        {
            if (!(result is CompletedAsyncResult))
                throw new ArgumentException("The IAsyncResult was not returned by this object.", "result");
        }
    }
}
