/*
 * Builds verse calls as another machine would send them and feeds them to the routed RPC, then
 * reads back what this machine answered. Validate sends the handshake version. Receive wraps a
 * body with wire version 1 and the sign's ZDO id, and AnswerTo unwraps the last WriteAnswer in the
 * same order. NetTests play the sign's owner and check what it writes and what it refuses.
 * WriterTests play a client of uid 9000 and check that a verse goes to the sign's owner, that a
 * NotOwner answer is followed once, and that the writer writes the verse itself after three
 * seconds without an answer.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>The owner's side of a verse write: what reaches a server from its peers.</summary>
    public class NetTests : InWorld
    {
        internal static string Rpc(string name) { return Plugin.Mod.RpcName(name); }

        /// <summary>The peer's plug-in sends its version in the handshake.</summary>
        internal static void Validate(long uid, string version = null)
        {
            var pkg = new ZPackage();
            // Without an argument the peer sends this plug-in's own version and so passes the
            // handshake.
            pkg.Write(version ?? Plugin.Mod.Version);
            ZNet.instance.GetPeer(uid).m_rpc.Receive(Rpc("Version"), pkg);
        }

        internal static void SendWrite(long from, Sign sign, params string[] lines)
        {
            SendBody(from, sign, VerseWire.EncodeWrite(lines));
        }

        /// <summary>
        /// Every write from these helpers goes out under the method name "Write".
        /// </summary>
        internal static void SendBody(long from, Sign sign, byte[] body) { Receive(from, "Write", sign, body); }

        /// <summary>A verse RPC from another machine: wire version 1, the sign's ZDO id, the body.</summary>
        internal static void Receive(long from, string method, Sign sign, byte[] body)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(sign.m_nview.GetZDO().m_uid);
            pkg.Write(body);
            // The from uid is the sender the owner sees and checks for validation, distance and
            // rate.
            ZRoutedRpc.instance.Receive(from, Rpc(method), pkg);
        }

        /// <summary>The last answer sent to that peer, if any.</summary>
        internal static WriteResult? AnswerTo(long uid)
        {
            // Only calls to this peer under the answer method count, and none at all gives a null
            // result.
            RpcCall call = ZRoutedRpc.instance.m_sent.LastOrDefault(c => c.m_target == uid && c.m_method == Rpc("WriteAnswer"));
            if (call == null) return null;
            // Reads the sent bytes in the order Receive writes them: wire version 1, the ZDO id,
            // then the encoded answer.
            var pkg = new ZPackage(((ZPackage)call.m_parameters[0]).GetArray());
            Assert.Equal(1, pkg.ReadInt());
            pkg.ReadZDOID();
            WriteResult result;
            Assert.True(VerseWire.TryDecodeAnswer(pkg.ReadByteArray(), out result));
            return result;
        }

        [Fact]
        public void AValidatedPeersVerseIsCheckedAndWrittenWithItsPlayerAsAuthor()
        {
            World.Join(7001, "Orm", new Vector3(0f, 0f, 10f));
            Validate(7001);
            // Markup is stripped and the empty trailing line dropped before the verse is stored
            // and shown.
            SendWrite(7001, Sign, "<b>Orm</b> was here", "");
            Assert.Equal(WriteResult.Ok, AnswerTo(7001));
            Assert.Equal(new[] { "Orm was here" }, SkaldControl.VerseOf(Sign));
            Assert.Equal("Orm", SkaldControl.AuthorOf(Sign));
            Assert.Equal(7002, SkaldControl.AuthorIdOf(Sign));
            Assert.Equal("Orm was here", Sign.m_textWidget.text);
        }

        [Fact]
        public void AnUnknownSenderGetsNoAnswer()
        {
            World.Join(7001, "Orm", Sign.transform.position);
            SendWrite(7001, Sign, "not validated");
            SendWrite(7009, Sign, "no peer at all");
            // Neither an unvalidated peer nor an unknown uid gets any call back, and nothing is
            // stored.
            Assert.Empty(ZRoutedRpc.instance.m_sent);
            Assert.Empty(SkaldControl.VerseOf(Sign));
        }

        [Fact]
        public void FourQuickWritesPassThenTheSenderIsBusy()
        {
            World.Join(7001, "Orm", Sign.transform.position);
            Validate(7001);
            for (int i = 0; i < 4; i++)
            {
                SendWrite(7001, Sign, "verse " + i);
                // The first four writes fill the sender's allowance of four at once.
                Assert.Equal(WriteResult.Ok, AnswerTo(7001));
            }
            SendWrite(7001, Sign, "one too many");
            Assert.Equal(WriteResult.Busy, AnswerTo(7001));
            // The refused fifth write leaves the fourth verse in place.
            Assert.Equal(new[] { "verse 3" }, SkaldControl.VerseOf(Sign));
            // After 2.1 s the allowance has refilled by one write, since it refills one write
            // every two seconds.
            World.Wait(2.1f);
            SendWrite(7001, Sign, "later");
            Assert.Equal(WriteResult.Ok, AnswerTo(7001));
        }

        [Fact]
        public void TheOwnerRefusesWhatBreaksItsChecks()
        {
            // Orm at 16 m is refused as not near; Ulf at 14 m passes the distance check.
            World.Join(7001, "Orm", new Vector3(0f, 0f, 16f));
            World.Join(7002, "Ulf", new Vector3(0f, 0f, 14f));
            Validate(7001);
            Validate(7002);
            SendWrite(7001, Sign, "from too far");
            Assert.Equal(WriteResult.NotNear, AnswerTo(7001));
            SendBody(7002, Sign, new byte[] { 1, 1, 9, 0 });
            Assert.Equal(WriteResult.Malformed, AnswerTo(7002));
            // 61 characters is one over the 60 allowed on a line.
            SendWrite(7002, Sign, new string('x', 61));
            Assert.Equal(WriteResult.LineTooLong, AnswerTo(7002));
            World.PlaceWard(Sign.transform.position, 99);
            SendWrite(7002, Sign, "inside a ward");
            Assert.Equal(WriteResult.Ward, AnswerTo(7002));
            // No verse was stored by any of the refused writes.
            Assert.Empty(SkaldControl.VerseOf(Sign));
            Assert.Equal("applied=0 refused=3 lastRefusal=Ward answers=0 lastAnswer=Ok fallback=0 pending=0", SkaldControl.NetState());
        }

        [Fact]
        public void AVerseForASignThatNoLongerSaysTheTagIsRefused()
        {
            World.Join(7001, "Orm", Sign.transform.position);
            Validate(7001);
            // Plain text removes the tag, so the owner refuses a verse for the sign with
            // NotTagged.
            Sign.SetText("Plain sign");
            SendWrite(7001, Sign, "too late");
            Assert.Equal(WriteResult.NotTagged, AnswerTo(7001));
        }
    }

    /// <summary>The writer's side: a client whose verse goes to the sign's owner.</summary>
    public class WriterTests : InWorld
    {
        private const long Server = 9000;

        /// <summary>
        /// Starts the world as a client and connects it to the server uid.
        /// </summary>
        public WriterTests() : base(false) { World.ConnectServer(Server); }

        private ZDO SignZdo { get { return Sign.m_nview.GetZDO(); } }

        /// <summary>
        /// Last throws if no write was sent, which makes a test fail at once.
        /// </summary>
        private RpcCall LastWrite { get { return ZRoutedRpc.instance.m_sent.Last(c => c.m_method == NetTests.Rpc("Write")); } }

        private void Answer(long from, WriteResult result)
        {
            NetTests.Receive(from, "WriteAnswer", Sign, VerseWire.EncodeAnswer(result));
        }

        [Fact]
        public void AVerseGoesToTheSignsOwnerAndItsAnswerIsShown()
        {
            // With owner 0 the write goes to the server uid.
            SignZdo.SetOwner(0);
            Assert.Equal("result=Ok sent=True", SkaldControl.Submit(Sign, new[] { "To the server", "" }));
            Assert.Equal(Server, LastWrite.m_target);
            var pkg = (ZPackage)LastWrite.m_parameters[0];
            Assert.Equal(1, pkg.ReadInt());
            Assert.Equal(SignZdo.m_uid, pkg.ReadZDOID());
            string[] lines;
            Assert.True(VerseWire.TryDecodeWrite(pkg.ReadByteArray(), out lines));
            // The empty trailing line is dropped before the verse goes out.
            Assert.Equal(new[] { "To the server" }, lines);
            // One write waits for its answer until the owner replies.
            Assert.EndsWith("pending=1", SkaldControl.NetState());

            Answer(Server, WriteResult.Ok);
            Assert.Equal("The verse is written.", SkaldControl.LastMessage);
            Assert.Equal("The verse is written.", MessageHud.instance.m_shown.Last());
            Assert.Equal("applied=0 refused=0 lastRefusal=Ok answers=1 lastAnswer=Ok fallback=0 pending=0", SkaldControl.NetState());
        }

        [Fact]
        public void ANotOwnerAnswerIsFollowedOnceToTheNewOwner()
        {
            SignZdo.SetOwner(9001);
            SkaldControl.Submit(Sign, new[] { "Follow the sign" });
            // The owner changes before the first owner's refusal arrives.
            SignZdo.SetOwner(9002);
            Answer(9001, WriteResult.NotOwner);
            // A NotOwner answer resends the write to the sign's new owner without showing a
            // message.
            Assert.Equal(9002, LastWrite.m_target);
            Assert.Equal("", SkaldControl.LastMessage);

            Answer(9002, WriteResult.NotOwner);
            // A second NotOwner is not followed, so only two writes were ever sent.
            Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count);
            Assert.Equal("The sign changed hands. Try again.", SkaldControl.LastMessage);
            Assert.EndsWith("answers=2 lastAnswer=NotOwner fallback=0 pending=0", SkaldControl.NetState());
        }

        [Fact]
        public void WithNoAnswerInThreeSecondsTheWriterWritesTheVerseItself()
        {
            SignZdo.SetOwner(9001);
            SkaldControl.Submit(Sign, new[] { "Nobody answered" });
            World.Wait(2.9f);
            // At 2.9 s the writer is still waiting for an answer; by 3.1 s it has taken the sign
            // and written the verse.
            Assert.Empty(SkaldControl.VerseOf(Sign));
            World.Wait(0.2f);
            Assert.Equal(new[] { "Nobody answered" }, SkaldControl.VerseOf(Sign));
            Assert.True(SignZdo.IsOwner());
            Assert.Equal("Nobody answered", Sign.m_textWidget.text);
            Assert.Equal("The verse is written.", SkaldControl.LastMessage);
            Assert.Contains("fallback=1", SkaldControl.NetState());
        }

        [Fact]
        public void TheFallbackLeavesAWardedSignAndATestSendAlone()
        {
            SignZdo.SetOwner(9001);
            SkaldControl.Submit(Sign, new[] { "Warded" });
            // The ward goes up after the submit, yet it still stops the writer's own write at 3.2
            // s, and the sign stays with its owner.
            World.PlaceWard(Sign.transform.position, 99);
            World.Wait(3.2f);
            Assert.Equal("A ward protects this sign. The verse was not written.", SkaldControl.LastMessage);
            Assert.False(SignZdo.IsOwner());

            // SendUnchecked sends a 99-character line that Submit would refuse. After the wait no
            // verse is stored, the fallback count stays 0, and the last answer is Malformed.
            Assert.True(SkaldControl.SendUnchecked(Sign, new[] { new string('x', 99) }));
            World.Wait(3.2f);
            Assert.Empty(SkaldControl.VerseOf(Sign));
            Assert.EndsWith("lastAnswer=Malformed fallback=0 pending=0", SkaldControl.NetState());
        }
    }
}
