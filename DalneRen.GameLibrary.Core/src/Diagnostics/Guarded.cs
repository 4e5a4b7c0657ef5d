namespace DalneRen.GameLibrary.Core.Diagnostics;

/// <summary>
/// Fault-boundary and cleanup helpers. Swallowing an exception is a decision,
/// not an accident: every use logs the failure.
/// </summary>
public static class Guarded
{
    /// <summary>
    /// Runs an isolated operation whose failure must not crash the host. Returns
    /// <c>false</c> and invokes <paramref name="onFault"/> when it throws. Use at
    /// fault boundaries only — never to paper over stateful code mid-flight.
    /// </summary>
    public static bool Run(ILogger logger, string category, string context, Action action, Action<Exception>? onFault = null)
    {
        // The null checks sit outside the try, so a misuse throws to the caller rather than being
        // logged as a guarded fault.
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(action);

        try
        {
            action();
            return true;
        }
        catch (Exception exception)
        {
            ReportFault(logger, category, context, exception, onFault);
            return false;
        }
    }

    /// <summary>
    /// Function form of <see cref="Run"/> returning a fallback on failure.
    /// </summary>
    public static T Run<T>(ILogger logger, string category, string context, Func<T> func, T fallback, Action<Exception>? onFault = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(func);

        try
        {
            return func();
        }
        catch (Exception exception)
        {
            ReportFault(logger, category, context, exception, onFault);
            // Whatever func did before throwing stays done. Only the return value falls back.
            return fallback;
        }
    }

    /// <summary>
    /// Teardown-only swallow: logs at Warning, never invokes a recovery callback
    /// and never rethrows. Apply ONLY inside <c>finally</c> blocks or shutdown.
    /// </summary>
    public static void Cleanup(ILogger logger, string category, string context, Action action)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(action);

        try
        {
            action();
        }
        catch (Exception exception)
        {
            logger.Warning(category, "cleanup failed: " + context + ": " + Hresult.Describe(exception));
        }
    }

    /// <summary>
    /// Failure domain for <see cref="Scope"/>: one per subsystem so log lines
    /// stay attributable.
    /// </summary>
    public static Scope For(ILogger logger, string category) => new(logger, category);

    /// <summary>
    /// Logging and the handler each get their own try. A throwing logger still lets onFault run,
    /// and neither failure can escape Run.
    /// </summary>
    private static void ReportFault(ILogger logger, string category, string context, Exception exception, Action<Exception>? onFault)
    {
        try
        {
            logger.Error(category, "guarded fault: " + context + ": " + Hresult.Describe(exception), exception);
        }
        catch
        {
            // The logger itself must never convert a contained fault into a crash.
        }

        // Without a handler, the fault is only logged.
        if (onFault is null)
        {
            return;
        }

        try
        {
            onFault(exception);
        }
        catch (Exception secondary)
        {
            // The handler's exception is logged as text only, without the exception object, and
            // then dropped.
            try
            {
                logger.Error(category, "fault handler ALSO threw for " + context + ": " + Hresult.Describe(secondary));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A logger + category bound once so call sites read
    /// <c>faults.Run("preview:start", () => ...)</c>.
    /// </summary>
    public readonly record struct Scope(ILogger Logger, string Category)
    {
        /// <summary>
        /// A default Scope has a null Logger, so every call through it throws
        /// ArgumentNullException.
        /// </summary>
        public bool Run(string context, Action action, Action<Exception>? onFault = null)
            => Guarded.Run(Logger, Category, context, action, onFault);

        public T Run<T>(string context, Func<T> func, T fallback, Action<Exception>? onFault = null)
            => Guarded.Run(Logger, Category, context, func, fallback, onFault);

        public void Cleanup(string context, Action action)
            => Guarded.Cleanup(Logger, Category, context, action);
    }
}
