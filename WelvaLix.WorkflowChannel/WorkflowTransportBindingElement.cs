/*
 * Plugs the workflow transport into WCF configuration and bindings, on the client side only.
 * WorkflowTransportElement reads three attributes from config and copies them onto a
 * WorkflowTransportBindingElement. That element accepts only output and request channels, rejects
 * manual addressing and builds a WorkflowChannelFactory from itself and the binding context.
 * HttpHeadersEndpointBehavior, registered through its behavior extension, adds itself as a
 * dispatch message inspector that makes sure HTTP request and response properties exist and adds a
 * fixed header to every reply.
 */
namespace WelvaLix.WorkflowChannel
{
    using System;
    using System.ServiceModel.Channels;
    using WelvaLix.CustomChannels.Common;
    using Trace = System.Diagnostics.Trace;

    using System.Configuration;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel;
    using System.Activities;
    using System.Activities.Tracking;

    /// <summary>
    /// Carries the three settings the factory reads: repository setting, assembly container and
    /// tracking profile name.
    /// </summary>
    public class WorkflowTransportBindingElement : TransportBindingElement
    {
        public string ContainerNameForAssemblies { get; set; }
        public string RepositorySettingName { get; set; }
        public string TrackingProfileName { get; set; }
        public WorkflowTransportBindingElement() 
        {
            Trace.TraceInformation("WorkflowTransportBindingElement default constructor");
        }

        /// <summary>
        /// Clone relies on this, so any new setting must be copied here as well or cloned elements
        /// lose it.
        /// </summary>
        public WorkflowTransportBindingElement(WorkflowTransportBindingElement elementToBeCloned)
            : base(elementToBeCloned)
        {
            Trace.TraceInformation("WorkflowTransportBindingElement copy constructor");
            RepositorySettingName = elementToBeCloned.RepositorySettingName;
            TrackingProfileName = elementToBeCloned.TrackingProfileName;
            ContainerNameForAssemblies = elementToBeCloned.ContainerNameForAssemblies;
        }

        /// <summary>
        /// OnCreateChannel compares each address's scheme with this value, ignoring case.
        /// </summary>
        public override string Scheme
        {
            get { return "net.wf"; }
        }

        public override BindingElement Clone()
        {
            return new WorkflowTransportBindingElement(this);
        }

        public override T GetProperty<T>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            return base.GetProperty<T>(context);
        }

