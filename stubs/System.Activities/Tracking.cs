// Stand-in for .NET Framework's Windows Workflow Foundation tracking (System.Activities.Tracking and the
// system.serviceModel/tracking configuration section), which Mono lacks.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace System.Activities.Tracking
{
    public abstract class TrackingParticipant
    {
        public virtual TrackingProfile TrackingProfile { get; set; }

        protected internal abstract void Track(TrackingRecord record, TimeSpan timeout);
    }

    // There is no ETW here: each record is written with System.Diagnostics.Trace.
    public sealed class EtwTrackingParticipant : TrackingParticipant
    {
        protected internal override void Track(TrackingRecord record, TimeSpan timeout)
        {
            var instanceRecord = record as WorkflowInstanceRecord;
            Trace.TraceInformation("[{0}] {1} {2}{3}", record.InstanceId,
                instanceRecord == null ? record.GetType().Name : instanceRecord.ActivityDefinitionId, instanceRecord == null ? "" : instanceRecord.State,
                string.Concat(record.Annotations.Select(a => string.Format(" {0}={1}", a.Key, a.Value))));
        }
    }

    public class TrackingProfile
    {
        public TrackingProfile()
        {
            Queries = new Collection<TrackingQuery>();
        }

        public string Name { get; set; }
        public string ActivityDefinitionId { get; set; }
        public Collection<TrackingQuery> Queries { get; private set; }
    }

    public abstract class TrackingQuery
    {
        protected TrackingQuery()
        {
            QueryAnnotations = new Dictionary<string, string>();
        }

        public IDictionary<string, string> QueryAnnotations { get; private set; }
    }

    public sealed class WorkflowInstanceQuery : TrackingQuery
    {
        public WorkflowInstanceQuery()
        {
            States = new Collection<string>();
        }

        public Collection<string> States { get; private set; }
    }

    public sealed class ActivityStateQuery : TrackingQuery
    {
        public ActivityStateQuery()
        {
            States = new Collection<string>();
            Variables = new Collection<string>();
            Arguments = new Collection<string>();
        }

        public string ActivityName { get; set; }
        public Collection<string> States { get; private set; }
        public Collection<string> Variables { get; private set; }
        public Collection<string> Arguments { get; private set; }
    }

    public sealed class CustomTrackingQuery : TrackingQuery
    {
        public string Name { get; set; }
        public string ActivityName { get; set; }
    }

    public sealed class CancelRequestedQuery : TrackingQuery
    {
        public string ActivityName { get; set; }
        public string ChildActivityName { get; set; }
    }

    public sealed class FaultPropagationQuery : TrackingQuery
    {
        public string FaultHandlerActivityName { get; set; }
        public string FaultSourceActivityName { get; set; }
    }

    public sealed class BookmarkResumptionQuery : TrackingQuery
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Holds four of WF's instance states; others such as Idle, Persisted and Aborted are missing,
    /// and the workflow runner here records only Started, Completed and UnhandledException.
    /// </summary>
    public static class WorkflowInstanceStates
    {
        public const string Started = "Started";
        public const string Completed = "Completed";
        public const string Terminated = "Terminated";
        public const string UnhandledException = "UnhandledException";
    }

    public abstract class TrackingRecord
    {
        internal TrackingRecord(Guid instanceId, IDictionary<string, string> annotations)
        {
            InstanceId = instanceId;
            Annotations = annotations;
        }

        public Guid InstanceId { get; private set; }
        public IDictionary<string, string> Annotations { get; private set; }
    }

    public sealed class WorkflowInstanceRecord : TrackingRecord
    {
        internal WorkflowInstanceRecord(Guid instanceId, string activityDefinitionId, string state, IDictionary<string, string> annotations)
            : base(instanceId, annotations)
        {
            ActivityDefinitionId = activityDefinitionId;
            State = state;
        }

        public string ActivityDefinitionId { get; private set; }
        public string State { get; private set; }
    }
}

namespace System.ServiceModel.Activities.Tracking.Configuration
{
    using System.Activities.Tracking;

    // Reads <profiles><trackingProfile name><workflow activityDefinitionId><workflowInstanceQueries>
    // <workflowInstanceQuery><states><state name/>: one TrackingProfile for each workflow element.
    public sealed class TrackingSection : ConfigurationSection
    {
        readonly List<TrackingProfile> trackingProfiles = new List<TrackingProfile>();

        public ICollection<TrackingProfile> TrackingProfiles
        {
            get { return trackingProfiles; }
        }

        protected override void DeserializeSection(XmlReader reader)
        {
            var section = XElement.Load(reader);
            foreach (var profile in section.Elements("profiles").Elements("trackingProfile"))
            {
                foreach (var workflow in profile.Elements("workflow"))
                {
                    var trackingProfile = new TrackingProfile
                    {
                        Name = (string)profile.Attribute("name"),
                        ActivityDefinitionId = (string)workflow.Attribute("activityDefinitionId")
                    };
                    // Only workflow instance queries are read; activityStateQueries,
                    // customTrackingQueries and the other query kinds of WCF's tracking section
                    // are skipped without error, as are query annotations.
                    foreach (var query in workflow.Elements("workflowInstanceQueries").Elements("workflowInstanceQuery"))
                    {
                        var instanceQuery = new WorkflowInstanceQuery();
                        foreach (var state in query.Elements("states").Elements("state"))
                            instanceQuery.States.Add((string)state.Attribute("name"));
                        trackingProfile.Queries.Add(instanceQuery);
                    }
                    trackingProfiles.Add(trackingProfile);
                }
            }
        }
    }
}
