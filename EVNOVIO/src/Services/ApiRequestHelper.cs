/*
 * Sends an HTTP request through an HttpClient and, when the reply is 401, asks AuthService to
 * refresh authentication once and resends. Because each attempt's request is disposed in the
 * finally block, the caller supplies a factory that builds a fresh HttpRequestMessage for every
 * attempt. Each attempt gets a DiagnosticTrace stored in the request properties and logged at
 * start, and again on error, cancellation or reply. Server API calls also get a client request id
 * header. The caller owns the returned response, which can still be a 401 when the refresh fails
 * or the retry is rejected again.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;

namespace EVNOVIO.Services {
    public static class ApiRequestHelper {
        /// <summary>
        /// Overload for synchronous factories; it wraps each built request in a completed task and
        /// hands off to the async version.
        /// </summary>
        public static Task<HttpResponseMessage> SendWithAuthRetryAsync(
            this HttpClient client,
            Func<HttpRequestMessage> requestFactory,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            CancellationToken cancellationToken = default,
            Action onUnauthorized = null) {
            return SendWithAuthRetryAsync(
                client,
                () => Task.FromResult(requestFactory()),
                completionOption,
                cancellationToken,
                onUnauthorized);
        }

        public static async Task<HttpResponseMessage> SendWithAuthRetryAsync(
            this HttpClient client,
            Func<Task<HttpRequestMessage>> requestFactory,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            CancellationToken cancellationToken = default,
            Action onUnauthorized = null) {
            // One operation id spans both attempts so the log ties a retry to its first try; a
            // request may carry its own id under "lorlevel.operation-id", which wins if the policy
            // accepts it.
            string operationId = Guid.NewGuid().ToString("D");
            // At most two passes: the second happens only when the first got 401 and the refresh
            // succeeded.
            for (int attempt = 0; attempt < 2; attempt++) {
                // The factory is called again on the retry because the first request has already
                // been disposed.
                HttpRequestMessage request = await requestFactory();
                try {
                    object incoming;
                    var trace = new DiagnosticTrace {
                        OperationId = request.Properties.TryGetValue("lorlevel.operation-id", out incoming)
                            ? (DiagnosticPolicy.Id(incoming as string) ?? operationId)
                            : operationId,
                        ClientRequestId = Guid.NewGuid().ToString("D"),
                        Method = DiagnosticPolicy.Label(request.Method.Method),
                        Endpoint = DiagnosticPolicy.Endpoint(request.RequestUri, ServerConfig.GetServerUrl())
                    };
                    request.Properties["lorlevel.diagnostic-trace"] = trace;
                    if (DiagnosticPolicy.IsServerApi(request.RequestUri, ServerConfig.GetServerUrl())) {
                        // Removing before adding leaves exactly one id header, carrying this
                        // attempt's fresh ClientRequestId.
                        request.Headers.Remove("X-LORLEVEL-Client-Request-Id");
                        request.Headers.TryAddWithoutValidation("X-LORLEVEL-Client-Request-Id", trace.ClientRequestId);
                    }
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    DiagnosticLog.Write("http", "started", attempt, 0, 0, trace);
                    HttpResponseMessage response;
                    try {
                        response = await client.SendAsync(request, completionOption, cancellationToken);
                    } catch (Exception ex) {
                        // Cancellation is logged apart from other failures, with the exception's
                        // HResult as the code; the exception is rethrown and the finally still
                        // disposes the request.
                        DiagnosticLog.Write("http", ex is OperationCanceledException ? "cancelled" : "error", attempt, ex.HResult, timer.ElapsedMilliseconds, trace);
                        throw;
                    }
                    // Fills in RequestMessage when the handler left it unset, so callers can
                    // always reach the request from the response.
                    if (response.RequestMessage == null) {
                        response.RequestMessage = request;
                    }
                    // The trace is rebuilt from the response but keeps the operation id chosen
                    // above, so both attempts log under one id.
                    trace = DiagnosticTrace.FromResponse(response, trace.OperationId);
                    // With ResponseHeadersRead the body is not yet read, so the entry is logged as
                    // "headers" rather than "completed".
                    DiagnosticLog.Write("http", completionOption == HttpCompletionOption.ResponseHeadersRead ? "headers" : "completed", attempt, (int)response.StatusCode, timer.ElapsedMilliseconds, trace);

                    if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized) {
                        return response;
                    }

                    // Refresh only after the first attempt; a second 401 goes straight to
                    // onUnauthorized.
                    bool refreshed = attempt == 0 && await AuthService.Instance.TryRefreshAuthenticationAsync();
                    if (refreshed) {
                        // The 401 response is dropped before retrying; only the final response
                        // reaches the caller.
                        response.Dispose();
                        continue;
                    }

                    // The callback runs before the 401 response is returned, so the caller still
                    // receives the status.
                    onUnauthorized?.Invoke();
                    return response;
                } finally {
                    // This runs on every path, so a returned response's RequestMessage refers to a
                    // disposed request.
                    request.Dispose();
                }
            }

            return null;
        }
    }
}
