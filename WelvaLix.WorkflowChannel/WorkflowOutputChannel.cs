/*
 * Sends one-way messages by running a workflow built from each message. The synchronous path hands
 * the message to WfHelper.WorkflowInvoker with the send timeout; the asynchronous path creates a
 * WorkflowApplication, starts it with BeginRun and finishes through WfHelper.EndRun. Before
 * either, the channel must be open and the remote address is applied to the message. The
 * repository setting and tracking participant are copied from the factory once.
 */
namespace WelvaLix.WorkflowChannel {
    using System;
    using System.ServiceModel.Channels;
    using WelvaLix.CustomChannels.Common;
    using Trace = System.Diagnostics.Trace;
    using System.Activities.Tracking;
    using System.Activities;
using System.Diagnostics;

    class WorkflowOutputChannel : OutputChannelBase, IOutputChannel
    {
        string repositorySettingName = null;
        TrackingParticipant trackingParticipant = null;
        /// <summary>
        /// Expects a WorkflowChannelFactory&lt;IOutputChannel&gt;, which OnCreateChannel supplies;
        /// the two settings are read only here.
        /// </summary>
        internal WorkflowOutputChannel(
            ChannelManagerBase factory, 
            System.ServiceModel.EndpointAddress remoteAddress, 
            Uri via) : base(factory, remoteAddress, via)
        {
            Trace.TraceInformation("WorkflowOutputChannel is initiated for remoteAddress={0}", remoteAddress);
            repositorySettingName = (factory as WorkflowChannelFactory<IOutputChannel>).RepositorySettingName;
            trackingParticipant = (factory as WorkflowChannelFactory<IOutputChannel>).TrackingParticipant;
        }
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            this.ThrowIfDisposedOrNotOpen();
            ApplyRemoteAddress(message);
            WorkflowApplication wf = WfHelper.CreateWorkflowApplication(message, repositorySettingName, trackingParticipant);            
            return wf.BeginRun(timeout, callback, state);
        }
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state)
        {
            return this.BeginSend(message, base.DefaultSendTimeout, callback, state);
        }
        public void EndSend(IAsyncResult result)
        {
            WfHelper.EndRun(result);
        }
        public void Send(Message message)
        {
            this.Send(message, DefaultSendTimeout);
        }
        /// <summary>
        /// Blocks until the workflow run returns; its result is discarded.
        /// </summary>
        public void Send(Message message, TimeSpan timeout)
        {
            this.ThrowIfDisposedOrNotOpen();
            ApplyRemoteAddress(message);
            WfHelper.WorkflowInvoker(message, repositorySettingName, timeout, trackingParticipant);
        }
    }
}
