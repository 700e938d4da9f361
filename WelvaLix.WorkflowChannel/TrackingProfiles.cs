/*
 * Picks the workflow tracking profile for a workflow in three steps. First, profiles from the
 * system.serviceModel/tracking config section are matched by profile name and activity definition
 * id. Next, eight built-in names are tried. Last, an empty profile bound to the display name is
 * created. Built-in profiles are built anew on each call, so a change to one does not affect later
 * calls.
 */
using System;
using System.ServiceModel.Activities.Tracking.Configuration;
using System.Activities.Tracking;
using System.ServiceModel.Activities.Tracking;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Security.Policy;

namespace WelvaLix.WorkflowChannel
{
    public class TrackingProfiles
    {
        /// <summary>
        /// With no config section, "Health" yields the built-in Health profile and "Custom" yields
        /// null. With a section that has no matching entry, "Custom" yields a new profile with no
        /// queries whose ActivityDefinitionId is displayName. Each choice is written to Trace.
        /// </summary>
        public static TrackingProfile GetProfile(string profileName, string displayName)
        {
            TrackingProfile profile = null;

            // ConfigurationManager: outside ASP.NET, Mono's WebConfigurationManager swaps the process's app.config for web.config.
            TrackingSection section = (TrackingSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/tracking");

            // Without a section only built-in names resolve, so an unknown or null name returns
            // null here rather than an empty profile.
            if (section == null)
            {
                // The profile was not configured in the web.config
                // We then use the known profiles if applicable
                profile = FindStandardProfile(profileName);
                Trace.WriteLine($"Standard profile: {(profile != null ? profile.Name : "null")}");

                return profile;
            }

            // A null name becomes "" so it can match a config profile with an empty name; none of
            // the built-in names matches it.
            if (profileName == null)
            {
                profileName = "";
            }

            // Names must match exactly, case included. A config profile applies to this workflow
            // when its ActivityDefinitionId equals displayName or is "*". The filter is lazy: it
            // runs once for Count and again for FirstOrDefault.
            IEnumerable<TrackingProfile> profiles =
                new List<TrackingProfile>(section.TrackingProfiles).Where
                (
                    p => p.Name == profileName &&
                                (p.ActivityDefinitionId == displayName || p.ActivityDefinitionId == "*")
                );

            if (profiles.Count() == 0)
            {
                // A built-in profile found here is returned as built, without being bound to
                // displayName.
                profile = FindStandardProfile(profileName);
                if (profile == null)
                {
                    profile = new TrackingProfile { ActivityDefinitionId = displayName };
                    Trace.WriteLine($"Empty profile: {profile.Name}");
                }
                else
                {
                    Trace.WriteLine($"Standard profile: {profile.Name}");
                }
            }
            else
            {
                // When several config entries match, the first in config order wins, whether it
                // names displayName or "*".
                profile = profiles.FirstOrDefault();
                Trace.WriteLine($"Config Profile: {profile.Name}");

            }

            return profile;
        }

        /// <summary>
        /// Exact, case-sensitive lookup over eight names; any other name gives null.
        /// </summary>
        private static TrackingProfile FindStandardProfile(string profileName)
        {
            if (profileName == "Troubleshooting") return TroubleshootingProfile();
            else if (profileName == "E2E") return EndToEndProfile();
            else if (profileName == "Health") return HealthProfile();
            else if (profileName == "Health2") return HealthProfile2();
            else if (profileName == "Health3") return HealthProfile3();
            else if (profileName == "Health4") return HealthProfile4();
            else if (profileName == "ErrorsOnly") return ErrorsOnlyProfile();
            else if (profileName == "Off") return OffProfile();
            return null;
        }
        /// <summary>
        /// Subscribes to every kind of record with wildcards throughout: instance states, activity
        /// states with all variables and arguments, custom records, cancellation requests, fault
        /// propagation and bookmark resumptions, each with annotations. It is the only built-in
        /// profile with an ActivityStateQuery, so it is the only one that records individual
        /// activity state changes.
        /// </summary>
        private static TrackingProfile TroubleshootingProfile()
        {
            return new TrackingProfile()
            {
                ActivityDefinitionId = "*",
                Name = "Troubleshooting",
                Queries =
                {
                    new WorkflowInstanceQuery()
                    {
                        States = { "*" },
                        QueryAnnotations =  { {"*","*"} },

                    },
                    new ActivityStateQuery()
                    {
                        ActivityName = "*",
                        States = { "*" },
                        Variables = { "*" },
                        Arguments = { "*" },
                        QueryAnnotations =  { {"*","*"} },

                    },
                    new CustomTrackingQuery()
                    {
                        Name = "*",
                        ActivityName = "*",
                        QueryAnnotations =  { {"*","*"} },

                    },
                    new CancelRequestedQuery()
                    {
                        ActivityName = "*",
                        ChildActivityName = "*",
                        QueryAnnotations =  { {"*","*"} },
                    },
                     new FaultPropagationQuery()
                    {
                        FaultHandlerActivityName = "*",
                        FaultSourceActivityName = "*",
                        QueryAnnotations =  { {"*","*"} },
                    },
                      new BookmarkResumptionQuery()
                    {
                        Name = "*",
                        QueryAnnotations =  { {"*","*"} },

                    }
                }
            };
        }

        /// <summary>
        /// Has only a name: no queries and no ActivityDefinitionId.
        /// </summary>
        private static TrackingProfile EndToEndProfile()
        {
            return new TrackingProfile()
            {
                Name = "E2E"
            };
        }

        /// <summary>
        /// Tracks all instance states, all custom records, cancellation requests and fault
        /// propagation. Unlike Troubleshooting, it has no activity-state or bookmark queries and no
        /// annotations.
        /// </summary>
        private static TrackingProfile HealthProfile()
        {
            return new TrackingProfile()
            {

                Name = "Health",
                ActivityDefinitionId = "*",
                Queries =
                {
                    new WorkflowInstanceQuery()
                    {
                        // Usage tracking is available when an instance completes, aborts, goes idle, or terminates.
                        States = { "*" }
                    },
                    new CustomTrackingQuery()
                    {
                        Name = "*", ActivityName = "*" 
                    },
                    new CancelRequestedQuery()
                    {
                        // Usage tracking is available when a parent activity requests cancelation of its child activity.
                        ActivityName = "*",
                        ChildActivityName = "*"
                    },
                    new FaultPropagationQuery()
                    {
                        // Usage tracking is available when an exception is propagated from a child activity to a parent activity.
                        FaultHandlerActivityName = "*",
                        FaultSourceActivityName = "*"
                    }
                }
            };
        }

        /// <summary>
        /// Tracks only four instance states: Started, Completed, Terminated and UnhandledException,
        /// so Idle, Persisted and the others are not recorded. It also tracks custom records only
        /// from activities named Log, plus fault propagation.
        /// </summary>
        private static TrackingProfile HealthProfile4()
        {
            return new TrackingProfile()
            {

                Name = "Health4",
                ActivityDefinitionId = "*",
                Queries =
                {
                    new WorkflowInstanceQuery()
                    {
                        // Usage tracking is available when an instance completes, aborts, goes idle, or terminates.
                        States = {
                            WorkflowInstanceStates.Started,
                            WorkflowInstanceStates.Completed,
                            WorkflowInstanceStates.Terminated,
                            WorkflowInstanceStates.UnhandledException
                        }
                    },
                    new CustomTrackingQuery()
                    {
                        Name = "*", ActivityName = "Log"
                    },
                    new FaultPropagationQuery()
                    {
                        // Usage tracking is available when an exception is propagated from a child activity to a parent activity.
                        FaultHandlerActivityName = "*",
                        FaultSourceActivityName = "*"
                    }
                }
            };
        }

        /// <summary>
        /// Same as Health4 without any custom records: only the four instance states and fault
        /// propagation.
        /// </summary>
        private static TrackingProfile HealthProfile3()
        {
            return new TrackingProfile()
            {

                Name = "Health3",
                ActivityDefinitionId = "*",
                Queries =
                {
                    new WorkflowInstanceQuery()
                    {
                        // Usage tracking is available when an instance completes, aborts, goes idle, or terminates.
                        States = {
                            WorkflowInstanceStates.Started,
                            WorkflowInstanceStates.Completed,
                            WorkflowInstanceStates.Terminated,
                            WorkflowInstanceStates.UnhandledException
                        }
                    },
                    new FaultPropagationQuery()
                    {
                        // Usage tracking is available when an exception is propagated from a child activity to a parent activity.
                        FaultHandlerActivityName = "*",
                        FaultSourceActivityName = "*"
                    }
                }
            };
        }

        /// <summary>
        /// Same as Health4 plus custom records from activities named LogXSLT, LogPrologue and
        /// ShowMessage. A custom record from any other activity name is not tracked.
        /// </summary>
        private static TrackingProfile HealthProfile2()
        {
            return new TrackingProfile()
            {

                Name = "Health2",
                ActivityDefinitionId = "*",
                Queries =
                {
                    new WorkflowInstanceQuery()
                    {
                        // Usage tracking is available when an instance completes, aborts, goes idle, or terminates.
                        States = {
                            WorkflowInstanceStates.Started,
                            WorkflowInstanceStates.Completed,
                            WorkflowInstanceStates.Terminated,
                            WorkflowInstanceStates.UnhandledException
                        }
                    },
                    new CustomTrackingQuery()
                    {
                        Name = "*", ActivityName = "Log"
                    },
                    new CustomTrackingQuery()
                    {
                        Name = "*", ActivityName = "LogXSLT"
                    },
                    new CustomTrackingQuery()
                    {
                        Name = "*", ActivityName = "LogPrologue"
                    },
                    new CustomTrackingQuery()
                    {
                        Name = "*", ActivityName = "ShowMessage"
                    },
                    new FaultPropagationQuery()
                    {
                        // Usage tracking is available when an exception is propagated from a child activity to a parent activity.
                        FaultHandlerActivityName = "*",
                        FaultSourceActivityName = "*"
                    }
                }
            };
        }

        /// <summary>
        /// Tracks only fault propagation between activities. With no WorkflowInstanceQuery,
        /// instance-level events, UnhandledException included, are not recorded.
        /// </summary>
        private static TrackingProfile ErrorsOnlyProfile()
        {
            return new TrackingProfile()
            {
                Name = "ErrorsOnly",
                ActivityDefinitionId = "*",
                Queries =
                {
                    new FaultPropagationQuery()
                    {
                        // Usage tracking is available when an exception is propagated from a child activity to a parent activity.
                        FaultHandlerActivityName = "*",
                        FaultSourceActivityName = "*"
                    }
                }
            };
        }

        /// <summary>
        /// Has no queries; it is reached only through the name Off.
        /// </summary>
        private static TrackingProfile OffProfile()
        {
            return new TrackingProfile()
            {
                Name = "Off",
                ActivityDefinitionId = ""
            };
        }

    }
}
