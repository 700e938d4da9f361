/*
 * Creates client channels for the workflow transport and loads missing assemblies on demand. The
 * constructor copies settings from the binding element and resolves the repository setting through
 * configuration. It takes a tracking participant from the binding parameters, or else from a
 * matching tracking profile in config, and subscribes ResolveAssembly to three AppDomain resolve
 * events. The created channels read RepositorySettingName and TrackingParticipant from the
 * factory. ResolveAssembly fetches a missing assembly over HTTP or from the runtime repository,
 * writes it to a temp directory, loads it and caches it in AppDomain data shared by the domain's
 * factories; OnClosed removes the subscriptions.
 */
namespace WelvaLix.WorkflowChannel {
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using WelvaLix.CustomChannels.Common;
    using Trace = System.Diagnostics.Trace;
    using System.Activities.Tracking;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Web;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// TChannel must be IOutputChannel or IRequestChannel; any other type is rejected when a
    /// channel is created.
    /// </summary>
    public class WorkflowChannelFactory<TChannel> : ChannelFactoryBase<TChannel>
    {
        /// <summary>
        /// Sets no element or context; only the two-argument constructor, which BuildChannelFactory
        /// calls, fills the settings.
        /// </summary>
        public WorkflowChannelFactory()
        {
            Trace.TraceInformation("WorkflowChannelFactory default constructor");
        }

        /// <summary>
        /// After the constructor this holds the configuration lookup result, not the element's raw
        /// value; an empty value makes ResolveAssembly skip every assembly.
        /// </summary>
        public string RepositorySettingName { get; set; }
        /// <summary>
        /// May stay null when neither the binding parameters nor the tracking config supply one;
        /// the channels pass it to WfHelper for every workflow run.
        /// </summary>
        public TrackingParticipant TrackingParticipant { get; set; }
        public string ContainerNameForAssemblies { get; set; }
        WorkflowTransportBindingElement _element = null;
        BindingContext _context = null;
        public WorkflowChannelFactory(WorkflowTransportBindingElement element, BindingContext context)
            : base(context.Binding)
        {
            _element = element;
            _context = context;
            RepositorySettingName = element.RepositorySettingName;
            ContainerNameForAssemblies = element.ContainerNameForAssemblies;
            // Overwrites the value set two lines up: the element's name is mapped by
            // ConfigHelper.GetValueFromAlias and handed, with the VirtualBridgesStorageSettingName
            // key, to RuntimeRepository.GetConfigString, whose result is kept.
            RepositorySettingName = RuntimeRepository.GetConfigString(RuntimeRepository.VirtualBridgesStorageSettingName, ConfigHelper.GetValueFromAlias(RepositorySettingName));
            // The first binding parameter whose runtime type is a TrackingParticipant or subclass
            // wins, so a participant passed in code takes precedence over configuration.
            TrackingParticipant =
                context.BindingParameters.Cast<object>().FirstOrDefault(i => typeof(TrackingParticipant).IsAssignableFrom(i.GetType())) as TrackingParticipant;

            if (TrackingParticipant == null)
            {
                // Fallback: a profile qualifies only if its name equals the element's
                // TrackingProfileName and its ActivityDefinitionId is "*"; it is wrapped in an
                // EtwTrackingParticipant, otherwise the participant stays null.
                var tsec = (System.ServiceModel.Activities.Tracking.Configuration.TrackingSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/tracking");
                if (tsec != null)
                {
                    var tp = tsec.TrackingProfiles.FirstOrDefault(p => p.Name == _element.TrackingProfileName && p.ActivityDefinitionId == "*");
                    if (tp != null)
                        TrackingParticipant = new EtwTrackingParticipant() { TrackingProfile = tp };
                }
            }

            // Each factory instance adds its own handler to these domain-wide events, so the
            // events keep this instance reachable until OnClosed removes the same three handlers.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(ResolveAssembly);
            AppDomain.CurrentDomain.TypeResolve += new ResolveEventHandler(ResolveAssembly);
            Trace.TraceInformation("[{0}]WorkflowChannelFactory copy constructor & AssemlyResolveHandlers", AppDomain.CurrentDomain.FriendlyName);
        }

        protected override TChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            if (!string.Equals(address.Uri.Scheme, _element.Scheme, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException(string.Format("The scheme {0} specified in address is not supported.", address.Uri.Scheme), "remoteAddress");
            }
            if (typeof(TChannel) == typeof(IOutputChannel))
                return (TChannel)(object)new WorkflowOutputChannel(this, address, via);
            else if (typeof(TChannel) == typeof(IRequestChannel))
                return (TChannel)(object)new WorkflowRequestChannel(this, address, via);
            else
                throw new InvalidOperationException("Cannot create a channel. Only IOutputChannel and IRequestChannel are supported.");
        }
        /// <summary>
        /// Opening does no work, so the asynchronous open finishes before returning: OnOpen runs
        /// inline and an already-completed result is handed back for OnEndOpen to complete.
        /// </summary>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            OnOpen(timeout);
            return new CompletedAsyncResult(callback, state);
        }
        protected override void OnEndOpen(IAsyncResult result)
        {
            CompletedAsyncResult.End(result);
        }
        protected override void OnOpen(TimeSpan timeout) { }
        /// <summary>
        /// Must mirror the three subscriptions made in the constructor, and runs before the base
        /// close.
        /// </summary>
        protected override void OnClosed()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= ResolveAssembly;
            AppDomain.CurrentDomain.TypeResolve -= ResolveAssembly;
            base.OnClosed();
        }

