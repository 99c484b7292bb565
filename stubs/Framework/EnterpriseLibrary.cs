// Stand-in for Enterprise Library's exception handling and logging blocks: ExceptionPolicy writes the
// exception to the trace and tells the caller whether to rethrow ("Log Only Policy" swallows it,
// every other policy rethrows); Tracer writes a category's start and elapsed time to the trace.
using System;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    public static class ExceptionPolicy
    {
        public static bool HandleException(Exception exceptionToHandle, string policyName)
        {
            Trace.TraceError("{0}: {1}", policyName, exceptionToHandle);
            return policyName != "Log Only Policy";
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class Tracer : IDisposable
    {
        private readonly string category;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public Tracer(string operation)
        {
            category = operation;
            Trace.WriteLine("Start trace", category);
        }

        public void Dispose()
        {
            Trace.WriteLine(string.Format("End trace: {0} ms", stopwatch.ElapsedMilliseconds), category);
        }
    }
}
