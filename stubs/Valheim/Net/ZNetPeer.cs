// Stand-in for the game's connected peer and its socket.
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public ISocket m_socket;
    public ZRpc m_rpc = new ZRpc();
    public bool m_server;

    public Vector3 GetRefPos() => m_refPos;
    public bool IsReady() => true;
}
