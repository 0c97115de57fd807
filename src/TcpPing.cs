using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

public class TcpPingReply
{
  public bool Success { get; set; }
  public long RoundtripTime { get; set; }
  public Exception? Error { get; set; }
}

// measures how long a TCP connect to a host and port takes
public static class TcpPing
{
  // an address literal is used as it is, otherwise the first IPv4 address wins
  public static async Task<IPAddress?> ResolveAsync(string host)
  {
    if (IPAddress.TryParse(host, out var literal))
    {
      return literal;
    }

    var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
    foreach (var candidate in addresses)
    {
      if (candidate.AddressFamily == AddressFamily.InterNetwork)
      {
        return candidate;
      }
    }

    // with no IPv4 address the first address of any family is taken; an empty result gives null,
    // which SendAsync turns into a HostNotFound reply
    return addresses.Length != 0 ? addresses[0] : null;
  }

  public static async Task<TcpPingReply> SendAsync(string host, int port, int timeoutMs, CancellationToken ct)
  {
    IPAddress? address;
    try
    {
      address = await ResolveAsync(host).ConfigureAwait(false);
    }
    catch (Exception error)
    {
      return new TcpPingReply { Success = false, Error = error };
    }

    if (address == null)
    {
      return new TcpPingReply { Success = false, Error = new SocketException((int)SocketError.HostNotFound) };
    }

    return await SendAsync(address, port, timeoutMs, ct).ConfigureAwait(false);
  }

  public static Task<TcpPingReply> SendAsync(IPAddress address, int port, int timeoutMs, CancellationToken ct)
  {
    Probe probe;
    try
    {
      probe = new Probe(address, port);
    }
    catch (Exception error)
    {
      return Task.FromResult(new TcpPingReply { Success = false, Error = error });
    }

    return probe.Start(timeoutMs, ct);
  }

  // one connect attempt; the first of completion, timeout or cancellation gives the reply
  private sealed class Probe
  {
    private readonly Socket socket;
    private readonly SocketAsyncEventArgs args;
    private CancellationToken token;
    private Timer? timeoutTimer;
    private CancellationTokenRegistration cancelRegistration;
    private int finished;
    private readonly object sync = new();
    private readonly Stopwatch sw = new();
    private readonly TaskCompletionSource<TcpPingReply> tcs =
      new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Probe(IPAddress address, int port)
    {
      socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      args = new SocketAsyncEventArgs { RemoteEndPoint = new IPEndPoint(address, port) };
      args.Completed += OnCompleted;
    }

    public Task<TcpPingReply> Start(int timeoutMs, CancellationToken ct)
    {
      token = ct;
      if (ct.IsCancellationRequested)
      {
        Finish(new TcpPingReply { Success = false, Error = new OperationCanceledException(ct) });
        Cleanup();
        return tcs.Task;
      }

      try
      {
        sw.Start();
        if (!socket.ConnectAsync(args))
        {
          // completed synchronously, Completed is not raised
          OnCompleted(socket, args);
          return tcs.Task;
        }
      }
      catch (Exception error)
      {
        Finish(new TcpPingReply { Success = false, Error = error });
        Cleanup();
        return tcs.Task;
      }

      // The timer and cancel registration are armed only if the probe has not already finished,
      // and under the same lock that Cleanup takes. A connect completing on another thread either
      // makes this block skip arming, or has Cleanup wait for the lock and then dispose what was
      // armed.
      lock (sync)
      {
        if (finished == 0)
        {
          // one-shot; e.g. with timeoutMs 1000 and a connect that succeeds after 35 ms, the reply
          // has Success true and RoundtripTime 35, and Cleanup disposes the timer before it fires
          timeoutTimer = new Timer(OnTimeout, null, timeoutMs, Timeout.Infinite);
          if (ct.CanBeCanceled)
          {
            cancelRegistration = ct.Register(OnCancelled);
          }
        }
      }

      return tcs.Task;
    }

    private void OnCompleted(object? sender, SocketAsyncEventArgs e)
    {
      sw.Stop();
      var reply = new TcpPingReply();
      if (e.SocketError == SocketError.Success)
      {
        reply.Success = true;
        reply.RoundtripTime = sw.ElapsedMilliseconds;
      }
      else
      {
        reply.Success = false;
        reply.Error = new SocketException((int)e.SocketError);
      }

      Finish(reply);
      Cleanup();
    }

    private void OnTimeout(object? state) => Abort(new TimeoutException());

    private void OnCancelled() => Abort(new OperationCanceledException(token));

    private void Abort(Exception reason)
    {
      // only the caller that set the result cancels the connect; the aborted connect then raises
      // Completed, whose Finish loses and whose Cleanup closes the socket
      if (Finish(new TcpPingReply { Success = false, Error = reason }))
      {
        try
        {
          Socket.CancelConnectAsync(args);
        }
        catch
        {
        }
      }
    }

    private bool Finish(TcpPingReply reply)
    {
      // the first of completion, timeout and cancellation flips finished to 1 and sets the result;
      // every later caller gets false and changes nothing
      if (Interlocked.Exchange(ref finished, 1) != 0)
      {
        return false;
      }

      tcs.TrySetResult(reply);
      return true;
    }

    private void Cleanup()
    {
      lock (sync)
      {
        if (timeoutTimer != null)
        {
          timeoutTimer.Dispose();
          timeoutTimer = null;
        }

        // also runs when nothing was registered, since disposing a default registration does
        // nothing
        cancelRegistration.Dispose();
        cancelRegistration = default;
      }

      try
      {
        socket.Close();
      }
      catch
      {
      }

      try
      {
        args.Dispose();
      }
      catch
      {
      }
    }
  }
}
