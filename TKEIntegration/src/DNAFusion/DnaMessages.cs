using System;
using System.Collections.Generic;
using TKE.Api.Extensions;
using TKE.Api.Inbound;

namespace PrilaRio.DNAFusion
{
    public enum DnaMessageEventType
    {
        /// <summary>A card at an inbound kiosk: DNA Fusion answers whether it may ride, and where to.</summary>
        PassThru,
        /// <summary>Where the elevator group sent a user.</summary>
        UserLocation
    }

    /// <summary>The status of one object, as DNA Fusion reads it.</summary>
    public class ParamClass
    {
        public string Type { get; set; }
        public int Id { get; set; }
        public uint ObjectId { get; set; }
        public bool Online { get; set; }
        /// <summary>1 unlocked, -1 locked, 0 none (floors only).</summary>
        public int Overriden { get; set; }
        public DateTime OverrideExpires { get; set; }
    }

    public class GroupParamClass : ParamClass
    {
        /// <summary>The group's IPv4 address as a number, 0 when it has no connection.</summary>
        public uint IPAddress { get; set; }
    }

    /// <summary>A status message to DNA Fusion, holding one or more objects' status.</summary>
    public class DnaStatusMsg
    {
        public List<ParamClass> Params { get; set; } = new List<ParamClass>();
    }

    /// <summary>An event to DNA Fusion; EventId pairs it with DNA Fusion's reply.</summary>
    public class DnaEvent
    {
        public DnaEvent()
        {
        }

        public DnaEvent(DnaMessageEventType eventType, DateTime time)
        {
            EventId = Guid.NewGuid();
            EventType = eventType;
            Time = time;
        }

        /// <summary>A user location packet from an elevator group.</summary>
        public DnaEvent(TkeInboundPacket packet) : this(DnaMessageEventType.UserLocation, DateTime.Now)
        {
            ObjectId = packet.ObjectId;
            GroupNo = packet.GroupNo;
            FloorNo = (byte)packet.ObjectId.Landing();
            KioskNo = (byte)packet.ObjectId.Id();
            Location = (uint)packet.ObjectId.Flags();
            UserId = packet.UserID;
            CardNumber = (ulong)packet.CardNumber;
            DestinationLanding = packet.DestinationLanding;
            DestinationSide = packet.DestinationSide;
            Allocation = packet.Allocation;
        }

        public Guid EventId { get; set; }
        public DnaMessageEventType EventType { get; set; }
        public DateTime Time { get; set; }
        public uint ObjectId { get; set; }
        public byte GroupNo { get; set; }
        public byte FloorNo { get; set; }
        public byte KioskNo { get; set; }
        public uint Location { get; set; }
        public int LocationType { get; set; }
        public ulong CardNumber { get; set; }
        public int UserId { get; set; }
        public byte DestinationLanding { get; set; }
        public byte DestinationSide { get; set; }
        public byte Allocation { get; set; }
    }

    /// <summary>DNA Fusion's reply to an event: whether the card may ride, and the floor buttons it gets.</summary>
    public class DnaEventReply : IDisposable
    {
        public Guid EventId { get; set; }
        public bool CorrectLevel { get; set; }
        public ushort[] Buttons { get; set; }

        public IReadOnlyList<ushort> GetReadOnlyButtonArray()
        {
            return Buttons ?? new ushort[0];
        }

        public void Dispose()
        {
        }
    }
}
