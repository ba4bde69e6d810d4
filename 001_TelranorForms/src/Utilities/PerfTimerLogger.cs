/*
 * Times a block of work. The stopwatch starts on construction and stops on Dispose, so after a
 * using block GetStatus reports the whole span, such as "Load - Elapsed Milliseconds: 125".
 * GetStatus only returns the text, and the caller writes it.
 */
using System;
using System.Diagnostics;

namespace Telranor.Forms.Utilities
{
    public class PerfTimerLogger : IDisposable
    {
        private readonly string _message;
        private readonly Stopwatch _timer;

        public PerfTimerLogger(string message)
        {
            _message = message;
            _timer = new Stopwatch();
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
        }

        public string GetStatus()
        {
            return $"{_message} - Elapsed Milliseconds: {_timer.ElapsedMilliseconds}";
        }
    }
}
