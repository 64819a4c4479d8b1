// Hosting of the DataCollector service on Mono's ASP.NET: HttpContext.Current (also in the service's
// constructor) and the session in every WCF operation, and bodiless replies of void operations (see the README).
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Web;
using System.Web.SessionState;

/// <summary>
/// ServiceHostFactory named in DataCollector.svc: every operation runs with the HttpContext of its request.
/// </summary>
public class HttpContextServiceHostFactory : ServiceHostFactory
{
    /// <summary>
    /// Resolves the service type named in the .svc file through the ASP.NET build manager, with the
    /// true argument making an unknown name throw. It then adds the behavior below so that each
    /// instance and each operation runs with its request's HttpContext.
    /// </summary>
    public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
    {
        ServiceHost host = new ServiceHost(System.Web.Compilation.BuildManager.GetType(constructorString, true), baseAddresses);
        host.Description.Behaviors.Add(new HttpContextBehavior());
        return host;
    }

    #region HttpContextBehavior
    /// <summary>
    /// One object serves as service behavior, call context initializer and instance provider for
    /// every endpoint and operation of the host. Its only state is the service type.
    /// </summary>
    private class HttpContextBehavior : IServiceBehavior, ICallContextInitializer, IInstanceProvider
    {
        private Type m_ServiceType;

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // GetInstance needs this stored type, and it is set only when dispatch is applied
            // while the host opens.
            m_ServiceType = serviceDescription.ServiceType;
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    // Making this the instance provider lets GetInstance run BeforeInvoke before
                    // the service constructor, so HttpContext.Current is already set there too.
                    endpointDispatcher.DispatchRuntime.InstanceProvider = this;
                    foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                    {
                        operation.CallContextInitializers.Add(this);
                        // Matches by operation name. If the contract renames an operation, the
                        // lookup returns null and the operation keeps its normal reply. Overloaded
                        // methods of that name make GetMethod throw AmbiguousMatchException.
                        MethodInfo method = serviceDescription.ServiceType.GetMethod(operation.Name);
                        if (method != null && method.ReturnType == typeof(void))
                        {
                            // Added after this behavior's own initializer, so the HttpContext is
                            // set before the body is suppressed.
                            operation.CallContextInitializers.Add(new EmptyReplyInitializer());
                        }
                    }
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            // Sets the context before construction so the constructor can read
            // HttpContext.Current. BeforeInvoke does not use the channel, so passing null is
            // enough.
            BeforeInvoke(instanceContext, null, message);
            return Activator.CreateInstance(m_ServiceType);
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            // Delegates with a null message; BeforeInvoke reads the request from
            // OperationContext.Current, not from the message.
            return GetInstance(instanceContext, null);
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
        }

        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            object requestContext = OperationContext.Current.RequestContext;
            // Uses reflection because the request context's "Context" property may be nonpublic.
            // Its "Source" value is the HttpContext of the request. If either property is absent,
            // GetProperty returns null and the call throws.
            object context = requestContext.GetType().GetProperty("Context", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(requestContext, null);
            HttpContext.Current = (HttpContext)context.GetType().GetProperty("Source").GetValue(context, null);
            return null;
        }

        public void AfterInvoke(object correlationState)
        {
            // Clearing the context after each call keeps a reused thread from carrying one
            // request's HttpContext into the next.
            HttpContext.Current = null;
        }
    }
    #endregion HttpContextBehavior

    #region EmptyReplyInitializer
    /// <summary>
    /// A void operation answers without a body: Mono fails writing an empty one.
    /// </summary>
    private class EmptyReplyInitializer : ICallContextInitializer
    {
        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            // Runs per call, because the outgoing response belongs to the current request; the
            // response then carries no entity body.
            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
            return null;
        }

        public void AfterInvoke(object correlationState)
        {
        }
    }
    #endregion EmptyReplyInitializer
}

/// <summary>
/// Handler factory for *.svc: Mono's own, with handlers that ask for the session.
/// </summary>
public class SessionSvcHandlerFactory : IHttpHandlerFactory
{
    /// <summary>
    /// Creates Mono's internal SvcHttpHandlerFactory by reflection, with true allowing a nonpublic
    /// constructor. Each instance of this class holds its own inner factory.
    /// </summary>
    private IHttpHandlerFactory m_Factory = (IHttpHandlerFactory)Activator.CreateInstance(
        typeof(ServiceHost).Assembly.GetType("System.ServiceModel.Channels.SvcHttpHandlerFactory"), true);

    public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
    {
        // Wrapping each handler makes ASP.NET see IRequiresSessionState and load the session
        // before the WCF handler runs.
        return new SessionHandler(m_Factory.GetHandler(context, requestType, url, pathTranslated));
    }

    public void ReleaseHandler(IHttpHandler handler)
    {
        // The cast expects a handler made by GetHandler above. The inner handler is then returned
        // to the factory that created it.
        m_Factory.ReleaseHandler(((SessionHandler)handler).m_Handler);
    }

    #region SessionHandler
    private class SessionHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Public so that the outer factory can unwrap it on release.
        /// </summary>
        public IHttpHandler m_Handler;

        public SessionHandler(IHttpHandler handler)
        {
            m_Handler = handler;
        }

        public bool IsReusable
        {
            // Each wrapper belongs to one request's inner handler, so it is not reused.
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            m_Handler.ProcessRequest(context);
        }
    }
    #endregion SessionHandler
}
