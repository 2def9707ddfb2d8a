/*
 * Lets callers observe exceptions that detection code caught and turned into null results.
 */
using System;

namespace Brironix.BraraLia.EnvironmentDetection
{
    public static class EnvironmentDetectionEvents
    {
        public static event Action<Exception> ExceptionHandled = _ => { };

        internal static void RaiseExceptionHandledEvent(Exception exception) => ExceptionHandled(exception);
    }
}
