/*
 * Wraps HTTP sends with diagnostic logging and correlation ids for both System.Net.Http and
 * Windows.Web.Http. Each send creates a DiagnosticTrace with fresh ids and adds a client request
 * id header when the target is the configured server API. It logs a started entry, then either
 * completion with status and elapsed time, or cancellation or error with the exception's HResult
 * before rethrowing. Server and chat request ids from response headers go into the trace. On the
 * System.Net.Http path the trace rides in the request's properties, so FromResponse can recover it
 * later.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Networking = Windows.Web.Http;

namespace EVNOVIO.Services
{
    public sealed class DiagnosticTrace
    {
        /// <summary>
        /// These hold raw values; Fields passes each through its DiagnosticPolicy filter when
        /// writing them out.
        /// </summary>
        public string OperationId, ClientRequestId, ServerRequestId, ChatRequestId, Model, Method, Endpoint;

        public static DiagnosticTrace FromResponse(HttpResponseMessage response, string operationId = null)
        {
            // Reuses the trace SendAsync attached to the request, so later updates change that
            // same object; otherwise the new trace holds only the operation id.
            var attachedTrace = response?.RequestMessage != null && response.RequestMessage.Properties.TryGetValue("lorlevel.diagnostic-trace", out var value) ? value as DiagnosticTrace : null;
            var trace = attachedTrace ?? new DiagnosticTrace { OperationId = operationId };
            if (response != null)
            {
                // A missing header sets its id to null, overwriting any earlier value; only the
                // first header value is read.
                trace.ServerRequestId = response.Headers.TryGetValues("X-LORLEVEL-Diagnostic-Id", out var values) ? DiagnosticPolicy.Id(values.FirstOrDefault()) : null;
                trace.ChatRequestId = response.Headers.TryGetValues("X-Request-ID", out values) ? DiagnosticPolicy.ChatId(values.FirstOrDefault()) : null;
            }
            return trace;
        }

        /// <summary>
        /// Produces the same keys DiagnosticRecord.Sanitize reads, each one filtered.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Fields() => new Newtonsoft.Json.Linq.JObject
        {
            ["operationId"] = DiagnosticPolicy.Id(OperationId), ["clientRequestId"] = DiagnosticPolicy.Id(ClientRequestId),
            ["serverRequestId"] = DiagnosticPolicy.Id(ServerRequestId), ["chatRequestId"] = DiagnosticPolicy.ChatId(ChatRequestId),
            ["model"] = DiagnosticPolicy.Model(Model), ["method"] = DiagnosticPolicy.Label(Method), ["endpoint"] = DiagnosticPolicy.Label(Endpoint)
        };
    }

    public static class DiagnosticTransport
    {
        /// <summary>
        /// Defaults to ResponseContentRead, so the logged time includes reading the body.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, CancellationToken cancellationToken = default)
            => await SendAsync(client, request, HttpCompletionOption.ResponseContentRead, cancellationToken);

        public static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            var trace = CreateTrace(request.RequestUri, request.Method.Method);
            // Stored before sending, so FromResponse can find the trace through
            // response.RequestMessage.
            request.Properties["lorlevel.diagnostic-trace"] = trace;
            if (DiagnosticPolicy.IsServerApi(request.RequestUri, ServerConfig.GetServerUrl()))
            {
                // Removing the header first keeps a reused or preset request from carrying two
                // client ids.
                request.Headers.Remove("X-LORLEVEL-Client-Request-Id");
                request.Headers.TryAddWithoutValidation("X-LORLEVEL-Client-Request-Id", trace.ClientRequestId);
            }
            var clock = Stopwatch.StartNew();
            DiagnosticLog.Write("http", "started", 0, 0, 0, trace);
            try
            {
                var response = await client.SendAsync(request, completionOption, cancellationToken);
                // If the handler left RequestMessage null, linking the request keeps the attached
                // trace reachable.
                response.RequestMessage ??= request;
                trace = DiagnosticTrace.FromResponse(response, trace.OperationId);
                // With ResponseHeadersRead the body is still unread, so the entry is labelled
                // headers and its time excludes the body.
                DiagnosticLog.Write("http", completionOption == HttpCompletionOption.ResponseHeadersRead ? "headers" : "completed", 0, (int)response.StatusCode, clock.ElapsedMilliseconds, trace);
                return response;
            }
            catch (Exception error) { DiagnosticLog.Write("http", error is OperationCanceledException ? "cancelled" : "error", 0, error.HResult, clock.ElapsedMilliseconds, trace); throw; }
        }

        /// <summary>
        /// This path attaches no trace to the request and takes no cancellation token.
        /// </summary>
        public static async Task<Networking.HttpResponseMessage> SendAsync(Networking.HttpClient client, Networking.HttpRequestMessage request)
        {
            var trace = CreateTrace(request.RequestUri, request.Method.Method);
            if (DiagnosticPolicy.IsServerApi(request.RequestUri, ServerConfig.GetServerUrl()))
            {
                request.Headers.Remove("X-LORLEVEL-Client-Request-Id");
                request.Headers.TryAppendWithoutValidation("X-LORLEVEL-Client-Request-Id", trace.ClientRequestId);
            }
            var clock = Stopwatch.StartNew();
            DiagnosticLog.Write("http", "started", 0, 0, 0, trace);
            try
            {
                var response = await client.SendRequestAsync(request);
                // Unlike FromResponse, a missing header leaves the id as it was.
                if (response.Headers.TryGetValue("X-LORLEVEL-Diagnostic-Id", out var serverId)) trace.ServerRequestId = DiagnosticPolicy.Id(serverId);
                if (response.Headers.TryGetValue("X-Request-ID", out serverId)) trace.ChatRequestId = DiagnosticPolicy.ChatId(serverId);
                DiagnosticLog.Write("http", "completed", 0, (int)response.StatusCode, clock.ElapsedMilliseconds, trace);
                return response;
            }
            catch (Exception error) { DiagnosticLog.Write("http", error is OperationCanceledException ? "cancelled" : "error", 0, error.HResult, clock.ElapsedMilliseconds, trace); throw; }
        }

        /// <summary>
        /// OperationId and ClientRequestId are independent GUIDs in hyphenated D form, 36
        /// characters in 8-4-4-4-12 hex groups.
        /// </summary>
        static DiagnosticTrace CreateTrace(Uri uri, string method)
            => new DiagnosticTrace { OperationId = Guid.NewGuid().ToString("D"), ClientRequestId = Guid.NewGuid().ToString("D"), Method = DiagnosticPolicy.Label(method), Endpoint = DiagnosticPolicy.Endpoint(uri, ServerConfig.GetServerUrl()) };
    }
}
