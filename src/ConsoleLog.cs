using System;
using LightFTPServerLogInterface;

namespace LightFTPServer
{
    class ConsoleLog : LogOutput
    {
        public ConsoleLog()
        {
            Console.WriteLine("Using Console Logging");
        }
        public void WriteLine(String text)
        {
            Console.WriteLine(text);
        }

        public void Close()
        {
            return;
        }

        /// <summary>
        /// Per-user session output is discarded; only WriteLine reaches the console.
        /// </summary>
        public void WriteLogOutput(string username, string output)
        {
            return;
        }

        public void Flush()
        { }

    }
}
