/*
 * Picks the connector type a request should run against by asking each dispatch record's
 * compatibility resolver in catalog order. ProtocolRequest presents the transport request's type,
 * name and faze to the resolvers as connector type, method name and Revize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telvovio.Aib.Server;
using Telvovio.App.Core;
using Telvovio.General;

namespace Telvovio.Aib.Server
{
    internal static class ConnectorsCompatibility
    {
        public static string ResolveVersionType(IAibDispatchCatalog catalog, GAppServerTransportRequestBase request)
        {
            IGAibProtocolRequest resolverRequest = ProtocolRequest.Parse(request as GAibTransportRequest);

            // Select is lazy, so resolvers after the first non-null result are never called; a
            // resolver that throws is logged and aborts the whole search.
            var match = GetCompatibilityResolvers(catalog)
                .Select(resolver =>
                {
                    try
                    {
                        return new { Resolver = resolver, Result = resolver.ResolveVersionType(resolverRequest) };
                    }
                    catch(Exception e)
                    {
                        LOG.Error(e, $"Error in compatibility resolver: {resolver.GetType().Name}");
                        throw;
                    }
                })
                .FirstOrDefault(r => r.Result != null);

            // No resolver returned a result, so the request cannot be dispatched and a plain
            // Exception is thrown after logging.
            if(match == null)
            {
                LOG.Error($"Cannot find any resolver module for: [{request.type}::{request.name}]");
                throw new Exception($"Cannot find any resolver module for: [{request.type}::{request.name}]");
            }

            return match.Result.ResolvedType;
        }

        /// <summary>
        /// Yields one resolver per dispatch record, in the catalog's array order.
        /// </summary>
        public static IEnumerable<IGAibCompatibilityResolver> GetCompatibilityResolvers(IAibDispatchCatalog catalog)
        {
            return catalog.DispatchRecords
                    .Select(dispatchRecord => dispatchRecord.CompatibilityResolver);
        }

        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        /// <summary>
        /// Holds a reference to the request; ConnectorType and MethodName read through to that
        /// stored request.
        /// </summary>
        private sealed class ProtocolRequest : IGAibProtocolRequest
        {
            private GAibTransportRequest Request;

            string IGAibProtocolRequest.ConnectorType => Request.type;

            string IGAibProtocolRequest.MethodName => Request.name;

            public string Revize { get; private set; }

            internal static IGAibProtocolRequest Parse(GAibTransportRequest request)
            {
                return new ProtocolRequest
                {
                    Revize = request.faze,
                    Request = request
                };
            }
        }
    }
}
