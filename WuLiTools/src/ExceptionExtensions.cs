using System;
using System.Collections.Generic;

namespace WuLiTools.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and its inner exceptions, outermost first.
        /// </summary>
        public static List<string> GetMessageStack(this Exception exception)
        {
            var messages = new List<string>();

            for (Exception current = exception; current != null; current = current.InnerException)
            {
                messages.Add(current.Message);
            }

            return messages;
        }
    }
}
