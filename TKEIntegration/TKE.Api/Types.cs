using System;
using System.Net;

namespace TKE.Api
{
    /// <summary>The 16-bit command field at bytes 4-5 of every packet.</summary>
    public enum TkePacketType : ushort
    {
        AckNak = 0x01,
        OnlineDedStatus = 0x02,
        Configuration = 0x03,
        CardSwipe = 0x04,
        UserLocation = 0x06,
        RegisterCall = 0x07,
        DedCardSwipe = 0x0b
    }

    public enum TkeCommDir
    {
        Inbound,
        OutBound
    }

    public enum TkeStatustype
    {
        Group,
        Kiosk,
        Elevator,
        Floor,
        Zone
    }

    /// <summary>The values of TkeComm.GetObjectStatus.</summary>
    public enum TkeStatuscode
    {
        Unknown = -1,
        Offline = 0,
        Online = 1
    }

    /// <summary>The side of an elevator, as byte 0 of its key.</summary>
    public enum TkeLocation
    {
        Front = 1,
        Rear = 2
    }

    /// <summary>Byte 10 of an online DED status packet.</summary>
    public enum DedStatus : byte
    {
        Off = 0,
        On = 1
    }

    public class TkeStatus
    {
        public TkeStatustype StatusType { get; set; }
        public uint ObjectId { get; set; }
        public bool Online { get; set; }

        public string TypeAsString()
        {
            return StatusType.ToString();
        }
    }

    /// <summary>An elevator group that has been heard from, at the address its heartbeat came from.</summary>
    public class GroupStatus
    {
        public GroupStatus(byte groupNo, IPAddress address)
        {
            GroupNo = groupNo;
            Address = address;
            LastHeartBeat = DateTime.Now;
        }

        public int GroupNo { get; }
        public IPAddress Address { get; }
        public DateTime LastHeartBeat { get; set; }
        public double SecondsSinceHeartBeat => (DateTime.Now - LastHeartBeat).TotalSeconds;
    }

    /// <summary>
    /// Object keys: group in byte 3, landing in byte 2 (0xFF for an elevator), kiosk or car in
    /// byte 1, flags (a kiosk's location, an elevator's side) in byte 0.
    /// </summary>
    public static class Util
    {
        public static uint MakeGroupKey(this int groupNo)
        {
            return (uint)(groupNo & 0xFF) << 24;
        }

        public static uint MakeGroupFloorKey(this int groupNo, int floorNo)
        {
            return groupNo.MakeGroupKey() | (uint)(floorNo & 0xFF) << 16;
        }

        public static uint MakeElevatorKey(this int groupNo, int carNo, TkeLocation side)
        {
            return groupNo.MakeGroupKey() | 0xFFu << 16 | (uint)(carNo & 0xFF) << 8 | (uint)side;
        }
    }
}
