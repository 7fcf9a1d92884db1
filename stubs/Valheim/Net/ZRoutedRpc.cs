// Stand-in for the game's routed remote calls, delivered in-process to the registered handler.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public long m_id;
    public long m_serverPeerID;
    public long SenderID;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        m_serverPeerID = id;
        SenderID = id;
        instance = this;
    }

    public long GetServerPeerID() => m_serverPeerID;

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T1>(string name, Action<long, T1> f) => m_functions[name] = f;
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_functions[name] = f;
    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) => m_functions[name] = f;
    public void Register<T1, T2, T3, T4, T5>(string name, Action<long, T1, T2, T3, T4, T5> f) => m_functions[name] = f;
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(Everybody, method, parameters);

    /// <summary>
    /// targetPeerID is ignored: the handler registered on this object runs at once with SenderID as
    /// sender; the game routes the call through the server to the target peer or to everyone.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        RpcTable.Deliver(m_functions, method, SenderID, parameters);
    }
}
