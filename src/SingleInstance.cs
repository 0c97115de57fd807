using System;
using System.IO.Pipes;
using System.Threading;

namespace Launcher;

/// <summary>
/// One launcher at a time: the first start holds a named mutex and listens on a pipe of the same
/// name; a later start tells it through the pipe and gives up.
/// </summary>
internal static class SingleInstance
{
    private static Mutex mutex;

    /// <summary>Raised on a background thread when a second start asked to be shown.</summary>
    public static event Action Activated;

    /// <returns>false when another launcher runs; it has been told to come forward.</returns>
    public static bool Start(string name)
    {
        mutex = new Mutex(false, name);
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
                client.Connect(3000);
            }
            catch (Exception e)
            {
                Log.Write("SingleInstance: " + e.Message);
            }
            return false;
        }
        new Thread(() => Listen(name)) { IsBackground = true, Name = "SingleInstance" }.Start();
        return true;
    }

    private static void Listen(string name)
    {
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(name, PipeDirection.In);
                server.WaitForConnection();
                Log.Write("Second start: activating");
                Activated?.Invoke();
            }
            catch (Exception e)
            {
                Log.Write("SingleInstance: " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }
}
