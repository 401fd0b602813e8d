/*
 * Disposes an arbitrary object if it implements IDisposable; null and non-disposable objects are
 * ignored, and exceptions from Dispose are swallowed.
 */
using System;

internal static class ObjectDisposer
{
    public static void DisposeIfDisposable(object unknownobject)
    {
        if (unknownobject == null)
        {
            return;
        }

        var disposable = unknownobject as IDisposable;
        if (disposable == null)
        {
            return;
        }

        try
        {
            disposable.Dispose();
        }
        catch
        {
        }
    }
}
