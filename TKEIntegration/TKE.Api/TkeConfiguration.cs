using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PrilaRio.Utility;

namespace TKE.Api.Outbound
{
    /// <summary>
    /// A kiosk's configuration: byte 10 DED mode, 11-26 front landing matrix, 27-42 rear; then,
    /// only when set and in this order, the button array, landing address, call registrations and
    /// user ids, each list led by its count.
    /// </summary>
    public class TkeConfiguration : TkeOutboundPacket
    {
        private const byte DedMode = 0;
        private readonly BitArray _front = new BitArray(129, true);
        private readonly BitArray _rear = new BitArray(129, true);
        private ushort[] _buttons;
        private uint? _landingAddress;
        private List<uint> _callRegistrations;
        private List<uint> _userIds;

        public TkeConfiguration(uint objectId) : base(TkePacketType.Configuration, objectId)
        {
        }

        /// <summary>
        /// The kiosk's default landing matrix: a floor of its group is open with an unexpired unlock
        /// override, or with no unexpired override while its front (rear) unlock time zone is
        /// active; the kiosk's own floors are open while their time zone is active.
        /// </summary>
        public void FetchLandingMatrix(DnaTimeZoneManager zoneManager)
        {
            var cache = new DnaFloorAssignmentCache(zoneManager);
            var now = DateTime.Now;
            foreach (var f in cache.GroupFloors(GroupNo))
            {
                if (f.FloorNo < 1 || f.FloorNo > 128)
                    continue;
                bool overridden = f.Override != 0 && (f.OverrideExpires == null || f.OverrideExpires > now);
                _front[f.FloorNo] = !(overridden ? f.Override > 0 : zoneManager.IsTimeZoneActive(f.FrontTZ, now));
                _rear[f.FloorNo] = !(f.RearTZ > 0 && (overridden ? f.Override > 0 : zoneManager.IsTimeZoneActive(f.RearTZ, now)));
            }

            foreach (var f in cache.KioskFloorAssignments.Where(k => (uint)k.KioskId == ObjectId && k.FloorNo >= 1 && k.FloorNo <= 128))
            {
                if (zoneManager.IsTimeZoneActive(f.FrontTZ, now))
                    _front[f.FloorNo] = false;
                if (f.RearTZ > 0 && zoneManager.IsTimeZoneActive(f.RearTZ, now))
                    _rear[f.FloorNo] = false;
            }
        }

        public void SetButtonArray(IEnumerable<ushort> buttons) => _buttons = buttons?.ToArray();
        public void SetLandingAddress(uint landingAddress) => _landingAddress = landingAddress;
        public void SetCallRegistration(List<uint> calls) => _callRegistrations = calls;
        public void SetUserIds(List<uint> userIds) => _userIds = userIds;

        protected override void AddBody(List<byte> bytes)
        {
            base.AddBody(bytes);
            bytes.Add(DedMode);
            AddLandingMatrix(bytes, _front);
            AddLandingMatrix(bytes, _rear);
            if (_buttons != null)
            {
                bytes.Add((byte)_buttons.Length);
                foreach (var b in _buttons)
                    bytes.AddRange(BitConverter.GetBytes(b));
            }
            if (_landingAddress.HasValue)
                AddKey(bytes, _landingAddress.Value);
            if (_callRegistrations != null)
            {
                bytes.Add((byte)_callRegistrations.Count);
                _callRegistrations.ForEach(c => AddKey(bytes, c));
            }
            if (_userIds != null)
            {
                bytes.Add((byte)_userIds.Count);
                _userIds.ForEach(u => bytes.AddRange(BitConverter.GetBytes(u)));
            }
        }
    }

    /// <summary>
    /// A card's swipe at a kiosk: 10-13 user id, 14 swipe validity, 15-30 front landing matrix,
    /// 31-46 rear, 47 special features.
    /// </summary>
    public class TkeCardSwipe : TkeOutboundPacket
    {
        public TkeCardSwipe(uint objectId) : base(TkePacketType.CardSwipe, objectId)
        {
        }

        public int UserId { get; set; }
        public byte SwipeValidity { get; set; }
        public byte SpecialFeatures { get; set; }
        /// <summary>Indexed by landing; a set bit is closed.</summary>
        public BitArray LandingMatrixFront { get; private set; } = new BitArray(129, true);
        public BitArray LandingMatrixRear { get; private set; } = new BitArray(129, true);

        /// <summary>Opens the floors the card may reach now at the kiosk.</summary>
        public void BuildLandingMatrix(int cardId, uint kioskId, DnaFloorAssignmentCache cache)
        {
            cache.GetCardLandingMatrix(cardId, kioskId, out var front, out var rear);
            LandingMatrixFront = front;
            LandingMatrixRear = rear;
        }

        protected override void AddBody(List<byte> bytes)
        {
            base.AddBody(bytes);
            bytes.AddRange(BitConverter.GetBytes(UserId));
            bytes.Add(SwipeValidity);
            AddLandingMatrix(bytes, LandingMatrixFront);
            AddLandingMatrix(bytes, LandingMatrixRear);
            bytes.Add(SpecialFeatures);
        }
    }

    /// <summary>
    /// A destination call for a user: 10-13 user id, 14 validity, 15 special features, then
    /// destination landing, destination side, car preference, walk time and sub-group.
    /// </summary>
    public class TkeRegisterCall : TkeOutboundPacket
    {
        public TkeRegisterCall(uint objectId) : base(TkePacketType.RegisterCall, objectId)
        {
        }

        public int UserId { get; set; }
        public byte SwipeValidity { get; set; }
        public byte SpecialFeatures { get; set; }
        public byte DestinationLanding { get; set; }
        public byte DestinationSide { get; set; }
        public byte CarPreference { get; set; }
        public byte WalkTime { get; set; }
        public byte SubGroup { get; set; }

        protected override void AddBody(List<byte> bytes)
        {
            base.AddBody(bytes);
            bytes.AddRange(BitConverter.GetBytes(UserId));
            bytes.AddRange(new[] { SwipeValidity, SpecialFeatures, DestinationLanding, DestinationSide, CarPreference, WalkTime, SubGroup });
        }
    }
}