        /// <summary>
        /// Only the channel type decides; the context is not consulted.
        /// </summary>
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return
                ((typeof(TChannel) == typeof(IOutputChannel)) || (typeof(TChannel) == typeof(IRequestChannel)));
        }

        /// <summary>
        /// No service side: both listener members throw instead of answering.
        /// </summary>
        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            throw new NotSupportedException("Listener is not supported");
        }

        /// <summary>
        /// Checks run in order: null context, supported channel shape, then manual addressing; only
        /// then is the factory built from this element and the context.
        /// </summary>
        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // https://msdn.microsoft.com/ko-kr/library/system.servicemodel.channels.transportbindingelement.canbuildchannelfactory.aspx

            if (!this.CanBuildChannelFactory<TChannel>(context))
            {
                throw new InvalidOperationException(string.Format(
                    "ChannelTypeNotSupported - {0}", typeof(TChannel).Name));
            }
            //https://msdn.microsoft.com/ko-KR/library/system.servicemodel.channels.transportbindingelement.manualaddressing.aspx
            if (base.ManualAddressing)
            {
                throw new InvalidOperationException("ManualAddressingNotSupported");
            }
            return new WorkflowChannelFactory<TChannel>(this, context);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            throw new NotSupportedException("Listener is not supported");
        }
    }

    /// <summary>
    /// Configuration element for the transport; repositorySettingName is required, and the other
    /// two attributes are optional with a null default.
    /// </summary>
    public class WorkflowTransportElement : BindingElementExtensionElement
    {
        public WorkflowTransportElement()
        {
            Trace.TraceInformation("WorkflowTransportElement default constructor");
        }
        public override Type BindingElementType
        {
            get { return typeof(WorkflowTransportBindingElement); }
        }

        /// <summary>
        /// Used when configuration builds the binding: a fresh element receives the three attribute
        /// values through ApplyConfiguration.
        /// </summary>
        protected override BindingElement CreateBindingElement()
        {
            Trace.TraceInformation("WorkflowTransportElement CreateBindingElement");
            WorkflowTransportBindingElement bindingElement = new WorkflowTransportBindingElement();
            ApplyConfiguration(bindingElement); //apply all items from configuration to new binding
            return bindingElement;
        }
        /// <summary>
        /// Base settings are applied first; the cast throws InvalidCastException for any other
        /// binding element type.
        /// </summary>
        public override void ApplyConfiguration(BindingElement bindingElement)
        {
            Trace.TraceInformation("WorkflowTransportElement ApplyConfiguration");
            base.ApplyConfiguration(bindingElement);
            WorkflowTransportBindingElement binding = (WorkflowTransportBindingElement)bindingElement;
            binding.RepositorySettingName = this.RepositorySettingName;
            binding.TrackingProfileName = this.TrackingProfileName;
            binding.ContainerNameForAssemblies = this.ContainerNameForAssemblies;
        }
        /// <summary>
        /// CopyFrom copies between config elements, and InitializeFrom goes from a binding element
        /// back to config; both must list the same three settings as ApplyConfiguration.
        /// </summary>
        public override void CopyFrom(ServiceModelExtensionElement from)
        {
            base.CopyFrom(from);
            WorkflowTransportElement el = (WorkflowTransportElement)from;
            RepositorySettingName = el.RepositorySettingName;
            TrackingProfileName = el.TrackingProfileName;
            ContainerNameForAssemblies = el.ContainerNameForAssemblies;
        }

        protected override void InitializeFrom(BindingElement bindingElement)
        {
            base.InitializeFrom(bindingElement);
            WorkflowTransportBindingElement binding = (WorkflowTransportBindingElement)bindingElement;
            RepositorySettingName = binding.RepositorySettingName;
            TrackingProfileName = binding.TrackingProfileName;
            ContainerNameForAssemblies = binding.ContainerNameForAssemblies;
        }
        [ConfigurationProperty("repositorySettingName")]
        public string RepositorySettingName
        {
            get { return (string)this["repositorySettingName"]; }
            set { this["repositorySettingName"] = value; }
        }
        [ConfigurationProperty("containerNameForAssemblies")]
        public string ContainerNameForAssemblies
        {
            get { return (string)this["containerNameForAssemblies"]; }
            set { this["containerNameForAssemblies"] = value; }
        }

        [ConfigurationProperty("trackingProfileName")]
        public string TrackingProfileName
        {
            get { return (string)this["trackingProfileName"]; }
            set { this["trackingProfileName"] = value; }
        }

        /// <summary>
        /// Declares the three attributes on top of the base properties; only repositorySettingName
        /// is marked IsRequired, so configuration that omits it fails validation.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                ConfigurationPropertyCollection properties = base.Properties;
                properties.Add(
                    new ConfigurationProperty("repositorySettingName", typeof(string), null, null, null, ConfigurationPropertyOptions.IsRequired));
                properties.Add(
                    new ConfigurationProperty("trackingProfileName", typeof(string), null, null, null, ConfigurationPropertyOptions.None));
                properties.Add(
                    new ConfigurationProperty("containerNameForAssemblies", typeof(string), null, null, null, ConfigurationPropertyOptions.None));
                return properties;
            }
        }

    }

    /// <summary>
    /// Affects only the service side: the client and parameter hooks are empty, and
    /// ApplyDispatchBehavior registers this same instance as an inspector, so one instance serves
    /// all requests on the endpoint.
    /// </summary>
    public class HttpHeadersEndpointBehavior : IEndpointBehavior, IDispatchMessageInspector
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);            
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>
        /// When the incoming message has no HTTP request property, an empty one is added to the
        /// outgoing properties, not the incoming ones; it returns null, so no correlation state
        /// reaches BeforeSendReply.
        /// </summary>
        public object AfterReceiveRequest(
            ref System.ServiceModel.Channels.Message request, 
            System.ServiceModel.IClientChannel channel,
            System.ServiceModel.InstanceContext instanceContext)
        {
            object httpRequestMessageObject;

            if (!OperationContext.Current.IncomingMessageProperties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestMessageObject))
            {
                httpRequestMessageObject = new HttpRequestMessageProperty();
                OperationContext.Current.OutgoingMessageProperties.Add(HttpRequestMessageProperty.Name, httpRequestMessageObject);
            }

            return null;
        }

        /// <summary>
        /// Reuses the outgoing HTTP response property or creates it, then adds the fixed header
        /// shown to every reply.
        /// </summary>
        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            object httpResponseMessageObject = null;
            if (!OperationContext.Current.OutgoingMessageProperties.TryGetValue(HttpResponseMessageProperty.Name, out httpResponseMessageObject))
            {
                 httpResponseMessageObject = new HttpResponseMessageProperty();
                OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, httpResponseMessageObject);
            }

            var httpResponseMessage = (HttpResponseMessageProperty)httpResponseMessageObject;
            httpResponseMessage.Headers.Add("abcd", "12121212121");
        }
    }

    /// <summary>
    /// Lets configuration attach HttpHeadersEndpointBehavior; it takes no attributes, since
    /// Properties returns an empty collection.
    /// </summary>
    public class HttpHeadersEndpointBehaviorExtension : BehaviorExtensionElement
    {
        public const string ExtensionName = "httpHeadersMover";

        protected override object CreateBehavior()
        {
            return new HttpHeadersEndpointBehavior();
        }

        public override Type BehaviorType
        {
            get
            {
                return typeof(HttpHeadersEndpointBehavior);
            }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return new ConfigurationPropertyCollection();
            }
        }
    }
}
