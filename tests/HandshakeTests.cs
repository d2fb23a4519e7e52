/*
 * Exercises the version handshake and the settings that a server pushes to its clients. Hello runs
 * this machine as the server and joins peer 7001. It checks that the only call sent is Version,
 * validates the peer, and returns that call's parameters so a client started later can replay
 * them. Client restarts the world as a client of uid 9000 with its own limit. Captured packets fed
 * into the client's server peer show the server's values taking effect while connected, never
 * reaching the config file, and giving way to the player's own values after disconnect.
 */
using System.IO;
using System.Linq;
using PeldeBex.Core;
using PeldeBex.Skald.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>The optional version handshake, and the settings that the server sets for everyone.</summary>
    public class HandshakeTests : InWorld
    {
        /// <summary>
        /// The uid this machine connects to when it plays the client.
        /// </summary>
        private const long Server = 9000;

        /// <summary>What this server sends a machine that joins: its version and its settings.</summary>
        private object[] Hello(int maxVerseLength, bool skaldOn)
        {
            Plugin.Cfg.MaxVerseLength.Value = maxVerseLength;
            Plugin.Cfg.SkaldOn.Value = skaldOn;
            World.Join(7001, "Orm", Vector3.zero);
            ZRpc rpc = ZNet.instance.GetPeer(7001).m_rpc;
            Assert.Equal(NetTests.Rpc("Version"), rpc.m_sent.Single().m_method);
            NetTests.Validate(7001);
            Assert.True(VersionHandshake.IsValidated(rpc));
            // Disconnecting lets a later Hello join uid 7001 again.
            ZNet.instance.Disconnect(ZNet.instance.GetPeer(7001));
            return rpc.m_sent.Single().m_parameters;
        }

        /// <summary>This machine as a client of that server, with its own settings.</summary>
        private static World Client(int ownMaxVerseLength)
        {
            Plugin.Cfg.MaxVerseLength.Value = ownMaxVerseLength;
            Plugin.Cfg.SkaldOn.Value = true;
            World client = World.Start(false, "Ragnhild");
            client.ConnectServer(Server);
            return client;
        }

        [Fact]
        public void AClientTakesTheServersSettingsWhileConnected()
        {
            object[] strict = Hello(100, true);
            object[] off = Hello(100, false);
            // The server world is ended before a client world starts in its place.
            World.Dispose();
            using (World client = Client(480))
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                Assert.Equal(NetTests.Rpc("Version"), server.m_rpc.m_sent.Single().m_method);
                server.m_rpc.Receive(NetTests.Rpc("Version"), strict);
                Assert.Equal(100, SkaldControl.MaxVerseLength);
                string verse = new string('x', 50);
                // Four lines of 50 total 200, over the server's 100, so Submit refuses locally and
                // sends nothing.
                Assert.Equal("result=TooLong sent=False", SkaldControl.Submit(client.Sign, new[] { verse, verse, verse, verse }));
                Assert.Equal("The verse is longer than this server allows.", SkaldControl.LastMessage);
                // The file still holds the player's own 480, so a server value is applied only in
                // memory.
                Assert.Contains("MaxVerseLength = 480", File.ReadAllText(Plugin.Cfg.MaxVerseLength.ConfigFile.ConfigFilePath));

                server.m_rpc.Receive(NetTests.Rpc("Version"), off);
                Assert.False(SkaldControl.SkaldOn);
                Assert.Equal("result=Off sent=False", SkaldControl.Submit(client.Sign, new[] { "x" }));

                // Once the server is gone, this player's own settings apply again.
                ZNet.instance.Disconnect(server);
                // The wait gives the client time to drop the server's values after the disconnect.
                client.Wait(1.1f);
                Assert.True(SkaldControl.SkaldOn);
                Assert.Equal(480, SkaldControl.MaxVerseLength);
            }
        }

        [Fact]
        public void AnotherVersionJoinsButIsNotValidatedAndItsVersesGetNoAnswer()
        {
            World.Join(7001, "Orm", Sign.transform.position);
            // Logged returns the log text written while the action runs.
            string log = Boot.Logged(() => NetTests.Validate(7001, "0.0.9"));
            Assert.Contains("A peer has PeldeBex Skald 0.0.9, not 0.1.0; it is not validated.", log);
            Assert.False(VersionHandshake.IsValidated(ZNet.instance.GetPeer(7001).m_rpc));
            NetTests.SendWrite(7001, Sign, "from another version");
            // A write from an unvalidated peer gets no answer at all.
            Assert.Null(NetTests.AnswerTo(7001));
        }

        [Fact]
        public void AChangedServerValueReachesTheValidatedClients()
        {
            World.Join(7001, "Orm", Vector3.zero);
            World.Join(7002, "Ulf", Vector3.zero);
            NetTests.Validate(7001);
            World.Wait(1.1f);
            Plugin.Cfg.MaxVerseLength.Value = 120;
            World.Wait(1.1f);
            // Only the validated peer 7001 gets the new value; 7002 has only its Version call.
            Assert.Single(ZNet.instance.GetPeer(7002).m_rpc.m_sent);
            RpcCall sync = ZNet.instance.GetPeer(7001).m_rpc.m_sent.Last();
            Assert.Equal(NetTests.Rpc("Config"), sync.m_method);

            World.Dispose();
            using (Client(480))
            {
                // Replaying the captured Config call into a fresh client applies its 120 there.
                ZNet.instance.GetServerPeer().m_rpc.Receive(sync.m_method, sync.m_parameters);
                Assert.Equal(120, SkaldControl.MaxVerseLength);
            }
        }
    }
}
