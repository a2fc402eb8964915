/*
 * Turns exceptions into log text. A single exception gives its message, plus its stack trace when
 * one exists. An AggregateException gives one such block per inner exception, joined by newlines.
 */
using System;
using System.Linq;

namespace Deployment.Repository.Internal
{
    internal static class ExceptionExtensions
    {
        public static string CombineMessageAndStackTrace(this Exception ex)
        {
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                return $"{ex.Message}\nStackTrace:\n{ex.StackTrace}";
            }
            return ex.Message;
        }

        public static string GetDetailedMessage(this Exception ex)
        {
            if (ex is AggregateException ae)
            {
                // Only one level is flattened; a nested AggregateException contributes just its
                // own message and stack trace.
                return string.Join("\n", ae.InnerExceptions.Select(innerEx => innerEx.CombineMessageAndStackTrace()));
            }
            return ex.CombineMessageAndStackTrace();
        }
    }
}
