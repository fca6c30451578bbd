// Stand-in for Swan.Logging, which ships with the EmbedIO web server library (not served here): info lines go to the console.
using System;

namespace Swan.Logging
{
    public static class Logger
    {
        public static void Info(this string message)
        {
            Console.WriteLine(message);
        }
    }
}
