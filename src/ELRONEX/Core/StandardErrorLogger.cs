/*
 * Writes each log line to standard error, so that a console's prompt on standard output stays
 * readable.
 */
using System;
using ELRONEX.Core.Interfaces;

namespace ELRONEX.Core
{
    public class StandardErrorLogger : ILogger
    {
        public void Info(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
