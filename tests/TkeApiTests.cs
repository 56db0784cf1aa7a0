/*
 * Checks the TKE packet layer byte by byte: the 32-bit object keys, the parsing of inbound
 * packets, and the layout of outbound configuration, card-swipe and register-call packets, several
 * of them decoded again with the Lormetro analyzer types. The last test fills floor, group and
 * kiosk rows and time zones in a fresh database, then checks which landings FetchLandingMatrix
 * opens.
 */
using System;
using System.Linq;
using System.Net;
using PelriTix;
using PrilaRio.Utility;
using TKE.Api;
using TKE.Api.Extensions;
using TKE.Api.Inbound;
using TKE.Api.Outbound;
using Xunit;

namespace Tests
{
    public class TkeApiTests
    {
        /// <summary>
        /// Each dash-separated pair is one byte in base 16, so "0A-00" gives { 10, 0 }.
        /// </summary>
        internal static byte[] Hex(string s) => s.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();

        /// <summary>The open landings of a matrix as the analyzer decodes it (bit k is landing k+1).</summary>
        private static int[] Open(System.Collections.BitArray m) => Enumerable.Range(0, 128).Where(k => !m[k]).Select(k => k + 1).ToArray();

        [Fact]
        public void KeysAreMadeAndReadBack()
        {
            Assert.Equal(0x03000000u, Util.MakeGroupKey(3));
            Assert.Equal(0x03000000u, 3.MakeGroupKey());
            Assert.Equal(0x03050000u, 3.MakeGroupFloorKey(5));
            // A landing byte of 0xFF marks an elevator key, so group 3, car 2 and Rear give
            // 0x03FF0202; the inbound packet below with 03-FF in its object id reads as an
            // elevator too.
            Assert.Equal(0x03FF0202u, Util.MakeElevatorKey(3, 2, TkeLocation.Rear));

            const uint kiosk = 0x03050201;
            // Read byte by byte from the high end, 0x03050201 is group 3, landing 5, id 2 and
            // flags 1.
            Assert.Equal((3, 5, 2, 2, 1), (kiosk.GroupNo(), kiosk.Landing(), kiosk.Id(), kiosk.ItemId(), kiosk.Flags()));
            Assert.Equal(TkeStatustype.Group, 3.MakeGroupKey().ObjectType());
            Assert.Equal(TkeStatustype.Floor, 3.MakeGroupFloorKey(5).ObjectType());
            Assert.Equal(TkeStatustype.Kiosk, kiosk.ObjectType());
            Assert.Equal(TkeStatustype.Kiosk, 0x03050001u.ObjectType());
            Assert.Equal(TkeStatustype.Elevator, 3.MakeElevatorKey(1, TkeLocation.Front).ObjectType());
            Assert.Equal("K-3.5.2:1", kiosk.AsString());
            Assert.Equal("E-3.1:F", 3.MakeElevatorKey(1, TkeLocation.Front).AsString());
            Assert.Equal(0x0A000003u, IPAddress.Parse("10.0.0.3").GetAddressBytes().BytesToUint32());
        }

        [Fact]
        public void InboundPacketsAreParsedAsTheAnalyzerReadsThem()
        {
            // 0A-00-00-00 is packet id 10 and 02-00 is command 2, both low byte first; 03-05-02-01
            // is the object id read big-endian as 0x03050201, with group 3 as its first byte; the
            // final 01 is the online status.
            var status = Hex("0A-00-00-00-02-00-03-05-02-01-01");
            var pkt = new TkeInboundPacket(status);
            var analyzer = new LormetroInboundPacket(status);
            Assert.Equal((10u, (ushort)2, 0x03050201u, (byte)3, TKE.Api.DedStatus.On), (pkt.PacketId, pkt.Command, pkt.ObjectId, pkt.GroupNo, pkt.OnlineStatus));
            Assert.Equal((analyzer.PacketId, analyzer.ObjectId, analyzer.GroupNo), (pkt.PacketId, pkt.ObjectId, pkt.GroupNo));
            Assert.False(pkt.IsAckNak() || pkt.IsElevator());
            Assert.True(new TkeInboundPacket(Hex("0B-00-00-00-02-00-03-FF-01-01-00")).IsElevator());

            var nak = new TkeInboundPacket(Hex("0C-00-00-00-01-00-04"));
            Assert.True(nak.IsAckNak());
            Assert.Equal((12u, (byte)4), (nak.PacketId, nak.AckNak));

            // After the object id, 39-30-00-00 is user 12345 (0x3039) low byte first, followed by
            // landing 7, side 1 and allocation 2.
            var location = new TkeInboundPacket(Hex("0D-00-00-00-06-00-03-05-02-01-39-30-00-00-07-01-02"));
            Assert.Equal((12345, (byte)7, (byte)1, (byte)2), (location.UserID, location.DestinationLanding, location.DestinationSide, location.Allocation));

            // The format byte 0x1A is 26; nine bytes follow, but only the first eight are expected
            // in SwipeData.
            var swipe = new TkeInboundPacket(Hex("0E-00-00-00-0B-00-03-05-02-01-1A-01-02-03-04-05-06-07-08-09"));
            Assert.Equal(26, swipe.SwipeFormat);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, swipe.SwipeData);
        }

