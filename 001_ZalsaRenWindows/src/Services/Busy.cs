/*
 * Static access point to a busy indicator registered through Use. Until one is registered, Begin
 * and Suspend return a shared do-nothing scope, so callers can always dispose the result.
 */
using System;
using System.Threading;

namespace ZalsaRen.Windows.Services
{
    /// <summary>Static entry point used by services and view-models.</summary>
    public static class Busy
    {
        private static IBusyService? _service;

        /// <summary>
        /// Replaces any earlier service, and passing null brings back the do-nothing behaviour.
        /// </summary>
        public static void Use(IBusyService service) => _service = service;

        public static IBusyScope Begin(string? message = null, bool cancellable = false)
            => _service?.Begin(message ?? string.Empty, cancellable) ?? NullScope.Instance;

        public static IDisposable Suspend()
            => _service?.Suspend() ?? NullScope.Instance;

        private sealed class NullScope : IBusyScope
        {
            public static readonly NullScope Instance = new();
            public CancellationToken Token => CancellationToken.None;
            public void Report(double percent, string? message = null) { }
            public void Describe(string message) { }
            public void Dispose() { }
        }
    }
}
