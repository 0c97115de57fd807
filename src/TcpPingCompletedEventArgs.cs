using System;

/// <summary>
/// 表示 TCP ping 操作的结果。
/// </summary>
public class TcpPingCompletedEventArgs : EventArgs
{
    /// <summary>
    /// 获取操作的结果。
    /// </summary>
    public TcpPingReply Reply { get; }

    /// <summary>
    /// 获取用户提供的状态信息。
    /// </summary>
    public object UserState { get; }

    /// <summary>
    /// 初始化 <see cref="TcpPingCompletedEventArgs"/> 类的新实例。
    /// </summary>
    /// <param name="reply">操作的结果。</param>
    /// <param name="userState">用户提供的状态信息。</param>
    public TcpPingCompletedEventArgs(TcpPingReply reply, object userState)
    {
        // Get-only, so the result is fixed once the event is raised.
        Reply = reply;
        // Returned as given, letting listeners match a completion to its request.
        UserState = userState;
    }
}