        /// <summary>
        /// Returns the loaded assembly or null; the steps run in order: skip check, already-loaded
        /// lookup, container check, per-domain cache, fetch, write to disk, LoadFile, cache insert.
        /// </summary>
        private System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            System.Reflection.Assembly asm = null;
            AppDomain domain = (AppDomain)sender;
            var assemblyName = new System.Reflection.AssemblyName(e.Name).Name;
            // Names listed here, and every name when RepositorySettingName is empty, are left to
            // the runtime's normal failure path.
            var skiplist = new List<string>() { "Root", "WindowsBase", "System.ServiceModel.Channels" };
            Trace.TraceInformation("[{0}]ResolveInternalAssembly: Resolving='{1}', RepositorySettingName='{2}'", domain.FriendlyName, e.Name, RepositorySettingName);

            try
            {
                // Start if target not for the skiplist
                if (!string.IsNullOrEmpty(RepositorySettingName)
                    && !skiplist.Contains(assemblyName))
                {
                    // Already loaded
                    asm = domain.GetAssemblies().FirstOrDefault(a => a.GetName().Name.Equals(assemblyName));
                    // Matching is by simple name only, so an already loaded assembly of any
                    // version is returned.
                    if (asm != null)
                    {
                        Trace.TraceInformation("[{0}]ResolveInternalAssembly name='{1}' has been already loaded.", domain.FriendlyName, e.Name);
                        return asm;
                    }

                    // The container name uses the same GetConfigString lookup pattern, with
                    // "assemblies" given to GetValueFromAlias as its second argument; an empty
                    // result or "?" turns fetching off.
                    var assemblyContainerName = RuntimeRepository.GetConfigString(RuntimeRepository.VirtualBridgesStorageContainerNameForAssemblies,
                        ConfigHelper.GetValueFromAlias(ContainerNameForAssemblies, "assemblies"));

                    if (!string.IsNullOrEmpty(assemblyContainerName) && assemblyContainerName != "?")
                    {
                        // Repeats the constructor's lookup on the already-resolved
                        // RepositorySettingName; only the repository branch below uses it.
                        var repositorySettingName = RuntimeRepository.GetConfigString(RuntimeRepository.VirtualBridgesStorageSettingName, ConfigHelper.GetValueFromAlias(RepositorySettingName));
                        // The interned friendly name is one string object per domain name, so all
                        // factories serialize cache access and fetches on it.
                        lock (string.Intern(domain.FriendlyName))
                        {
                            // The cache lives in AppDomain data, so it is shared by every factory
                            // in the domain and outlives any one of them; it is created on first
                            // use.
                            Dictionary<string, System.Reflection.Assembly> loaded = domain.GetData(RuntimeRepository.VirtualBridgesStorageCacheAssemblies) as Dictionary<string, System.Reflection.Assembly>;
                            if (loaded == null)
                            {
                                loaded = domain.GetData(RuntimeRepository.VirtualBridgesStorageCacheAssemblies) as Dictionary<string, System.Reflection.Assembly>;
                                if (loaded == null)
                                {
                                    loaded = new Dictionary<string, System.Reflection.Assembly>();
                                    domain.SetData(RuntimeRepository.VirtualBridgesStorageCacheAssemblies, loaded);
                                    Trace.TraceInformation("[{0}]ResolveInternalAssembly: Create cache storage", domain.FriendlyName);
                                }
                            }

                            // Lookup assembly from memory cache
                            loaded.TryGetValue(assemblyName, out asm);
                            // Cache miss: fetch the bytes and load them; a cache hit returns the
                            // cached assembly without fetching.
                            if (asm == null)
                            {
                                var url = assemblyContainerName; 
                                Byte[] bytes = null;
                                // A container starting with "http" is a URL template; anything
                                // else names a repository container whose resource, named by the
                                // simple assembly name, supplies the bytes as its Body.
                                if (assemblyContainerName.StartsWith("http"))
                                {
                                    if (assemblyContainerName.EndsWith("?asm=*")) 
                                        url = assemblyContainerName.Trim('*') + assemblyName;
                                    else
                                    {
                                        var parts = assemblyContainerName.Split(new char[]{'?'}, 2);
                                        url = System.Net.WebUtility.HtmlDecode(parts[0].Trim('/') + "/" + assemblyName + (parts.Count() == 2 ? "?" + parts[1] : ""));
                                    }
                                    System.Diagnostics.Trace.TraceInformation("ResolveInternalAssembly: GetBytes '{0}'", url);
                                    // Blocks on the download; a failing request throws, which the
                                    // outer catch traces, and asm stays null.
                                    using (HttpClient httpClient = new HttpClient())
                                        bytes = httpClient.GetByteArrayAsync(url).Result;
                                }
                                else
                                    bytes = RuntimeRepository.GetResource(repositorySettingName,
                                                assemblyContainerName,
                                                    assemblyName, false).Body;
                                if (bytes != null)
                                {
                                    // Each fetch writes "<tmp>/Foo.dll", replacing any earlier
                                    // file of that name, and LoadFile loads from that path; the
                                    // cache entry lets later requests in the domain skip the
                                    // fetch.
                                    string path = GetTmpDir + "/" + assemblyName + ".dll";
                                    System.IO.File.WriteAllBytes(path, bytes);
                                    asm = Assembly.LoadFile(path);
                                    loaded.Add(assemblyName, asm);

                                    asm.GetReferencedAssemblies().ToList().ForEach(a => Trace.WriteLine("  " + a.FullName));
                                    Trace.TraceInformation("ResolveInternalAssembly: LOADED '{0}' from Loc={1}, Base={2}",
                                        e.Name, asm.Location, asm.CodeBase);
                                }
                                else
                                {
                                    Trace.TraceInformation("ResolveInternalAssembly: LOADED from cache '{0}'",
                                        e.Name);
                                }
                            }
                        }
                    }
                    else
                    {
                        Trace.TraceInformation("ResolveInternalAssembly: Container Off, Name='{0}', RepositorySettingName='{1}'",
                            e.Name, RepositorySettingName);
                    }
                }
                else
                {
                    Trace.TraceInformation("[{0}]ResolveInternalAssembly: Skipping='{1}', RepositorySettingName='{2}'",
                        domain.FriendlyName, e.Name, RepositorySettingName);
                }
            }
            catch(Exception ex)
            {
                // Exceptions are traced and swallowed; asm keeps whatever it held, so a failure
                // after LoadFile still returns the loaded assembly.
                Trace.TraceInformation("ResolveInternalAssembly name='{0}' failed. Error = {1}", assemblyName, ex.Message);
            }

            return asm;
        }
        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Trace.TraceInformation("[{0}]CurrentDomain_ProcessExit", (sender as AppDomain).FriendlyName);
        }

        /// <summary>
        /// Prefers the ASP.NET code generation directory when the domain has ".appPath" data, else
        /// the temp path with a trailing backslash trimmed, e.g. "C:\Temp\" becomes "C:\Temp"; any
        /// exception also falls back to that temp path.
        /// </summary>
        private string GetTmpDir
        {
            get
            {
                try
                {
                    // Outside ASP.NET (no .appPath) System.Web is not touched: Mono's would swap the process's app.config for web.config.
                    return (AppDomain.CurrentDomain.GetData(".appPath") == null ? null : System.Web.HttpRuntime.CodegenDir) ?? Path.GetTempPath().TrimEnd('\\');
                }
                catch
                {
                    return Path.GetTempPath().TrimEnd('\\');
                }
            }
        }
    }
}
