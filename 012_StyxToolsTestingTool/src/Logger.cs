/*
 * Sends test progress text to the console through the ILogger interface that the runners take:
 * Write keeps the output on the current line and WriteLine ends it.
 */
using System;

namespace Styx.Tools.TestingTool
{
    interface ILogger
    {
        void Write(string text);
        void WriteLine(string text);
    }

    class Logger : ILogger
    {
        #region ILogger Members

        public void Write(string text)
        {
            Console.Write(text);
        }

        public void WriteLine(string text)
        {
            Console.WriteLine(text);
        }

        #endregion
    }
}
