using System;
using System.Diagnostics;
using System.Threading;

namespace VPNTray.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the timeout passes; returns whether it held.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(50);
                if (condition())
                    return true;
            }
            return false;
        }
    }
}
