/*
 * Gives output channels a fixed remote address, a via URI and a lifecycle that does no work.
 * Derived channels call ApplyRemoteAddress on each outgoing message to set its To header and copy
 * the address headers onto it. The asynchronous open and close call the synchronous OnOpen and
 * OnClose directly and return a CompletedAsyncResult. A subclass that overrides only the
 * synchronous method therefore has its work run on both paths, on the caller's thread, before
 * Begin returns.
 */
namespace WelvaLix.CustomChannels.Common
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// Base of the channels that send to a remote address; opening and closing have no work to do.
    /// </summary>
    public abstract class OutputChannelBase : ChannelBase
    {
        protected OutputChannelBase(ChannelManagerBase factory, EndpointAddress remoteAddress, Uri via)
            : base(factory)
        {
            RemoteAddress = remoteAddress;
            Via = via;
        }

        public EndpointAddress RemoteAddress { get; private set; }

        public Uri Via { get; private set; }

        /// <summary>
        /// Addresses the message to RemoteAddress, as EndpointAddress.ApplyTo does; Mono leaves ApplyTo unimplemented.
        /// </summary>
        protected void ApplyRemoteAddress(Message message)
        {
            // Only To and the address headers are set; Via is not applied to the message here.
            message.Headers.To = RemoteAddress.Uri;
            foreach (var header in RemoteAddress.Headers)
                message.Headers.Add(header.ToMessageHeader());
        }

        protected override void OnAbort()
        {
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override void OnClose(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            OnOpen(timeout);
            return new CompletedAsyncResult(callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            CompletedAsyncResult.End(result);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            OnClose(timeout);
            return new CompletedAsyncResult(callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            CompletedAsyncResult.End(result);
        }
    }
}
