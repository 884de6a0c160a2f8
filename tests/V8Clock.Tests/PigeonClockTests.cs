using System.IO;

using V8ClockDevice;
using Xunit;

namespace V8Clock.Tests
{
    public class PigeonClockTests : IClassFixture<ClockLink>
    {
        /// <summary>
        /// The exact text PigeonClock returns for a failed job.
        /// </summary>
        private const string Fail = "{\"result\":\"fail\"}";

        private readonly ClockLink link;
        private readonly PigeonClock clock = new PigeonClock();

        public PigeonClockTests(ClockLink link)
        {
            this.link = link;
            // The relative path resolves against the working directory. The tests below expect
            // this file to hold two pigeons, one of them TW001, and race records for TW001.
            link.Device = new ClockDevice("sample.json");
            link.Tamper = null;
        }

        [Fact]
        public void OpenPortOnMissingPortFailsAndJobsFail()
        {
            // A port that cannot be opened gives false, and a later job returns Fail instead of
            // throwing.
            Assert.False(clock.OpenPort("/dev/no-such-clock"));
            Assert.Equal(Fail, clock.GetPigeonCount());
        }

        [Fact]
        public void OpenAndClosePortThenJobsFail()
        {
            Assert.True(clock.OpenPort(link.HostPort));
            // Opening again must not leave the first port held once the clock is closed.
            Assert.True(clock.OpenPort(link.HostPort));
            Assert.True(clock.ClosePort());
            Assert.Equal(Fail, clock.GetPigeonCount());
            // This resolves the link to the real pseudo-terminal, then checks every open
            // descriptor of this process in /proc to show that neither OpenPort call still holds
            // it.
            string pty = File.ResolveLinkTarget(link.HostPort, true).FullName;
            foreach (string fd in Directory.GetFiles("/proc/self/fd"))
                Assert.NotEqual(pty, new FileInfo(fd).LinkTarget);
        }

        [Fact]
        public void DeviceCheckPasses()
        {
            Assert.True(clock.OpenPort(link.HostPort));
            Assert.True(clock.DeviceCheck());
            clock.ClosePort();
        }

        [Fact]
        public void SavedPigeonsAreCountedAndRead()
        {
            // Starting empty makes the two saves land at indices 0 and 1, so the count is exactly
            // 2.
            link.Device = new ClockDevice(null);
            Assert.True(clock.OpenPort(link.HostPort));
            Assert.Contains("\"error\":0", clock.SavePigeonInfo("U1", "A1", "E1", true, false, "TW", "BB", 2025, true, "R1"));
            Assert.Contains("\"error\":0", clock.SavePigeonInfo("U2", "A2", "E2", false, true, "NL", "RC", 2026, false, "R2"));
            Assert.Equal("{\"result\":2}", clock.GetPigeonCount());
            Assert.StartsWith("{\"error\":0,\"result\":{\"Uid\":\"U2\",\"EringNum\":\"E2\",\"AssocNum\":\"A2\",\"Assigned\":false,"
                + "\"Test\":true,\"AssocCode\":\"NL\",\"Color\":\"RC\",\"Year\":2026,\"Sex\":false,\"RegNum\":\"R2\",\"UpdateTime\":\"",
                clock.GetPigeonInfo(1));
            clock.ClosePort();
        }

        [Fact]
        public void DeletedPigeonIsNoLongerCounted()
        {
            Assert.True(clock.OpenPort(link.HostPort));
            Assert.Equal("{\"result\":2}", clock.GetPigeonCount());
            // Removing TW001 from the two sample pigeons leaves one.
            Assert.Contains("\"error\":0", clock.DelPigeonInfo("TW001"));
            Assert.Equal("{\"result\":1}", clock.GetPigeonCount());
            clock.ClosePort();
        }

        [Fact]
        public void RaceResultsAndMarkingsAreRead()
        {
            Assert.True(clock.OpenPort(link.HostPort));
            Assert.Equal("{\"error\":0,\"result\":[{\"assocNum\":\"TW001\",\"eringNum\":\"E01\",\"RaceCode\":\"R26\",\"BackTimeEring\":\"0412 1133\","
                + "\"BackTimeUid\":\"0412 1133\",\"BackHomeLat\":24.15,\"BackHomeLon\":120.67,\"UidBack\":\"U01\",\"RandNumberBack\":38}]}",
                clock.QueryPigeonResult("TW001"));
            Assert.Equal("{\"error\":0,\"result\":[{\"assocNum\":\"TW001\",\"eringNum\":\"E01\",\"RaceCode\":\"R26\",\"MarkTime\":\"0412 0610\","
                + "\"UidMarked\":\"U01\",\"markReaderId\":\"M1\",\"MarkAuthKey\":\"K9\",\"RandNumMarked\":71}]}",
                clock.QueryPigeonMarked("TW001"));
            // The clock answers an unknown pigeon with error 1, which the client turns into a failure.
            Assert.Equal(Fail, clock.QueryPigeonResult("NONE"));
            clock.ClosePort();
        }

        [Theory]
        [InlineData("checksum")]
        [InlineData("status")]
        [InlineData("signature")]
        public void CorruptJsonReplyFailsTheJob(string fault)
        {
            // Only replies to 0xC0 requests are altered, so the session and handshake frames pass
            // unchanged. In the status case, reply[4] goes from 0 to 0x5A. In the signature case,
            // the byte before the checksum is the last signature byte.
            link.Tamper = delegate (byte[] frame, byte[] reply)
            {
                if (frame[2] == 0xC0 && fault == "checksum")
                    reply[reply.Length - 1]++;
                else if (frame[2] == 0xC0)
                    Resum(reply, fault == "status" ? 4 : reply.Length - 2);
                return reply;
            };
            Assert.True(clock.OpenPort(link.HostPort));
            Assert.Equal(Fail, clock.GetPigeonCount());
            clock.ClosePort();
        }

        [Fact]
        public void HandshakeWithWrongCheckBytesFailsDeviceCheck()
        {
            link.Tamper = delegate (byte[] frame, byte[] reply)
            {
                // The handshake reply runs: header 0-3, status 4, random key 5-8, digest check
                // bytes 9-12, checksum 13. Index 9 therefore spoils only the check bytes.
                if (frame[2] == 0xC1)
                    Resum(reply, 9);
                return reply;
            };
            Assert.True(clock.OpenPort(link.HostPort));
            Assert.False(clock.DeviceCheck());
            clock.ClosePort();
        }

        /// <summary>
        /// Changes one byte of a reply and gives the frame a matching checksum again.
        /// </summary>
        private static void Resum(byte[] reply, int index)
        {
            // XOR with the nonzero 0x5A always changes the byte. The checksum is then recomputed
            // so the frame still passes that test, and the fault reaches the check being tested.
            reply[index] ^= 0x5A;
            reply[reply.Length - 1] = ClockDevice.Checksum(reply, reply.Length - 1);
        }
    }
}