        [Fact]
        public void ConfigurationLaysOutMatricesThenTheSetListsInOrder()
        {
            var cfg = new TkeConfiguration(0x03050201);
            var plain = cfg.BuildPacket();
            Assert.Equal(43, plain.Length);
            Assert.Equal(new byte[] { 3, 0, 3, 5, 2, 1, 0 }, plain.Skip(4).Take(7));
            Assert.Empty(Open(new LormetroOutboundPacket(plain).LandingMatrixFront));

            cfg.SetButtonArray(new ushort[] { 0x2020, 0x0102 });
            cfg.SetLandingAddress(0x03000005);
            cfg.SetCallRegistration(new System.Collections.Generic.List<uint> { 0x03000002 });
            cfg.SetUserIds(new System.Collections.Generic.List<uint> { 1, 2 });
            // The 23 bytes after the first 43 are: count 2, then 0x2020 and 0x0102 low byte first;
            // the landing address 03-00-00-05 with no count; count 1 and call landing 03-00-00-02;
            // then count 2 and user ids 1 and 2, four bytes each, low byte first.
            Assert.Equal(Hex("02-20-20-02-01-03-00-00-05-01-03-00-00-02-02-01-00-00-00-02-00-00-00"), cfg.BuildPacket().Skip(43));
        }

        [Fact]
        public void CardSwipeAndRegisterCallLayOutTheirFields()
        {
            var swipe = new TkeCardSwipe(0x03050201) { UserId = 0x01020304, SwipeValidity = 1, SpecialFeatures = 9 };
            // The swipe's own matrix is indexed by landing number, so clearing index 1 decodes as
            // open landing 1, and index 128 as landing 128.
            swipe.LandingMatrixFront.Set(1, false);
            swipe.LandingMatrixRear.Set(128, false);
            var bytes = swipe.BuildPacket();
            Assert.Equal(48, bytes.Length);
            // Command 4, the object id big-endian, user 0x01020304 written low byte first as
            // 4,3,2,1, then validity 1; SpecialFeatures is the last of the 48 bytes.
            Assert.Equal(new byte[] { 4, 0, 3, 5, 2, 1, 4, 3, 2, 1, 1 }, bytes.Skip(4).Take(11));
            Assert.Equal(9, bytes[47]);
            var decoded = new LormetroOutboundPacket(bytes);
            Assert.Equal(0x03050201u, decoded.ObjectId);
            Assert.Equal(new[] { 1 }, Open(decoded.LandingMatrixFront));
            Assert.Equal(new[] { 128 }, Open(decoded.LandingMatrixRear));

            var call = new TkeRegisterCall(0x03050201) { UserId = 7, SwipeValidity = 1, SpecialFeatures = 2, DestinationLanding = 12, DestinationSide = 1, CarPreference = 3, WalkTime = 4, SubGroup = 5 };
            // Command 7 and the object id, user 7 in four bytes low byte first, then one byte each
            // for validity, special features, landing 12 (0C), side, car preference, walk time and
            // subgroup.
            Assert.Equal(Hex("07-00-03-05-02-01-07-00-00-00-01-02-0C-01-03-04-05"), call.BuildPacket().Skip(4));
        }

        [DbFact]
        public void DefaultLandingMatrixOpensWhatNeedsNoCardNow()
        {
            TestDb.Create();
            TestDb.Exec(@"INSERT INTO [TKE.Floors] (FloorNo, HasRear, FrontUnlockTZ, RearUnlockTZ) VALUES (1, 1, 5, 5), (2, 0, 6, 0), (3, 0, 5, 0), (4, 0, 5, 0), (5, 0, 6, 0), (6, 0, 6, 0), (7, 0, 6, 0);
                INSERT INTO [TKE.GroupFloors] (GroupNo, FloorNo, FrontUnlockTZ, RearUnlockTZ, OverRide, OverRideExpires) VALUES
                  (1, 1, 0, 0, 0, NULL),                       -- zone 5 (the floor's) active: open front and rear
                  (1, 2, 0, 0, 1, '2099-01-01 00:00:00'),      -- unlock override: open
                  (1, 3, 0, 0, -1, NULL),                      -- lock override on an active zone: closed
                  (1, 4, 0, 0, -1, '2000-01-01 00:00:00'),     -- expired lock override: the zone decides, open
                  (1, 5, 0, 0, 0, NULL),                       -- zone 6 inactive: closed
                  (2, 7, 5, 0, 0, NULL);                       -- another group
                INSERT INTO [TKE.KioskFloors] (GroupNo, FloorNo, KioskNo, Location, Landing, FrontUnlockTZ, RearUnlockTZ, OverRide) VALUES
                  (1, 5, 2, 1, 6, 5, 0, 0),                    -- this kiosk's own floor: open
                  (1, 5, 3, 1, 7, 5, 0, 0);                    -- another kiosk's");
            TimeZoneTests.AddZone(0, 5, 0, 1439);
            TimeZoneTests.AddZone(0, 6, TimeZoneTests.FarFromNow, TimeZoneTests.FarFromNow);
            var mgr = new DnaTimeZoneManager(0);
            try
            {
                // Key 0x01050201 means group 1, landing 5 and kiosk id 2, so the group 1 rows and
                // the KioskNo 2 row are the ones that apply.
                var cfg = new TkeConfiguration(0x01050201);
                cfg.FetchLandingMatrix(mgr);
                var decoded = new LormetroOutboundPacket(cfg.BuildPacket());

                // Landing 6 is open only through kiosk 2's own row, and landing 7 stays closed
                // because its row belongs to kiosk 3; floor 1 is the only floor with a rear door,
                // so it alone opens at the back.
                Assert.Equal(new[] { 1, 2, 4, 6 }, Open(decoded.LandingMatrixFront));
                Assert.Equal(new[] { 1 }, Open(decoded.LandingMatrixRear));
            }
            finally { mgr.CancelTimeZoneWatcher(); }
        }
    }
}
