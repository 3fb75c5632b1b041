/*
 * Runs one AIB call over the generic method invoker. InvokeMethod deserializes the JSON request,
 * resolves its connector type through the compatibility resolvers and dispatch catalog, binds the
 * call context, and then lets the base invoker run the method. During that run BuildParams turns
 * the first argument into the method's parameter, attaches input streams and hands any secrets to
 * the service, and AfterInvoke picks up the output streams. DeserializeRequest must run before the
 * base call because it sets MetaInfo and binds the module on the shared call context.
 */
using Telvovio.App.Core;
using Telvovio.App.Interface;
using Telvovio.App.Server;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Telvovio.Aib.Server
{
    public sealed class AibMethodInvoker: GAbstractMethodInvoker
    {
        private static string Faze => SystemConfiguration.GetSystemParameter("Faze", "FazeAib");

        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        private static IGSystemConfiguration SystemConfiguration => GComponentCatalog.Mediate<IGSystemConfiguration>();

        private static IGAppMessageStorage AppMessageStorage => GComponentCatalog.Mediate<IGAppMessageStorage>();

        private static IAibDispatchCatalog DispatchCatalog => GComponentCatalog.Mediate<IAibDispatchCatalog>();

        /// <summary>
        /// The post-processor receives the same call context that this invoker binds during
        /// deserialization.
        /// </summary>
        public AibMethodInvoker(IAibCallContext aibCallContext, Func<IAibCallContext, Exception, string> formatAibException, ExtensionAttribute[] invokerParams)
        : base(GAppLogicFactory.CreateAIB(new AibAppLogicPostProcessor(aibCallContext)), invokerParams)
        {
            AibCallContext = aibCallContext;
            FormatAibException = formatAibException;
        }

        protected override string RequestID => AibCallContext.RequestID;

        protected override byte[] SerializeResponse(GAppServerTransportResponse response)
        {
            return Encoding.UTF8.GetBytes(SerializeResponseJSON(response, true));
        }

        private readonly Func<IAibCallContext, Exception, string> FormatAibException;

        private readonly IAibCallContext AibCallContext;

        private string ExtractExceptionText(GAppServerTransportResponse response)
        {
            if(response.exc == null)
            {
                return null;
            }

            return response.exc.Message;
        }

        /// <summary>
        /// Only Protocols.Json is accepted; every failure, including a wrong protocol or an unknown
        /// module, is logged with the request ID and rethrown unchanged.
        /// </summary>
        protected override GAppServerTransportRequestBase DeserializeRequest(InvokeMethodInput input)
        {
            try
            {
                Logger.Trace("DeserializeRequest({protocol})", input.Protocol);

                if(input.Protocol != Protocols.Json)
                {
                    throw new ArgumentException($"Wrong input.Protocol: [{input.Protocol}] expecting: [{Protocols.Json}]", nameof(input));
                }

                GAibTransportRequest request = JsonConvert.DeserializeObject<GAibTransportRequest>(Encoding.UTF8.GetString(input.BinaryRequest));
                // The type is replaced by the resolved version before interface lookup, so
                // ResolveInterfaceType sees the resolved name and not the one the client sent.
                request.type = ConnectorsCompatibility.ResolveVersionType(DispatchCatalog, request);
                MetaInfo = AppLogicFactory.ResolveInterfaceType(request.type);
                AibModuleAttribute aibModuleAttribute = DispatchCatalog.FindModuleIdentifierByType(MetaInfo.InterfaceType) ??
                                                        throw new ArgumentException($"Cannot resolve: {MetaInfo.InterfaceType} + {request.name} to valid AIB module");

                AibCallContext.BindRequest(aibModuleAttribute, request.faze, request.name);

                return request;
            }
            catch(Exception e)
            {
                Logger.Error(e, "[{RequestID}] AIB-client error: failed to deserialize JSON request.", RequestID);
                throw;
            }
        }

        /// <summary>
        /// Exactly one argument is built, whatever inargs holds: the first entry, a JSON string, is
        /// deserialized into the type of the method's first parameter.
        /// </summary>
        protected override object[] BuildParams(GAppServerTransportRequestBase request)
        {
            object[] ps = new object[]
            {
                JsonConvert.DeserializeObject(request.inargs[0] as string, MethodInfo.GetParameters()[0].ParameterType, GAibJsonSettings.AibJsonSettings)
            };

            ps[0].Wrap().Streams = InputStreams;

            CopyCredentials(request);

            return ps;
        }

        /// <summary>
        /// Runs only for services implementing IGConfigurable, and only when a second argument
        /// exists; that argument is a JSON array of base64 strings, each turned into a secret.
        /// Afterwards every inargs entry, the first included, is set to an empty string, and that
        /// emptied request is what RequestAsLog later receives.
        /// </summary>
        private void CopyCredentials(GAppServerTransportRequestBase request)
        {
            if(Service is IGConfigurable configurable && request.inargs.Length > 1)
            {
                ImmutableArray<ISecret> secrets =
                    JsonConvert
                        .DeserializeObject<string[]>(request.inargs[1] as string)
                        .Select(base64 => GAibRequestSecret.Deserialize(base64))
                        .ToImmutableArray();

                configurable.Configure(secrets);

                for(int i = 0; i < request.inargs.Length; ++i)
                {
                    request.inargs[i] = string.Empty;
                }
            }
        }

        protected override object AfterInvoke(object invokeResult)
        {
            OutputStreams = invokeResult.Wrap().Streams;
            return invokeResult;
        }

        /// <summary>
        /// A deserialization failure propagates out of this method, while a failure during
        /// invocation arrives in response.exc and its formatted text is stored in message storage.
        /// The response is serialized twice, once as bytes and once as text.
        /// </summary>
        public override InvokeMethodOutput InvokeMethod(InvokeMethodInput invokeMethodInput)
        {
            GAppServerTransportRequestBase request = DeserializeRequest(invokeMethodInput);
            GAppServerTransportResponse response = base.InvokeMethod(request);

            if(response.exc != null)
            {
                AppMessageStorage.Store(FormatAibException(AibCallContext, response.exc));
            }

            return new InvokeMethodOutput
            {
                BinaryResponse = SerializeResponse(response),
                MethodName = request.name,
                TextRequest = RequestAsLog(request),
                TextResponse = SerializeResponseJSON(response, true),
                ExceptionText = response.exc == null ? null : ExtractExceptionText(response),
            };
        }
    }
}
