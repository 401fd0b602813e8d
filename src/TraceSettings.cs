/*
 * Trace switch whose warning level enables logging of async callback exceptions.
 */
using System.Diagnostics;

internal static class TraceSettings
{
    internal static readonly TraceSwitch LogSwitch = new TraceSwitch("AsyncResultTrace",
        "Tracing for AsyncResult");
}
