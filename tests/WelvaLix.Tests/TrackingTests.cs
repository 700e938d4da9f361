/*
 * Tests how workflow runs are tracked: which profile applies, which participant gets the records
 * and how records are annotated. A workflow's blob metadata or the binding element chooses the
 * profile by name, a participant passed as a binding parameter receives the records, and
 * TrackingProfiles.GetProfile is also called directly to check how names and workflow names select
 * a profile.
 */
using System;
using System.Collections.Generic;
using System.Activities.Tracking;
using System.Linq;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using WelvaLix.WorkflowChannel;
using Xunit;

namespace WelvaLix.Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// Keeps every record it is given in arrival order so the test can inspect them afterwards.
        /// </summary>
        class RecordingParticipant : TrackingParticipant
        {
            public readonly List<TrackingRecord> Records = new List<TrackingRecord>();

            protected override void Track(TrackingRecord record, TimeSpan timeout)
            {
                Records.Add(record);
            }
        }

        [Fact]
        public void ParticipantGetsTheAnnotatedRecords()
        {
            // The blob metadata chooses the "Health3" profile for this workflow.
            Repository.Put("tracked.xaml", Repository.Workflow(Repository.Echo), "_trackingProfileName", "Health3");
            var request = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:test", "hi");
            // The "___Ticket" header carries an Id element; with "Ticket:42" the annotation
            // becomes "42", without the prefix.
            request.Headers.Add(MessageHeader.CreateHeader("___Ticket", "", new XElement("Id", "Ticket:42")));
            var participant = new RecordingParticipant();

            // The participant goes in as a binding parameter, so the factory hands it the records
            // of this run.
            Repository.Request("net.wf://repository/tests?xaml=tracked.xaml", request, null, participant);

            // Under Health3 the echo run yields just two instance records, Started then Completed.
            Assert.Equal(new[] { "Started", "Completed" }, participant.Records.Cast<WorkflowInstanceRecord>().Select(r => r.State));
            // Each record is annotated with the name of the workflow blob.
            Assert.All(participant.Records, r => Assert.Equal("tracked.xaml", r.Annotations["__activityName"]));
            Assert.All(participant.Records, r => Assert.Equal("42", r.Annotations["__ticketID"]));
        }

        [Fact]
        public void ConfiguredProfileGivesAnEtwParticipant()
        {
            // Without a participant among the parameters, the profile name on the binding element
            // yields an EtwTrackingParticipant.
            var factory = (WorkflowChannelFactory<IRequestChannel>)Repository.Factory<IRequestChannel>(
                new WorkflowTransportBindingElement { TrackingProfileName = "Config" });
            Assert.IsType<EtwTrackingParticipant>(factory.TrackingParticipant);
            Assert.Equal("Config", factory.TrackingParticipant.TrackingProfile.Name);
        }

        [Fact]
        public void ProfilesAreFoundByTheirRules()
        {
            foreach (var name in new[] { "Troubleshooting", "E2E", "Health", "Health2", "Health3", "Health4", "ErrorsOnly", "Off" })
                Assert.Equal(name, TrackingProfiles.GetProfile(name, "any").Name);

            // "Config" comes from configuration, with one workflow instance query for Completed.
            var configured = TrackingProfiles.GetProfile("Config", "any");
            Assert.Equal("Completed", ((WorkflowInstanceQuery)configured.Queries.Single()).States.Single());
            // "OnlyFor" is limited to echo.xaml through ActivityDefinitionId.
            Assert.Equal("echo.xaml", TrackingProfiles.GetProfile("OnlyFor", "echo.xaml").ActivityDefinitionId);

            // For any other workflow, "OnlyFor" yields an unnamed profile with no queries, which
            // selects no records, so nothing is tracked.
            var empty = TrackingProfiles.GetProfile("OnlyFor", "other.xaml");
            Assert.Null(empty.Name);
            Assert.Equal("other.xaml", empty.ActivityDefinitionId);
            Assert.Empty(empty.Queries);
        }
    }
}
