/*
 * Request-reply counterpart of the output channel: each request runs a workflow built from the
 * message and returns the reply message WfHelper produces. Requests check that the channel is open
 * and apply the remote address first. Synchronous requests go through WfHelper.WorkflowInvoker
 * with the timeout; asynchronous ones go through WorkflowApplication.BeginRun and WfHelper.EndRun,
 * which must receive the IAsyncResult from BeginRequest.
 */
namespace WelvaLix.WorkflowChannel {
    using System;
    using System.ServiceModel.Channels;
    using WelvaLix.CustomChannels.Common;
    using Trace = System.Diagnostics.Trace;
    using System.Activities.Tracking;
    using System.Activities;
    using System.Activities.Hosting;
    using Newtonsoft.Json;
using System.Diagnostics;

    public class WorkflowRequestChannel : OutputChannelBase, IRequestChannel
    {
        string repositorySettingName = null;
        TrackingParticipant trackingParticipant = null;

        /// <summary>
        /// Expects a WorkflowChannelFactory&lt;IRequestChannel&gt;; the repository setting and
        /// tracking participant are copied only here.
        /// </summary>
        internal WorkflowRequestChannel(
            ChannelManagerBase factory, 
            System.ServiceModel.EndpointAddress remoteAddress, 
            Uri via) : base(factory, remoteAddress, via)
        {
            Trace.TraceInformation("WorkflowRequestChannel is initiated for remoteAddress={0}", remoteAddress);
            repositorySettingName = (factory as WorkflowChannelFactory<IRequestChannel>).RepositorySettingName;
            trackingParticipant = (factory as WorkflowChannelFactory<IRequestChannel>).TrackingParticipant;
        }
        /// <summary>
        /// Same as the constructor above, with a null via address.
        /// </summary>
        internal WorkflowRequestChannel(
            ChannelManagerBase factory, System.ServiceModel.EndpointAddress remoteAddress
        ) : this(factory, remoteAddress, null)
        {
        }
        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
        {
            return this.BeginRequest(message, DefaultSendTimeout, callback, state);
        }

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            this.ThrowIfDisposedOrNotOpen();
            ApplyRemoteAddress(message);
            WorkflowApplication wf = WfHelper.CreateWorkflowApplication(message, repositorySettingName, trackingParticipant);
            return wf.BeginRun(timeout, callback, state);
        }

        /// <summary>
        /// Hands back the reply message that WfHelper.EndRun extracts from the completed run.
        /// </summary>
        public Message EndRequest(IAsyncResult result)
        {
            return WfHelper.EndRun(result);
        }

        public Message Request(Message message)
        {
            return this.Request(message, base.DefaultSendTimeout);
        }

        /// <summary>
        /// Virtual, so a subclass can replace the synchronous path; the asynchronous pair does not
        /// go through it.
        /// </summary>
        public virtual Message Request(Message message, TimeSpan timeout)
        {
            this.ThrowIfDisposedOrNotOpen();
            ApplyRemoteAddress(message);
            return WfHelper.WorkflowInvoker(message, repositorySettingName, timeout, trackingParticipant);
        }

    }
}
