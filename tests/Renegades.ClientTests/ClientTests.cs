/*
 * Runs xUnit tests against the stubbed game started once as a client and shared by every test in
 * the "client" collection. Client deletes the BepInEx folder and then starts the host in client
 * mode, so each test run starts without files a previous run left there. One test turns the
 * resident option on, places a guard stone and tries to place a bed ghost by calling the player's
 * private TryPlacePiece through reflection. It expects a refusal before the server answers with
 * bed counts, and a limit refusal after that answer. The other test checks that pings sent on one
 * channel keep a single map pin, update its text and remove it after a wait.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Elralix.Pings;
using UnityEngine;
using Xunit;

namespace Renegades.ClientTests
{
    /// <summary>The stand-in started as a game client: the admin is the local player and the server one peer.</summary>
    public sealed class Client
    {
        public Client()
        {
            // Removing the folder before Start means the plugin begins without config files left
            // by an earlier run.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Host.Start(client: true);
        }
    }

    [CollectionDefinition("client")]
    public sealed class ClientCollection : ICollectionFixture<Client> { }

    [Collection("client")]
    public class ClientTests
    {
        [Fact]
        public void ServerAnswerGivesTheBedCountThatPlacingChecks()
        {
            // The resident feature is off by default in the config, so the test turns it on before
            // placing anything.
            Host.Plugin.Config.Bind("Resident", "Enabled", false).Value = true;
            Host.Line("place guard_stone");
            var me = Player.m_localPlayer;
            var bed = ZNetScene.instance.GetPrefab("Elralix_ResidentBed");
            // With this flag set, the bed's ZNetView skips creating a ZDO in Awake, so the copy
            // behaves as a placement ghost; FinishGhostInit clears the flag so later objects get
            // ZDOs again.
            ZNetView.m_forceDisableInit = true;
            var ghost = Object.Instantiate(bed, me.transform.position + new Vector3(3f, 0f, 3f), Quaternion.identity);
            ZNetView.FinishGhostInit();
            // TryPlacePiece checks the current placement ghost, so the ghost is put into the
            // player's private field before the call.
            typeof(Player).GetField("m_placementGhost", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(me, ghost);
            var place = typeof(Player).GetMethod("TryPlacePiece", BindingFlags.NonPublic | BindingFlags.Instance);

            // The first attempt is refused because the server has not yet sent its answer, and the
            // last message says so.
            Assert.False((bool)place.Invoke(me, new object[] { bed.GetComponent<Piece>() }));
            Assert.StartsWith("Сервер ещё не ответил", me.GetMessages().Last());
            // Stands in for the server's answer by invoking the handler on the server peer's ZRpc
            // with the two bed counts; after it the attempt is still refused, now with the limit
            // message.
            Host.Server.m_rpc.Invoke("elralix.Renegades.ResidentBeds", 6, 6);
            Assert.False((bool)place.Invoke(me, new object[] { bed.GetComponent<Piece>() }));
            Assert.EndsWith("больше нельзя.", me.GetMessages().Last());
        }

        [Fact]
        public void PingIsOneMarkerOnTheMapPerChannelUntilItsTime()
        {
            var at = Player.m_localPlayer.transform.position + new Vector3(30f, 0f, 40f);
            PingSender.SendAll("renegades.tower.1", "Осада башни", at, "{dist}");
            // The offset (30, 0, 40) has an XZ length of sqrt(900 + 1600) = 50, so {dist} becomes
            // 50 m.
            Assert.Equal("Осада башни · 50 м", Minimap.instance.m_pins.Single().m_name);
            Host.Line("wait 3");
            // The same channel id updates the one existing pin's text instead of adding a second
            // pin.
            PingSender.SendAll("renegades.tower.1", "Осада башни", at, "сундук открыт");
            Assert.Equal("Осада башни · сундук открыт", Minimap.instance.m_pins.Single().m_name);
            // After a further wait of 6 (9 since the first ping), the pin's time has run out and
            // it is removed.
            Host.Line("wait 6");
            Assert.Empty(Minimap.instance.m_pins);
        }
    }
}
