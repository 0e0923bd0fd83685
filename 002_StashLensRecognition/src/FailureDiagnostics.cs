/*
 * Writes best-effort diagnostic text files: either a short import-stage marker, or a failure
 * report with entry assembly version, runtime, OS, architecture and exception text. Both writers
 * resolve the full path, create its directory and overwrite any existing file. They swallow write
 * errors only when IsRecoverable accepts them, so fatal runtime errors still propagate.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace StashLens.Recognition;

public static class FailureDiagnostics
{
    public static void TryWriteStage(string path, string stage)
    {
        try
        {
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, $"UTC: {DateTimeOffset.UtcNow:O}\nImage import stage: {stage}\n");
        }
        catch (Exception diagnosticError) when (IsRecoverable(diagnosticError))
        {
            // A diagnostic must never change terminal exit status.
        }
    }

    /// <summary>
    /// The check is recursive over inner and aggregate exceptions. For example, an IOException
    /// whose inner exception is an OutOfMemoryException is not recoverable, so the catch filters
    /// let it escape.
    /// </summary>
    public static bool IsRecoverable(Exception error) =>
        error is not (OutOfMemoryException or StackOverflowException or AccessViolationException)
        && (error is not AggregateException aggregate || aggregate.InnerExceptions.All(IsRecoverable))
        && (error.InnerException is null || IsRecoverable(error.InnerException));

    public static void TryWrite(string path, string operation, Exception error)
    {
        try
        {
            var details = error.ToString();
            const int MaxDetailsLength = 64 * 1024;
            // The report is capped at 65,536 characters of exception text, with a marker appended
            // after the cut.
            if (details.Length > MaxDetailsLength)
                details = details[..MaxDetailsLength] + "\n[truncated]";
            string version = Assembly.GetEntryAssembly()?
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "unknown";
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, $"UTC: {DateTimeOffset.UtcNow:O}\nVersion: {version}\nOperation: {operation}\n" +
                $"Runtime: {RuntimeInformation.FrameworkDescription}\nOS: {RuntimeInformation.OSDescription}\n" +
                $"Process: {RuntimeInformation.ProcessArchitecture}\n\n{details}\n");
        }
        catch (Exception diagnosticError) when (IsRecoverable(diagnosticError))
        {
            // A diagnostic failure must never mask the failure it was diagnosing.
        }
    }
}
