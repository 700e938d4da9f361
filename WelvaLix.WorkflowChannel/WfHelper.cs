/*
 * Loads a XAML workflow chosen by the incoming WCF message and runs it, turning its output or
 * failure into a reply Message. PreProcessing resolves the workflow through GetQuery,
 * RuntimeRepository and the resource metadata, checks credentials, and returns the name, activity
 * and inputs that CreateWorkflowApplication and WorkflowInvoker build on.
 * CreateWorkflowApplication wires logging handlers and records each completion in the shared
 * completions table. Run or EndRun then replace the Completed handler to build the reply, and
 * EndRun replays a completion that has already happened. WorkflowInvoker runs the activity
 * synchronously instead and builds the reply from its outputs directly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace WelvaLix.WorkflowChannel
{
    /// <summary>
    /// Every member is static. Replies are named after the request action with "Response" appended,
    /// so "urn:Submit" becomes "urn:SubmitResponse", while an empty action gives a null reply
    /// action.
    /// </summary>
    public class WfHelper
    {
        /// <summary>
        /// Names of the arguments the loaded activity exchanges with this code: the request copy
        /// goes in under _inMessage, the reply is read from the _outMessage output, and the
        /// resource metadata goes in under _metadata.
        /// </summary>
        public static string InArgumentName = "_inMessage";
        public static string OutArgumentName = "_outMessage";
        public static string InMetadataArgumentName = "_metadata";
        /// <summary>
        /// Metadata key naming the tracking profile that PreProcessing loads into the tracking
        /// participant.
        /// </summary>
        public static string TrackingProfileName = "_trackingProfileName";
        public static string MetadataLocation = "_metadataLocation";

        /// <summary>
        /// Metadata keys of the resource: the required user name and password, where "*" accepts
        /// any value, and the key under which PreProcessing stores the parsed query when the
        /// resource has none.
        /// </summary>
        public static string Username = "_username";
        public static string Password = "_password";
        public static string UrlQuery = "_urlQuery";

        // The completion of each application, for an EndRun that comes after the workflow has completed
        static readonly ConditionalWeakTable<System.Activities.WorkflowApplication, TaskCompletionSource<System.Activities.WorkflowApplicationCompletedEventArgs>> completions =
            new ConditionalWeakTable<System.Activities.WorkflowApplication, TaskCompletionSource<System.Activities.WorkflowApplicationCompletedEventArgs>>();

        /// <summary>
        /// Builds a WorkflowApplication for the requested activity without starting it; it is
        /// started either through Run or through BeginRun followed by EndRun, and both of those
        /// replace the Completed handler set here.
        /// </summary>
        public static System.Activities.WorkflowApplication CreateWorkflowApplication(Message message, string repositorySettingName, System.Activities.Tracking.TrackingParticipant trackingParticipant)
        {
            var p = PreProcessing(message, repositorySettingName, trackingParticipant);

            string name = p.name;

            var wfa = new System.Activities.WorkflowApplication(p.activity, p.inputs);

            // Tracking is attached only when a profile is set. The annotations go on the first
            // query whose exact type is WorkflowInstanceQuery, so derived query types are not
            // matched.
            if (trackingParticipant != null && trackingParticipant.TrackingProfile != null)
            {
                wfa.Extensions.Add(trackingParticipant);
                var query = trackingParticipant.TrackingProfile.Queries.FirstOrDefault(q => q.GetType() == typeof(System.Activities.Tracking.WorkflowInstanceQuery));
                if(query != null)
                {
                    // The indexer-or-Add pattern overwrites an existing value instead of failing
                    // on a duplicate key.
                    if (query.QueryAnnotations.ContainsKey("__activityName"))
                        query.QueryAnnotations["__activityName"] = name;
                    else
                        query.QueryAnnotations.Add("__activityName", name);

                    // The ticket annotation is set only when GetTicketId yields a non-empty id;
                    // otherwise any value already in the annotations stays.
                    string ticketId = GetTicketId(message);
                    if (!string.IsNullOrEmpty(ticketId))
                    {
                        if (query.QueryAnnotations.ContainsKey("__ticketID"))
                            query.QueryAnnotations["__ticketID"] = ticketId;
                        else
                            query.QueryAnnotations.Add("__ticketID", ticketId);
                    }
                }
            }

            // These handlers only log, except Completed, which also stores its arguments so that
            // EndRun can replay them.
            wfa.Idle = delegate (System.Activities.WorkflowApplicationIdleEventArgs e)
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' Idle", e.InstanceId, name);
            };

            wfa.Completed = delegate (System.Activities.WorkflowApplicationCompletedEventArgs e)
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' Completed, state = {2}", e.InstanceId, name, e.CompletionState);
                // GetOrCreateValue creates the entry on first use, so this works whether or not
                // EndRun has already looked the application up; TrySetResult ignores a second
                // completion.
                completions.GetOrCreateValue(wfa).TrySetResult(e);

                if (e.Outputs != null && e.Outputs.Count > 0)
                {
                    foreach (var output in e.Outputs)
                    {
                        Trace.TraceInformation("  {0} = {1}", output.Key, output.Value == null ? "(null)" : output.Value.ToString());
                    }
                }
            };

            // Terminate ends the instance, which then reaches Completed with the Faulted state and
            // the exception as TerminationException.
            wfa.OnUnhandledException = delegate (System.Activities.WorkflowApplicationUnhandledExceptionEventArgs e)
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' UnhandledException '{2}'", e.InstanceId, name, e.UnhandledException.Message);

                return System.Activities.UnhandledExceptionAction.Terminate;
            };

            wfa.Aborted = delegate (System.Activities.WorkflowApplicationAbortedEventArgs e)
            {
                Trace.TraceInformation("[{0}] Worfklow '{1}' Aborted, reason = {2}", e.InstanceId, name, e.Reason);
            };

            return wfa;
        }

        /// <summary>
        /// Ends an asynchronous run and waits up to ten minutes for the workflow's reply. The
        /// application and the request are not passed in, so they are read through non-public
        /// members: the Instance property on the base type of WorkflowApplication's nested
        /// RunAsyncResult, and the Request field of the ProxyRpc held in the async state's Rpc
        /// field.
        /// </summary>
        public static Message EndRun(IAsyncResult result)
        {
            // Signalled by the Completed handler once message holds a reply; states that build no
            // reply leave it unset.
            var wfc = new System.Threading.ManualResetEvent(false);
            Message message = null;

            var f = BindingFlags.Instance | BindingFlags.NonPublic;
            var runAsyncResultType = typeof(System.Activities.WorkflowApplication).GetNestedType("RunAsyncResult", f);
            var instanceProperty = runAsyncResultType.BaseType.GetProperty("Instance", f);
            var wfa = instanceProperty.GetValue(result, null) as System.Activities.WorkflowApplication;

            var rpc = result.AsyncState.GetType().GetField("Rpc", f).GetValue(result.AsyncState);
            var requestField = System.Type.GetType("System.ServiceModel.Dispatcher.ProxyRpc, System.ServiceModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetField("Request", f);
            var request = requestField.GetValue(rpc) as Message;

            // Replaces the logging handler from CreateWorkflowApplication. From here on, a
            // completion builds the reply instead of filling the completions entry.
            wfa.Completed = delegate (System.Activities.WorkflowApplicationCompletedEventArgs e)
            {
                if (e.CompletionState == System.Activities.ActivityInstanceState.Faulted)
                {
                    // The fault carries the termination message under fault code Workflow, with
                    // the request's message version and its action plus Response.
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), e.TerminationException.Message), string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");
                    Trace.TraceInformation("[{0}] Workflow faulted, reason = {1}", wfa.Id, e.TerminationException.Message);
                }
                else if (e.CompletionState == System.Activities.ActivityInstanceState.Canceled)
                {
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Workflow has been canceled"), string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");
                    Trace.TraceInformation("[{0}] Workflow has been canceled", wfa.Id);
                }
                else if (e.CompletionState == System.Activities.ActivityInstanceState.Closed)
                {
                    Trace.TraceInformation("[{0}] Workflow has been completed", wfa.Id);

                    // A Closed workflow with no outputs at all gets a fault naming the missing
                    // _outMessage argument. Outputs that lack a non-null _outMessage give an empty
                    // reply instead.
                    if (e.Outputs != null && e.Outputs.Count > 0)
                    {
                        foreach (var output in e.Outputs)
                        {
                            Trace.TraceInformation("  {0} = {1}", output.Key, output.Value == null ? "(null)" : output.Value.ToString());
                        }

                        if (e.Outputs.ContainsKey(OutArgumentName) && e.Outputs[OutArgumentName] != null)
                        {
                            // The as-cast yields null if _outMessage holds something other than a
                            // Message, and that null is what EndRun returns.
                            message = e.Outputs[OutArgumentName] as Message;
                        }
                        else
                        {
                            message = Message.CreateMessage(request.Version, string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");
                        }
                    }
                    else
                    {
                        message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Missing '_outMessage' argument"), string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");
                    }
                }
                else
                {
                    // States other than Faulted, Canceled and Closed leave wfc unset, so EndRun
                    // falls through to the ten-minute timeout fault.
                    return;
                }
                wfc.Set();
            };
            // If the workflow finished before the handler above was installed, the original
            // handler already set this task's result, and the continuation replays it into the new
            // handler. Otherwise the task stays pending and the new handler runs directly on
            // completion.
            completions.GetOrCreateValue(wfa).Task.ContinueWith(t => wfa.Completed(t.Result));

            wfa.EndRun(result);
            // The wait is fixed at ten minutes; if it elapses, the reply is a fault saying the
            // workflow has not completed.
            if (!wfc.WaitOne(TimeSpan.FromMinutes(10)))
                message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Workflow has not completed"), string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");

            return message;
        }

        /// <summary>
        /// Starts the workflow and blocks until its Completed handler produces a reply or ten
        /// minutes pass. The handler is installed before Run, so the completion cannot fire before
        /// it is in place. The timeout applies only to the Run call itself.
        /// </summary>
        public static Message Run(System.Activities.WorkflowApplication wfa, TimeSpan timeout, Message request)
        {
            var wfc = new System.Threading.ManualResetEvent(false);
            Message message = null;

            wfa.Completed = delegate (System.Activities.WorkflowApplicationCompletedEventArgs e)
            {
                if (e.CompletionState == System.Activities.ActivityInstanceState.Faulted)
                {
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), e.TerminationException.Message), string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");
                }
                else if (e.CompletionState == System.Activities.ActivityInstanceState.Canceled)
                {
                    message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Workflow has been canceled"), string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");
                }
                else if (e.CompletionState == System.Activities.ActivityInstanceState.Closed)
                {
                    Trace.TraceInformation("[{0}] Workflow has been completed", wfa.Id);

                    // Any Closed result without a non-null _outMessage output, including one with
                    // no outputs at all, gets an empty reply here rather than a fault.
                    if (e.Outputs != null && e.Outputs.Count > 0 &&
                        e.Outputs.ContainsKey(OutArgumentName) &&
                        e.Outputs[OutArgumentName] != null)
                    {
                        message = e.Outputs[OutArgumentName] as Message;
                    }
                    else
                    {
                        message = Message.CreateMessage(request.Version, string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");
                    }
                }
                else
                {
                    return;
                }
                wfc.Set();
            };

            wfa.Run(timeout);
            // Other completion states return without signalling, so they end in this timeout fault
            // after the full ten minutes.
            if (!wfc.WaitOne(TimeSpan.FromMinutes(10)))
                message = Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Workflow has not completed"), string.IsNullOrEmpty(request.Headers.Action) ? null : request.Headers.Action + "Response");

            return message;
        }

        /// <summary>
        /// Runs the activity synchronously on the calling thread and builds the reply from the
        /// returned outputs. There is no completion state to inspect, because a failing workflow
        /// surfaces as an exception thrown by Invoke.
        /// </summary>
        public static Message WorkflowInvoker(Message message, string repositorySettingName, TimeSpan timeout, System.Activities.Tracking.TrackingParticipant trackingParticipant)
        {
            var p = PreProcessing(message, repositorySettingName, trackingParticipant);
            string name = p.name;

            var wfi = new System.Activities.WorkflowInvoker(p.activity);

            // Same annotation steps as CreateWorkflowApplication, applied to the invoker's
            // extensions.
            if (trackingParticipant != null && trackingParticipant.TrackingProfile != null)
            {
                wfi.Extensions.Add(trackingParticipant);
                var query = trackingParticipant.TrackingProfile.Queries.FirstOrDefault(q => q.GetType() == typeof(System.Activities.Tracking.WorkflowInstanceQuery));
                if (query != null)
                {
                    if (query.QueryAnnotations.ContainsKey("__activityName"))
                        query.QueryAnnotations["__activityName"] = name;
                    else
                        query.QueryAnnotations.Add("__activityName", name);

                    string ticketId = GetTicketId(message);
                    if (!string.IsNullOrEmpty(ticketId))
                    {
                        if (query.QueryAnnotations.ContainsKey("__ticketID"))
                            query.QueryAnnotations["__ticketID"] = ticketId;
                        else
                            query.QueryAnnotations.Add("__ticketID", ticketId);
                    }
                }
            }

            // The timeout bounds the whole invocation; exceeding it makes Invoke throw a
            // TimeoutException.
            var outputs = wfi.Invoke(p.inputs, timeout);

            Trace.TraceInformation("WorkflowInvoker '{0}' has been completed", name);

            Message outMessage = null;
            // Outputs follow EndRun's rules: no outputs give a fault for the missing _outMessage,
            // and outputs without a non-null _outMessage give an empty reply named after the
            // request's action.
            if (outputs != null && outputs.Count > 0)
            {
                foreach (KeyValuePair<string, object> output in outputs)
                {
                    Trace.TraceInformation("  {0} = {1}", output.Key, output.Value == null ? "(null)" : output.Value.ToString());
                }

                if (outputs.ContainsKey(OutArgumentName) && outputs[OutArgumentName] != null)
                {
                    outMessage = outputs[OutArgumentName] as Message;
                }
                else
                {
                    outMessage = Message.CreateMessage(message.Version, string.IsNullOrEmpty(message.Headers.Action) ? null : message.Headers.Action + "Response");
                }
            }
            else
            {
                outMessage = Message.CreateMessage(message.Version, MessageFault.CreateFault(new FaultCode("Workflow"), "Missing '_outMessage' argument"), string.IsNullOrEmpty(message.Headers.Action) ? null : message.Headers.Action + "Response");
            }

            return outMessage;
        }

        /// <summary>
        /// Finds the query string that selects the workflow and parses it into a dictionary.
        /// Sources are tried in order until one is non-empty: the current operation context's
        /// incoming properties (the httpRequest query string, then IncomingVia, then Via), the To
        /// address query, a Query header, and finally an Event header whose Key element becomes
        /// xaml=Key. If every source is empty, it throws.
        /// </summary>
        private static Dictionary<string, string> GetQuery(Message message)
        {
            string query = string.Empty;
            // Mono's OperationContextScope refuses a null context, so the scope carries the current one.
            if (OperationContext.Current != null)
            using (var scope = new OperationContextScope(OperationContext.Current))
            {
                // The context is read back through the scope's non-public originalScope and
                // originalContext fields. If originalScope is absent, the ?. leaves obj null and
                // this source is skipped.
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var type = scope.GetType();
                var obj = type.GetField("originalScope", flags)?.GetValue(scope);
                if (obj != null)
                {
                    OperationContext ctx = obj.GetType().GetField("originalContext", flags).GetValue(obj) as OperationContext;
                    if (ctx != null)
                    {
                        // Uri.Query keeps its leading '?', which the Trim removes; the HTTP
                        // property's QueryString is used as it is.
                        if (ctx.IncomingMessageProperties.ContainsKey("httpRequest"))
                            query = (ctx.IncomingMessageProperties["httpRequest"] as HttpRequestMessageProperty).QueryString;
                        else if (ctx.IncomingMessageProperties.ContainsKey("IncomingVia"))
                            query = (ctx.IncomingMessageProperties["IncomingVia"] as Uri).Query.Trim(new char[] { '?' });
                        else if (ctx.IncomingMessageProperties.ContainsKey("Via"))
                            query = (ctx.IncomingMessageProperties["Via"] as Uri).Query.Trim(new char[] { '?' });
                    }
                }
            }

            if (string.IsNullOrEmpty(query))
                query = message.Headers.To.Query.Trim(new char[] { '?' });

            string ns = "urn:property_insight/2009/09/ms/core";
            if (string.IsNullOrEmpty(query))
            {
                // With MessageVersion.None there are no SOAP headers, so the Query value comes
                // from the HTTP request header of that name.
                if (message.Version == MessageVersion.None)
                {
                    object property = null;
                    if (message.Properties.TryGetValue("httpRequest", out property))
                    {
                        var http = property as HttpRequestMessageProperty;
                        if (http != null && http.Headers.AllKeys.Contains("Query"))
                            query = http.Headers["Query"];
                    }
                }
                else
                {
                    // SOAP headers are matched by name and the namespace ns; FindHeader returns -1
                    // when there is no match.
                    int i = message.Headers.FindHeader("Query", ns);
                    if (i >= 0)
                        query = message.Headers.GetHeader<string>(i);
                }
            }

            if (string.IsNullOrEmpty(query))
            {
                XElement el = null;
                if (message.Version == MessageVersion.None)
                {
                    object property = null;
                    if (message.Properties.TryGetValue("httpRequest", out property))
                    {
                        var http = property as HttpRequestMessageProperty;
                        if (http != null && http.Headers.AllKeys.Contains("Event"))
                        {
                            // The HTTP Event header holds JSON, which is converted to XML under a
                            // root named Event so it can be read like the SOAP header.
                            el = XElement.Load(JsonConvert.DeserializeXNode(http.Headers["Event"], "Event").CreateReader());
                        }
                    }
                }
                else
                {
                    int i = message.Headers.FindHeader("Event", ns);
                    if (i >= 0)
                    {
                        el = XElement.Load(message.Headers.GetReaderAtHeader(i).ReadSubtree());
                    }
                }

                // Only a Key child in namespace ns is used; for example, a Key of Approve becomes
                // the query xaml=Approve.
                if (el != null && el.HasElements)
                {
                    var key = el.Element(XName.Get("Key", ns));
                    if (key != null)
                        query = "xaml=" + key.Value;
                }
            }

            if (string.IsNullOrEmpty(query))
                throw new Exception("The uri.query is empty");

            // Pairs may be separated by ';' or '&', and empty segments from doubled separators are
            // dropped. For example, "XAML=Approve&settings=a=b" splits at the first '=' of each
            // segment into keys "xaml" and "settings" with values "Approve" and "a=b". Keys are
            // lower-cased but not trimmed, and values are trimmed.
            string[] params_array = query.Split(new char[] { ';', '&' }, StringSplitOptions.RemoveEmptyEntries);

            // The Where throws instead of filtering. Any segment without '=', or with an empty key
            // or value such as "id=", fails the whole query, and a key repeated after lower-casing
            // makes ToDictionary throw.
            var dict = params_array.Select(x => x.Split(new char[] { '=' }, 2)).Where(i =>
            {
                if (i.Count() == 2 && !string.IsNullOrEmpty(i[0]) && !string.IsNullOrEmpty(i[1]))
                    return true;
                else
                    throw new Exception(string.Format("The uri.query '{0}' is wrong", query));
            }).ToDictionary(i => i[0].ToLower(), i => i[1].Trim());

            // The raw query is kept under __fullQuery__. No parsed key can collide with it,
            // because parsed keys are lower-cased and this one is not.
            dict.Add("__fullQuery__", query);

            return dict;
        }

        /// <summary>
        /// Resolves the requested XAML resource, checks credentials against its metadata, loads the
        /// activity and prepares its inputs. It returns an anonymous object read through dynamic as
        /// name, activity and inputs, so a misspelled member fails only at run time.
        /// </summary>
        private static dynamic PreProcessing(Message message, string repositorySettingName, System.Activities.Tracking.TrackingParticipant trackingParticipant)
        {
            var dict = GetQuery(message);
            if (!dict.ContainsKey("xaml"))
                throw new Exception("Missing 'xaml' value in the uri.query expression");

            var xamlName = dict["xaml"];
            Resource r = null;

            var authority = message.Headers.To.Authority.Trim('/').ToLower();
            var repository = message.Headers.To.LocalPath.Trim('/').ToLower();
            if (string.IsNullOrEmpty(repository))
                repository = "activities";

            if (authority == "repository")
            {
                // A repository entry in the query overrides the path and, unlike the path, is not
                // lower-cased.
                repository = dict.ContainsKey("repository") ? dict["repository"] : repository;

                r = RuntimeRepository.GetResource(repositorySettingName, repository, xamlName, true,
                    dict.ContainsKey("settings") ? dict["settings"] : string.Empty, dict);
            }
            else
            {
                throw new Exception(string.Format("The Authority '{0}' in address is not supported. Please use 'repository' or 'folder' as a storage of the xaml resources", authority));
            }

            if (string.IsNullOrEmpty(r.Body))
                throw new Exception(string.Format("Empty Activity '{0}' in the repository {1} is null or empty", xamlName, repository));

            // The parsed query is recorded only when the resource has no _urlQuery value. It is
            // stored as space-separated key=value pairs, including __fullQuery__.
            if (r.Metadata != null && string.IsNullOrEmpty(r.Metadata.Get(WfHelper.UrlQuery)))
            {
                r.Metadata.Add(WfHelper.UrlQuery, string.Join(" ", dict.Select(pair => pair.Key + "=" + pair.Value)));
            }

            // Username & Password
            var requiredUsername = r.Metadata[Username];
            var requiredPassword = r.Metadata[Password];
            // A value of "*" accepts anything; a missing key reads as null from the collection and
            // does not count as required.
            bool credentialsRequired = (!string.IsNullOrEmpty(requiredUsername) && requiredUsername != "*")
                || (!string.IsNullOrEmpty(requiredPassword) && requiredPassword != "*");

            // The check is skipped only when both values are "*". Otherwise a supplied user-name
            // token must equal both stored values exactly. With no token, the call fails only if a
            // value other than "*" was set; for example, username alice with password "*" rejects
            // a message lacking a token.
            if (requiredUsername != "*" || requiredPassword != "*")
            {
                var st = message.Properties.Security == null ? null :
                    message.Properties.Security.IncomingSupportingTokens.FirstOrDefault(t => t.SecurityToken is UserNameSecurityToken);
                if (st != null)
                {
                    var sec = st.SecurityToken as UserNameSecurityToken;
                    if (sec == null || sec.UserName != requiredUsername || sec.Password != requiredPassword)
                        throw new SecurityTokenException("Unknown Username or Incorrect Password");
                }
                else if (credentialsRequired)
                {
                    throw new SecurityTokenException("Unknown Username or Incorrect Password");
                }
            }

            System.Activities.Activity activity = null;
            // The resource body is parsed as UTF-8 XAML.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(r.Body)))
            {
                activity = System.Activities.XamlIntegration.ActivityXamlServices.Load(ms);
            }

            if (activity == null)
                throw new NullReferenceException(string.Format("Load activity '{0}' from the resource failed", xamlName));

            // The activity must declare _inMessage and _outMessage, and also _metadata whenever
            // the resource has metadata, because the inputs below pass _metadata only in that
            // case.
            if (!((activity as System.Activities.DynamicActivity).Properties.Contains(InArgumentName)
                && (activity as System.Activities.DynamicActivity).Properties.Contains(OutArgumentName))
                ||
                !(activity as System.Activities.DynamicActivity).Properties.Contains(InMetadataArgumentName) && r.Metadata.Count > 0)
            {
                throw new Exception(string.Format("Missing one or more arguments (_inMessage, _outMessage, _metadata) in the Activity '{0}', repository = {1}", xamlName, repository));
            }

            Message msg = null;
            // Creating the buffer reads the original message's body, and the workflow receives a
            // new message built from that buffer, with no size cap on the buffer.
            using (var buff = message.CreateBufferedCopy(Int32.MaxValue))
            {
                msg = buff.CreateMessage();
            }

            var inputs = new Dictionary<string, object>();
            inputs.Add(InArgumentName, msg);
            if (r.Metadata.Count > 0)
                inputs.Add(InMetadataArgumentName, new System.Collections.Specialized.NameValueCollection(r.Metadata));

            // A profile named in the metadata replaces the participant's profile, which is the one
            // the annotation code in CreateWorkflowApplication and WorkflowInvoker then edits.
            if (trackingParticipant != null && !string.IsNullOrEmpty(r.Metadata[TrackingProfileName]))
                trackingParticipant.TrackingProfile = TrackingProfiles.GetProfile(r.Metadata[TrackingProfileName], r.Name);

            return new
            {
                name = xamlName,
                activity,
                inputs
            };
        }

        /// <summary>
        /// Reads the Id child of an un-namespaced ___Ticket header and keeps the part after the
        /// first ':', or the whole value when there is no ':'. For example, "Ticket:42" gives "42",
        /// "42" gives "42", and "a:b:c" gives "b:c". A missing header, a missing element or an
        /// empty value gives null.
        /// </summary>
        private static string GetTicketId(Message message)
        {
            int i = message.Headers.FindHeader("___Ticket", string.Empty);
            if (i < 0)
                return null;

            var el = XElement.Load(message.Headers.GetReaderAtHeader(i).ReadSubtree());
            if (el == null)
                return null;

            var id = el.Element("Id");
            if (id == null)
                return null;

            if (string.IsNullOrEmpty(id.Value))
                return null;

            return id.Value.Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries).Reverse().FirstOrDefault(); // Ticket:Id
        }
    }
}
