// Stand-in for .NET Framework's Windows Workflow Foundation (System.Activities), which Mono lacks:
// the two hosts that run a workflow, WorkflowInvoker and WorkflowApplication.
using System.Activities.Hosting;
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Activities
{
    public enum ActivityInstanceState
    {
        Closed,
        Canceled,
        Faulted
    }

    public enum UnhandledExceptionAction
    {
        Terminate
    }

    public sealed class WorkflowInvoker
    {
        readonly Activity workflow;

        public WorkflowInvoker(Activity workflow)
        {
            this.workflow = workflow;
            Extensions = new WorkflowInstanceExtensionManager();
        }

        public WorkflowInstanceExtensionManager Extensions { get; private set; }

        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs, TimeSpan timeout)
        {
            IDictionary<string, object> outputs = null;
            Exception error = null;
            var worker = new Thread(() =>
            {
                try
                {
                    outputs = WorkflowRun.Execute(workflow, inputs, Extensions, Guid.NewGuid());
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            worker.IsBackground = true;
            worker.Start();
            // On timeout the worker goes on running the workflow, whereas WF's WorkflowInvoker
            // aborts the instance; because it is a background thread, it does not keep the process
            // alive.
            if (!worker.Join(timeout))
                throw new TimeoutException(string.Format("The workflow did not complete within {0}.", timeout));
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return outputs;
        }
    }

    public sealed class WorkflowApplication
    {
        readonly Activity workflow;
        readonly IDictionary<string, object> inputs;

        public WorkflowApplication(Activity workflowDefinition, IDictionary<string, object> inputs)
        {
            workflow = workflowDefinition;
            this.inputs = inputs;
            Id = Guid.NewGuid();
            Extensions = new WorkflowInstanceExtensionManager();
        }

        public Guid Id { get; private set; }
        public WorkflowInstanceExtensionManager Extensions { get; private set; }
        /// <summary>
        /// Idle and Aborted are never raised by this stub, unlike WF.
        /// </summary>
        public Action<WorkflowApplicationIdleEventArgs> Idle { get; set; }
        public Action<WorkflowApplicationCompletedEventArgs> Completed { get; set; }
        public Func<WorkflowApplicationUnhandledExceptionEventArgs, UnhandledExceptionAction> OnUnhandledException { get; set; }
        public Action<WorkflowApplicationAbortedEventArgs> Aborted { get; set; }

        // Starts the workflow on a worker thread; Completed tells its end.
        public void Run(TimeSpan timeout)
        {
            // The timeout is ignored, whereas WF's Run throws TimeoutException if the operation
            // does not finish in time.
            var worker = new Thread(RunWorkflow);
            worker.IsBackground = true;
            worker.Start();
        }

        public IAsyncResult BeginRun(TimeSpan timeout, AsyncCallback callback, object state)
        {
            Run(timeout);
            return new RunAsyncResult(this, callback, state);
        }

        public void EndRun(IAsyncResult result)
        {
            var run = result as RunAsyncResult;
            if (run == null || run.Instance != this)
                throw new ArgumentException("The IAsyncResult was not returned by this instance's BeginRun.", "result");
        }

        void RunWorkflow()
        {
            WorkflowApplicationCompletedEventArgs completed;
            try
            {
                var outputs = WorkflowRun.Execute(workflow, inputs, Extensions, Id);
                completed = new WorkflowApplicationCompletedEventArgs { InstanceId = Id, CompletionState = ActivityInstanceState.Closed, Outputs = outputs };
            }
            catch (Exception ex)
            {
                if (OnUnhandledException != null)
                    OnUnhandledException(new WorkflowApplicationUnhandledExceptionEventArgs { InstanceId = Id, UnhandledException = ex });
                completed = new WorkflowApplicationCompletedEventArgs { InstanceId = Id, CompletionState = ActivityInstanceState.Faulted, TerminationException = ex };
            }
            if (Completed != null)
                Completed(completed);
        }

        abstract class InstanceAsyncResult : IAsyncResult
        {
            protected InstanceAsyncResult(WorkflowApplication instance, AsyncCallback callback, object state)
            {
                Instance = instance;
                AsyncState = state;
                AsyncWaitHandle = new ManualResetEvent(true);
                if (callback != null)
                    callback(this);
            }

            internal WorkflowApplication Instance { get; private set; }
            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get; private set; }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }

        class RunAsyncResult : InstanceAsyncResult
        {
            public RunAsyncResult(WorkflowApplication instance, AsyncCallback callback, object state)
                : base(instance, callback, state)
            {
            }
        }
    }

    public sealed class WorkflowApplicationIdleEventArgs
    {
        public Guid InstanceId { get; internal set; }
    }

    public sealed class WorkflowApplicationCompletedEventArgs
    {
        public Guid InstanceId { get; internal set; }
        public ActivityInstanceState CompletionState { get; internal set; }
        public IDictionary<string, object> Outputs { get; internal set; }
        public Exception TerminationException { get; internal set; }
    }

    public sealed class WorkflowApplicationUnhandledExceptionEventArgs
    {
        public Guid InstanceId { get; internal set; }
        public Exception UnhandledException { get; internal set; }
    }

    public sealed class WorkflowApplicationAbortedEventArgs
    {
        public Guid InstanceId { get; internal set; }
        public Exception Reason { get; internal set; }
    }

    // One run of a workflow: binds the inputs, runs it, tells the tracking participants, gives the outputs.
    static class WorkflowRun
    {
        internal static IDictionary<string, object> Execute(Activity workflow, IDictionary<string, object> inputs, WorkflowInstanceExtensionManager extensions, Guid instanceId)
        {
            var dynamicActivity = workflow as DynamicActivity;
            var values = new Dictionary<string, object>();
            foreach (var input in inputs ?? new Dictionary<string, object>())
            {
                // A workflow that is not a DynamicActivity accepts no inputs at all, unlike WF,
                // where a compiled activity's InArgument properties take inputs by name.
                if (dynamicActivity == null || !dynamicActivity.Properties.Contains(input.Key)
                    || Argument.DirectionOf(dynamicActivity.Properties[input.Key].Type) == ArgumentDirection.Out)
                    throw new ArgumentException(string.Format("The workflow has no input argument named '{0}'.", input.Key), "inputs");
                values[input.Key] = input.Value;
            }

            string definitionId = dynamicActivity != null ? dynamicActivity.Name : workflow.DisplayName;
            Track(extensions, instanceId, definitionId, WorkflowInstanceStates.Started);
            object result;
            try
            {
                result = workflow.Execute(new ActivityContext(values));
            }
            catch
            {
                Track(extensions, instanceId, definitionId, WorkflowInstanceStates.UnhandledException);
                throw;
            }
            Track(extensions, instanceId, definitionId, WorkflowInstanceStates.Completed);

            var outputs = new Dictionary<string, object>();
            if (dynamicActivity == null)
            {
                if (workflow.GetType().GetProperty("Result") != null)
                    outputs.Add("Result", result);
                return outputs;
            }
            foreach (var property in dynamicActivity.Properties.Where(p => Argument.DirectionOf(p.Type) != ArgumentDirection.In))
            {
                object value;
                values.TryGetValue(property.Name, out value);
                outputs.Add(property.Name, value);
            }
            return outputs;
        }

        static void Track(WorkflowInstanceExtensionManager extensions, Guid instanceId, string definitionId, string state)
        {
            foreach (var participant in extensions.Items.OfType<TrackingParticipant>().Where(p => p.TrackingProfile != null))
            {
                foreach (var query in participant.TrackingProfile.Queries.OfType<WorkflowInstanceQuery>()
                    .Where(q => q.States.Contains(state) || q.States.Contains("*")))
                {
                    var record = new WorkflowInstanceRecord(instanceId, definitionId, state, new Dictionary<string, string>(query.QueryAnnotations));
                    participant.Track(record, TimeSpan.FromMinutes(1));
                }
            }
        }
    }
}

namespace System.Activities.Hosting
{
    public class WorkflowInstanceExtensionManager
    {
        internal WorkflowInstanceExtensionManager()
        {
            Items = new List<object>();
        }

        internal List<object> Items { get; private set; }

        public void Add(object singletonExtension)
        {
            Items.Add(singletonExtension);
        }
    }
}
