/*
 * Declares one interface per admin feature for the server-side code that carries out its commands.
 * Most members return a text reply, and calls that act in the world take the issuing admin's id.
 */
using System.Collections.Generic;

namespace Renegades.Core
{
    // What each admin module asks of the running world; the hosts in src/ answer.
    public interface IRenegadeHost
    {
        bool Enabled { get; }
        IReadOnlyList<RenegadeInfo> Renegades();
        /// <summary>
        /// Reports failure through the false result and the reason in error, unlike the other
        /// hosts, whose calls return their reply as text.
        /// </summary>
        bool Spawn(SpawnRequest request, string adminId, out string error);
        int Clear();
        IReadOnlyList<string> Settings();
    }

    public interface ICampHost
    {
        string Status();
        IReadOnlyList<CampInfo> Camps();
        string Start(CampStartRequest request, string adminId);
        string Probe(CampProbeRequest request, string adminId);
        string Stop(string id);
    }

    public interface IOutcastHost
    {
        string Status();
        string Start(int tier, bool mage, string adminId);
        string Probe(CampProbeRequest request, string adminId);
        string Stop();
    }

    public interface IPirateHost
    {
        string Status();
        string Start(PirateStartRequest request, string adminId);
        string Stop();
        string Route(string adminId);
    }

    public interface IMercHost
    {
        string Status();
        string Hire(SquadKind kind, int tier, string adminId);
        string Clear();
    }

    public interface ISmugglerHost
    {
        string Status();
        string Start(bool here, string adminId);
        string Stop();
    }

    public interface ITowerHost
    {
        string Status();
        /// <summary>
        /// The admin id comes before the request here, the reverse of the other Start calls, and
        /// this Stop is the only Stop that takes the admin id.
        /// </summary>
        string Start(string adminId, TowerStartRequest request);
        string Check();
        string Stop(string adminId);
    }

    public interface IResidentHost
    {
        string List();
        string Respawn(string target);
        string Clear(string target);
    }
}
