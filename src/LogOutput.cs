/*
 * Defines the calls the server uses to write, flush and close log output.
 */
using System;

namespace LightFTPServerLogInterface
{
    public interface LogOutput
    {
        void WriteLine(String text);
        void WriteLogOutput(string username, string output);
        void Flush();
        void Close();
    }
}
