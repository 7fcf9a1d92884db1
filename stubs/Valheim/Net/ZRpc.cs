// Stand-in for the game's per-connection remote calls, delivered in-process to the handlers on this object.
using System;
using System.Collections.Generic;

public class ZRpc
{
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = f;
    public void Register<T1>(string name, Action<ZRpc, T1> f) => m_functions[name] = f;
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) => m_functions[name] = f;
    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) => m_functions[name] = f;
    public void Register<T1, T2, T3, T4>(string name, Action<ZRpc, T1, T2, T3, T4> f) => m_functions[name] = f;
    /// <summary>
    /// Invoke runs this object's own handler in this stub, where the game sends the call to the
    /// other end of the connection.
    /// </summary>
    public void Invoke(string method, params object[] parameters) => RpcTable.Deliver(m_functions, method, this, parameters);
}
