using System;

// The commands DNA Fusion sends the driver, each as a JSON body under the command's name.
namespace TKEIntegration.Commands
{
    public class UpdateTimeZone
    {
        public int SetNo { get; set; }
        public int TimeZone { get; set; }
    }

    public class UpdateHolidays
    {
    }

    public class CardSwipe
    {
        /// <summary>The kiosk's key.</summary>
        public uint ObjectId { get; set; }
        public int UserId { get; set; }
        public int Validity { get; set; }
        public int Features { get; set; }
        public int CardId { get; set; }
        public long CardNumber { get; set; }
    }

    public class RegisterCall
    {
        public uint ObjectId { get; set; }
        public int UserId { get; set; }
        public int Validity { get; set; }
        public int Features { get; set; }
        public byte Destination { get; set; }
        /// <summary>1 front, else rear.</summary>
        public byte DestinationSide { get; set; }
        public byte CarPreference { get; set; }
        public byte WalkTime { get; set; }
        public byte SubGroup { get; set; }
        public long CardNumber { get; set; }
    }

    public class UpdateGroupFloors
    {
        public int GroupNo { get; set; }
    }

    public class UpdateFloorGroup
    {
        public uint ObjectId { get; set; }
    }

    public class SendStatus
    {
        /// <summary>0 for every object, else the key of a group, kiosk, elevator or floor.</summary>
        public uint ObjectId { get; set; }
    }

    public class RemoveGroup
    {
        public uint ObjectId { get; set; }
    }

    public class RemoveFloorGroup
    {
        public int FloorGroupNo { get; set; }
    }

    public class RemoveKiosk
    {
        public uint ObjectId { get; set; }
    }

    public class RemoveFloor
    {
        public uint ObjectId { get; set; }
    }

    public class AddFloor
    {
        public uint ObjectId { get; set; }
    }

    public class ChangeFloor
    {
        /// <summary>The floor number.</summary>
        public int ObjectId { get; set; }
    }

    public class UnlockFloor
    {
        /// <summary>The group floor key.</summary>
        public uint ObjectId { get; set; }
        public DateTime? Expires { get; set; }
    }

    public class LockFloor
    {
        public uint ObjectId { get; set; }
        public DateTime? Expires { get; set; }
    }

    public class ResumeNormalState
    {
        public uint ObjectId { get; set; }
    }
}
