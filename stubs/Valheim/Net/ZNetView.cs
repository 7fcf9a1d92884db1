// Stand-in for the game's network view: links a GameObject to its ZDO and carries its remote calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    internal static ZDO s_initZDO;

    private void Awake()
    {
        m_functions = new Dictionary<string, Delegate>();
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo != null) { ZNetScene.instance?.AddInstance(m_zdo, this); return; }
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        string prefab = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.Type = m_type;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public static void FinishGhostInit() => m_forceDisableInit = false;

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T1>(string name, Action<long, T1> f) => m_functions[name] = f;
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_functions[name] = f;
    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) => m_functions[name] = f;
    public void Register<T1, T2, T3, T4, T5>(string name, Action<long, T1, T2, T3, T4, T5> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>
    /// targetID is ignored: the handler registered on this same view runs at once, in-process, with
    /// this session as sender; the game sends the call over the network to the target peer or to
    /// everyone.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        RpcTable.Deliver(m_functions, method, ZDOMan.GetSessionID(), parameters);
    }
}

// The game's transform sync: the owner writes where its object is into the ZDO.
public class ZSyncTransform : MonoBehaviour
{
    private void LateUpdate()
    {
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        view.GetZDO().SetPosition(transform.position);
        view.GetZDO().SetRotation(transform.rotation);
    }
}
