using System;
using System.Threading;

namespace DispenseWindowsService
{
    /// <summary>
    /// Runs the service in a console until Ctrl+C or Enter.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var service = new ObvoVo();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            service.OnStart();
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            service.OnStop();
        }
    }
}
