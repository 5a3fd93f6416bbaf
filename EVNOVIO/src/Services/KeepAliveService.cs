/*
 * Keeps at most one ExtendedExecutionSession alive so the app can keep running in the background.
 * Start fires a request and does not wait, while EnsureActiveAsync waits for it and reports
 * whether a session is now held. _sessionLock lets only one request run at a time, and _stateLock
 * guards the shared session, stop flag and last revocation time. When the system revokes a
 * session, it is cleared and another request is scheduled 30 seconds later. Stop is final, because
 * nothing resets _stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.ExtendedExecution;

namespace EVNOVIO.Services {
    public static class KeepAliveService {
        private static ExtendedExecutionSession _session;
        private static volatile bool _stopped;
        private static DateTime _lastRevokedUtc = DateTime.MinValue;
        private static readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1, 1);
        private static readonly object _stateLock = new object();

        /// <summary>
        /// Shared between the requesting code and the Revoked handler, so a revocation can be
        /// flagged even before the session is stored in _session.
        /// </summary>
        private sealed class RetrySession {
            public int revoked;
            public ExtendedExecutionSession session;
        }

        public static void Stop() {
            ExtendedExecutionSession session;
            // The session is taken out under the lock but disposed outside it.
            lock (_stateLock) {
                _stopped = true;
                session = _session;
                _session = null;
            }

            session?.Dispose();
        }

        public static void Start() {
            if (_stopped) return;
            _ = EnsureSessionAsync();
        }

        public static async Task<bool> EnsureActiveAsync() {
            await EnsureSessionAsync().ConfigureAwait(false);
            return !_stopped && _session != null;
        }

        private static async Task EnsureSessionAsync() {
            await _sessionLock.WaitAsync().ConfigureAwait(false);
            ExtendedExecutionSession candidate = null;
            try {
                var pending = new RetrySession();
                lock (_stateLock) {
                    // Cool-down: after a revocation at time T, any request before T+30 s returns
                    // at once without creating a session.
                    if (_stopped || _session != null || DateTime.UtcNow - _lastRevokedUtc < TimeSpan.FromSeconds(30)) return;
                    pending.session = new ExtendedExecutionSession {
                        Reason = ExtendedExecutionReason.Unspecified,
                        Description = "系统划词与桌面宠物后台服务"
                    };
                }
                // candidate holds a session that has not yet been adopted; the finally block
                // disposes it on every early return or exception.
                candidate = pending.session;
                pending.revoked = 0;
                pending.session.Revoked += (s, e) => {
                    Interlocked.Exchange(ref pending.revoked, 1);
                    lock (_stateLock) {
                        _lastRevokedUtc = DateTime.UtcNow;
                        if (ReferenceEquals(_session, pending.session)) _session = null;
                    }
                    try { pending.session.Dispose(); } catch { }
                    // The 30 s delay matches the cool-down, so the retry's check normally passes.
                    _ = Task.Run(async () => {
                        try {
                            await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                            await EnsureSessionAsync().ConfigureAwait(false);
                        } catch { }
                    });
                };
                var result = await pending.session.RequestExtensionAsync();
                // When the request is denied or the service is stopped, candidate is still set and
                // the finally block disposes the session.
                if (_stopped || result != ExtendedExecutionResult.Allowed) return;
                lock (_stateLock) {
                    // Revocation can fire between the grant and this lock; checking the flag keeps
                    // an already disposed session from being stored.
                    if (_stopped || Volatile.Read(ref pending.revoked) != 0) return;
                    _session = pending.session;
                    // Clearing candidate keeps the finally block from disposing the session now
                    // held in _session.
                    candidate = null;
                }
            } catch {
            } finally {
                if (candidate != null) {
                    try { candidate.Dispose(); } catch { }
                }
                // Released on every path, including exceptions swallowed by the empty catch.
                _sessionLock.Release();
            }
        }
    }
}
