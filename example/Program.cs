/*
 * Hosts a WCF service over basic HTTP whose one operation lets ContextWriter write session context
 * to a SQL connection, reads it back with SELECT CONTEXT_INFO() and returns the hex value with the
 * connection's final state. CallerClaimsPolicy turns the command-line arguments into claims.
 * CallerClaimsBehavior, added before the host opens, puts that single policy on the security
 * property of each incoming request, so the operation runs with those claims. Run opens the host,
 * calls the operation once through a client channel and closes the host; Main turns the outcome
 * into console output and an exit code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.SqlClient;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using MinoTia.Security.Authorization.ContextWriter;

namespace Example
{
    [ServiceContract]
    public interface IContextService
    {
        [OperationContract]
        string WriteAndReadContext();
    }

    // The host's part: the operation leaves opening the connection to the library.
    public class ContextService : IContextService
    {
        public string WriteAndReadContext()
        {
            // The connection is not opened here, so the query below can only run if WriteContext
            // has opened it.
            SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Database"].ConnectionString);
            ContextWriter.WriteContext(connection);
            object context;
            using (SqlCommand command = new SqlCommand("SELECT CONTEXT_INFO()", connection))
                context = command.ExecuteScalar();
            // This runs only after the value has been read, so the returned state shows what
            // ClearContext left the connection in.
            ContextWriter.ClearContext(connection);
            // A byte array becomes 0x plus uppercase hex pairs with the dashes removed, so bytes
            // 00 0A give 0x000A; any other result, such as DBNull, gives NULL.
            string hex = context is byte[] bytes ? "0x" + BitConverter.ToString(bytes).Replace("-", "") : "NULL";
            return hex + " " + connection.State;
        }
    }

    // The caller's claims: CurrentDomain and SuperUser (each left out when empty), then one PKs claim an argument.
    public class CallerClaimsPolicy : IAuthorizationPolicy
    {
        const string Prefix = "urn:minotia:security:authorization/";
        readonly List<Claim> claims = new List<Claim>();

        public CallerClaimsPolicy(string[] args)
        {
            string[] types = { "CurrentDomain", "SuperUser" };
            // Only the first two arguments are skipped when empty; from the third on, each
            // argument becomes a PKs claim even when empty. For the arguments acme, empty, 10, the
            // claims are CurrentDomain acme and PKs 10.
            for (int i = 0; i < args.Length; ++i)
                if (i >= 2 || args[i] != "")
                    claims.Add(new Claim(Prefix + (i < 2 ? types[i] : "PKs"), args[i], Rights.PossessProperty));
        }

        /// <summary>
        /// Each policy instance gets a new GUID, and the single instance built in Run serves every
        /// request.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();

        public ClaimSet Issuer => ClaimSet.System;

        /// <summary>
        /// Adds the claims as one claim set issued by this policy and returns true, so one pass
        /// finishes the evaluation.
        /// </summary>
        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            evaluationContext.AddClaimSet(this, new DefaultClaimSet(claims));
            return true;
        }
    }

    // Mono's WCF does not apply the authorization policies itself, so each request gets them here.
    public class CallerClaimsBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        readonly IAuthorizationPolicy policy;

        public CallerClaimsBehavior(IAuthorizationPolicy policy)
        {
            this.policy = policy;
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Registers this object as an inspector on each endpoint of each channel dispatcher,
            // so AfterReceiveRequest runs for every incoming message.
            foreach (ChannelDispatcher channel in serviceHostBase.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            List<IAuthorizationPolicy> policies = new List<IAuthorizationPolicy> { policy };
            // Replaces any security property on the message, so the operation's security context
            // holds only this policy; the null return is the correlation state, which
            // BeforeSendReply ignores.
            request.Properties.Security = new SecurityMessageProperty { ServiceSecurityContext = new ServiceSecurityContext(policies.AsReadOnly()) };
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState) { }
    }

    public static class Program
    {
        // Hosts the service at the configured address and calls its operation once as the given caller.
        public static string Run(string[] args)
        {
            Uri address = new Uri(ConfigurationManager.AppSettings["ServiceAddress"]);
            ServiceHost host = new ServiceHost(typeof(ContextService), address);
            // The empty relative address puts the endpoint at the base address the client calls.
            host.AddServiceEndpoint(typeof(IContextService), new BasicHttpBinding(), "");
            // This is added before Open because service behaviors are applied when the host opens.
            host.Description.Behaviors.Add(new CallerClaimsBehavior(new CallerClaimsPolicy(args)));
            host.Open();
            try
            {
                // A fault or communication error from the call propagates after the finally block
                // has closed the host.
                return new ChannelFactory<IContextService>(new BasicHttpBinding(), new EndpointAddress(address)).CreateChannel().WriteAndReadContext();
            }
            finally
            {
                host.Close();
            }
        }

        static int Main(string[] args)
        {
            try
            {
                Console.WriteLine(Run(args));
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, including a fault from the service, prints its message and gives
                // exit code 1.
                Console.Error.WriteLine("Failed: " + e.Message);
                return 1;
            }
        }
    }
}
