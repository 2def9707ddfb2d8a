/*
 * Prints each environment that E10Environments.All yields, then every public property of
 * E10Environment except WebConfigFile, read by reflection and with list values joined by
 * semicolons. Exceptions the library handles itself are echoed through the ExceptionHandled
 * subscription. A getter that throws is printed as an error line and does not end the run.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Brironix.BraraLia.EnvironmentDetection;

namespace Example
{
    /// <summary>Prints every environment of this machine with all its properties.</summary>
    static class Program
    {
        static void Main()
        {
            EnvironmentDetectionEvents.ExceptionHandled += exception => Console.WriteLine($"  handled: {exception.GetType().Name}: {exception.Message}");
            foreach (var environment in E10Environments.All)
            {
                Console.WriteLine($"Environment {environment.Name}");
                foreach (var property in typeof(E10Environment).GetProperties().Where(property => property.Name != nameof(E10Environment.WebConfigFile)))
                {
                    string text;
                    try
                    {
                        var value = property.GetValue(environment);
                        text = value is IList list ? string.Join("; ", list.Cast<object>()) : $"{value}";
                    }
                    catch (TargetInvocationException exception)
                    {
                        // GetValue wraps an exception thrown inside a getter, so the inner
                        // exception carries the real message.
                        text = $"error: {exception.InnerException.Message}";
                    }
                    Console.WriteLine($"  {property.Name}: {text}");
                }
            }
        }
    }
}
