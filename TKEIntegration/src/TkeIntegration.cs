/*
 * Bridges DNA Fusion commands that arrive through Msmq to the TKE communications layer, and
 * reports object status back. The constructor widens a database column when needed, builds the
 * time zone manager and the floor cache, wires both into CommManager and maps each command name to
 * a handler. Start opens the queues, holds a named machine-wide mutex on a background task and
 * starts broadcasting and sending. Stop cancels that task and waits for it before shutting down
 * communications and the queues. The status builders read groups, kiosks, elevators and floors,
 * and either send one message per object or add to a caller's list for a single batched message.
 */
using Newtonsoft.Json;
using PrilaRio.Data.Model;
using PrilaRio.DNAFusion;
using PrilaRio.Utility;
using SmartInspectLogging;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using TKE.Api;
using TKE.Api.Extensions;
using TKE.Api.Outbound;
using TKEIntegration.Commands;

namespace TKEIntegration
{
    public class TkeIntegration
    {
        #region Members

        /// <summary>
        /// Replaced by InitializeTimeZoneManager. The constructor hands this instance to both the
        /// floor cache and CommManager, so it must be set before either is wired.
        /// </summary>
        public DnaTimeZoneManager Tzmgr;
        /// <summary>
        /// Created by the field initializer, so it already exists when the constructor body sets
        /// its properties and subscribes to its status event.
        /// </summary>
        public readonly TkeComm CommManager = new TkeComm();
        /// <summary>
        /// Readonly and assigned once in the constructor, after Tzmgr exists, because the cache is
        /// built from that manager.
        /// </summary>
        public readonly DnaFloorAssignmentCache FlrCache;

        /// <summary>
        /// _mutex is created and released only inside the task started by CreateDriverMutex.
        /// _cancelMutex and _mutexTask are how Stop ends that task.
        /// </summary>
        private Mutex _mutex;
        private CancellationTokenSource _cancelMutex;
        private Task _mutexTask;

        #endregion

        #region Constructors
        
        public TkeIntegration()
        {
            InitializeDatabase();
            InitializeTimeZoneManager();

            // Tzmgr must already exist here, because both the cache and CommManager receive that
            // same instance.
            FlrCache = new DnaFloorAssignmentCache(Tzmgr);
            CommManager.LogHeartBeats = false;
            CommManager.DnaZoneManager = Tzmgr;
            CommManager.FloorCache = FlrCache;
            // Every status change CommManager reports is forwarded to DNA Fusion through
            // HandleTkeStatusMessage.
            CommManager.OnHandleStatus += HandleTkeStatusMessage;

            //Register what processes we can deal with
            RegisterCommands();
        }

        /// <summary>
        /// Checks the schema on each start. If the Description column of the TKE.AccessLevel table
        /// is NVARCHAR(50), it is widened to 255. Any other length, or no matching column (the
        /// length is then NULL), leaves the table alone, so repeated starts do nothing further.
        /// Errors are logged and swallowed, so construction continues with the schema unchanged.
        /// </summary>
        void InitializeDatabase()
        {
            using (dnaModel db = Dna.DNAFusionDB())
            {
                string sqlRun = @"
                            SET ANSI_NULLS ON
                            SET QUOTED_IDENTIFIER ON
                            SET ANSI_PADDING ON
                            
                            DECLARE @TkeDescLen Int;
                            SET @TkeDescLen = (SELECT CHARACTER_MAXIMUM_LENGTH FROM 
                                            INFORMATION_SCHEMA.COLUMNS 
                                            WHERE DATA_TYPE = 'NVARCHAR' AND TABLE_NAME='TKE.AccessLevel'
                                            AND COLUMN_NAME = 'Description')
                            IF @TkeDescLen=50
                            BEGIN
	                            ALTER TABLE [TKE.AccessLevel] ALTER COLUMN [Description] NVarChar(255);
                            END
                         ";
                try
                {
                    db.Database.ExecuteSqlCommand(sqlRun);
                    db.SaveChanges();
                }
                catch (Exception e)
                {
                    SiLogger.LogException( "Initialize Database exception", e);
                }
            }
        }

        /// <summary>
        /// A Mutex must be released by the thread that acquired it. For that reason creation and
        /// release both happen inside one task. The task polls the cancel token every 50 ms and
        /// releases the mutex once Stop cancels.
        /// </summary>
        private void CreateDriverMutex()
        {
            _cancelMutex = new CancellationTokenSource();
            _mutexTask = Task.Run(() =>
            {
                SiLogger.LogMessage("Creating Driver Mutex");
                CreateMutex();
                // Polling keeps this same thread alive as the mutex owner until cancellation.
                // Stop's Wait therefore returns only after the release below has run.
                while (!_cancelMutex.IsCancellationRequested)
                {
                    Thread.Sleep(50);
                }
                SiLogger.LogMessage("Releasing Driver Mutex");
                ReleaseMutex();
            });
        }

        /// <summary>
        /// Asks for initial ownership of a named mutex in the Global namespace. The ACL grants
        /// everyone full control, so processes under other accounts can open it. Ownership is
        /// granted only when this call creates the mutex. If the mutex already exists, this thread
        /// does not own it, and that is the case the catch in ReleaseMutex covers.
        /// </summary>
        private void CreateMutex()
        {
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(rule);
            _mutex = new Mutex(true, "Global\\PrilaRio.TKE.Driver", out bool created, mutexSecurity);
        }

        /// <summary>
        /// Does nothing when _mutex is null. Otherwise it always disposes the mutex and clears the
        /// field, so a second call has no effect.
        /// </summary>
        private void ReleaseMutex()
        {
            if (_mutex != null)
            {
                try
                {
                    // Throws if this thread does not own the mutex; the handle is closed either way.
                    _mutex.ReleaseMutex();
                }
                catch (Exception ex)
                {
                    SiLogger.LogException("Shutting down - Releasing Mutex", ex);
                }
                finally
                {
                    _mutex.Dispose();
                    _mutex = null;
                }
            }
        }

        /// <summary>
        /// The constructor uses the default set number 0. The subscribed handler only logs each
        /// time zone transition.
        /// </summary>
        void InitializeTimeZoneManager(int setNo = 0)
        {
            Tzmgr = new DnaTimeZoneManager(setNo);
            Tzmgr.OnTimeZoneChange += TimeZoneChanged;
        }

        /// <summary>
        /// Ties each command name string to a command type and a handler method. A name not listed
        /// here gets no handler from this class.
        /// </summary>
        private void RegisterCommands()
        {
            //Dispatch and handle system commands
            CommandDispatcher.RegisterType<UpdateTimeZone>("UpdateTimeZone", HandleUpdateTimeZone);
            CommandDispatcher.RegisterType<CardSwipe>("CardSwipe", HandleCardSwipe);
            CommandDispatcher.RegisterType<UpdateGroupFloors>("UpdateGroupFloors", HandleUpdateGroupFloors);
            CommandDispatcher.RegisterType<SendStatus>("SendStatus", HandleSendStatus);
            CommandDispatcher.RegisterType<UpdateFloorGroup>("UpdateFloorGroup", HandleUpdateFloorGroup);
            CommandDispatcher.RegisterType<RemoveGroup>("RemoveGroup", HandleRemoveGroup);
            CommandDispatcher.RegisterType<RemoveFloorGroup>("RemoveFloorGroup", HandleRemoveFloorGroup);
            CommandDispatcher.RegisterType<RemoveKiosk>("RemoveKiosk", HandleRemoveKiosk);
            CommandDispatcher.RegisterType<RemoveFloor>("RemoveFloor", HandleRemoveFloor);
            CommandDispatcher.RegisterType<AddFloor>("AddFloor", HandleAddFloor);
            CommandDispatcher.RegisterType<ChangeFloor>("ChangeFloor", HandleChangeFloor);
            CommandDispatcher.RegisterType<UnlockFloor>("UnlockFloor", HandleUnlockFloor);
            CommandDispatcher.RegisterType<LockFloor>("LockFloor", HandleLockFloor);
            CommandDispatcher.RegisterType<ResumeNormalState>("ResumeNormalState", HandleResumeNormalState);
            CommandDispatcher.RegisterType<RegisterCall>("RegisterCall", HandleRegisterCall);
            CommandDispatcher.RegisterType<UpdateHolidays>("UpdateHolidays", HandleUpdateHolidays);
        }

        #endregion


        #region Service Methods

        /// <summary>
        /// Starts the driver
        /// </summary>
        public void Start()
        {
            // The queues start first. The mutex is requested on a background task, so Start
            // neither waits for it nor learns whether it was obtained.
            Msmq.StartQueues();
            CreateDriverMutex();

            // Start processing
            CommManager.BeginBroadcast();
            CommManager.BeginSendLoop();
        }

        /// <summary>
        /// Stops the driver
        /// </summary>
        public void Stop()
        {
            // The null-conditional calls let Stop run even if Start never did. Waiting on the task
            // makes sure the mutex is released before communications and the queues shut down.
            _cancelMutex?.Cancel();
            _mutexTask?.Wait();

            CommManager.CancelCommunications();
            Msmq.Shutdown();
        }

        #endregion


        #region Status

        //Send a Status Message back to DNA Fusion with all our groups
        private void SendDNAStatusMessage(ParamClass parms = null)
        {
            // A null parms value still sends a status message, just with no params.
            DnaStatusMsg msg = new DnaStatusMsg();  // Status Message
            if (parms != null)
            {
                msg.Params.Add(parms);
            }
            Msmq.SendStatus(msg);
        }

        //Send a Status Message back to DNA Fusion with all the params
        private void SendDNAStatusMessage(List<ParamClass> parms)
        {
            // Sends every param in one message. A null or empty list still produces a message with
            // no params, so callers that want to skip empty replies check Count first.
            DnaStatusMsg msg = new DnaStatusMsg();  // Status Message
            if (parms != null)
            {
                msg.Params.AddRange(parms);
            }
            Msmq.SendStatus(msg);
        }

        //Get Status of Group(s) and reply (if groupNo == 0 we send all groups)
        private void SendGroupStatus(int groupNo = 0, List<ParamClass> lstParms = null)
        {
            // A group counts as online when CommManager lists it among the active groups. Its
            // address bytes are packed into a uint. An offline group has no address, so four zero
            // bytes are used. With lstParms given, params are collected for one batched reply;
            // otherwise each is sent at once. A database error is logged and ends the loop, and
            // params already added are kept.
            var activeGroups = CommManager.ActiveGroups();
            using (var db = Dna.DNAFusionDB())
            {
                try
                {
                    // A groupNo of 0 matches every row. For example, groupNo 3 selects only group
                    // 3.
                    foreach (TKE_Groups group in db.TKE_Groups.Where(g => g.GroupNo == groupNo || groupNo == 0))
                    {
                        GroupStatus gs = activeGroups.Find(g => g.GroupNo == group.GroupNo);
                        bool online = gs != null;
                        byte[] ipbytes = gs == null ? new byte[4] : gs.Address.GetAddressBytes();
                        var param = new GroupParamClass()
                        {
                            Type = "Group",
                            Id = group.GroupNo,
                            ObjectId = group.GroupNo.MakeGroupKey(),
                            Online = online,
                            IPAddress = ipbytes.BytesToUint32()
                        };
                        if (lstParms != null)
                        {
                            lstParms.Add(param);
                        }
                        else
                        {
                            SendDNAStatusMessage(param);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SiLogger.LogException( "Error sending Group Status", ex);
                }
            }
        }

        private void SendKioskStatus(uint kioskKey = 0, List<ParamClass> lstParms = null)
        {
            // Online state comes from CommManager's view of each kiosk's ObjectId, not from the
            // database. For a non-zero key the group number must always match exactly. For
            // example, a key with group 2 and every other field 0 returns every kiosk in group 2.
            using (dnaModel db = Dna.DNAFusionDB())
            {
                // The kiosk key is split into fields; a field of 0 acts as a wildcard, and kioskKey
                // 0 matches every kiosk.
                int groupNo = kioskKey.GroupNo();
                int floorNo = kioskKey.Landing();
                int itemId = kioskKey.Id();
                int flags = kioskKey.Flags();
                try
                {
                    // AsEnumerable loads all kiosk rows and applies the key filter in memory.
                    foreach (var kiosk in db.TKE_Kiosk.AsEnumerable().Where(k => kioskKey == 0 ||
                        (k.GroupNo == groupNo &&
                        (k.FloorNo == floorNo || floorNo == 0) &&
                        (k.KioskNo == itemId || itemId == 0) &&
                        (k.Location == flags || flags == 0))))
                    {
                        bool online = CommManager.GetObjectStatus(kiosk.ObjectId) == (int)TkeStatuscode.Online;
                        var param = new ParamClass()
                        {
                            Type = "Kiosk",
                            Id = kiosk.KioskNo,
                            ObjectId = kiosk.ObjectId,
                            Online = online
                        };
                        if (lstParms != null)
                        {
                            lstParms.Add(param);
                        }
                        else
                        {
                            SendDNAStatusMessage(param);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SiLogger.LogException( "Error Sending Kiosk Status", ex);
                }
            }
        }

        private void SendElevatorStatus(uint groupNo = 0, List<ParamClass> lstParms = null)
        {
            // Accepts either a plain group number or a packed object key. Any value above 9 is
            // treated as a key and reduced to its group number; HandleSendStatus, for example,
            // passes groupNo.MakeGroupKey(). 0 selects all groups. Each group yields one param per
            // elevator, numbered 1 to group.Elevators, for each side from Front through Rear.
            using (dnaModel db = Dna.DNAFusionDB())
            {
                try
                {
                    if (groupNo > 9)
                    {
                        groupNo = (uint)groupNo.GroupNo();
                    }
                    foreach (TKE_Groups group in db.TKE_Groups.AsEnumerable().Where(g => g.GroupNo == groupNo || groupNo == 0))
                    {
                        for (int i = 1; i <= group.Elevators; i++)
                        {
                            for (TkeLocation side = TkeLocation.Front; side <= TkeLocation.Rear; side++)
                            {
                                // The elevator key is rebuilt from the group, the car number and
                                // the side, and CommManager's status for that key decides Online.
                                bool online = CommManager.GetObjectStatus(group.GroupNo.MakeElevatorKey(i, side)) == (int)TkeStatuscode.Online;
                                var param = new ParamClass()
                                {
                                    Type = "Elevator",
                                    Id = i,
                                    ObjectId = group.GroupNo.MakeElevatorKey(i, side),
                                    Online = online
                                };
                                if (lstParms != null)
                                {
                                    lstParms.Add(param);
                                }
                                else
                                {
                                    SendDNAStatusMessage(param);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SiLogger.LogException( "Error Sending Elevator Status", ex);
                }
            }
        }

        private void SendFloorStatus(int groupNo = 0, int floorNo = 0, List<ParamClass> lstParms = null)
        {
            // One timestamp is taken, so override expiry and time zone activity are judged at the
            // same instant for every floor.
            DateTime Now = DateTime.Now;
            using (var db = Dna.DNAFusionDB())
            {
                try
                {
                    foreach (TKE_Groups group in db.TKE_Groups.Where(g => g.GroupNo == groupNo || groupNo == 0))
                    {
                        // Groups come from the database, but floors come from the in-memory cache.
                        // A floorNo of 0 selects every floor of the group.
                        foreach (var flr in FlrCache.GroupFloors(group.GroupNo).Where(fa => fa.FloorNo == floorNo || floorNo == 0))
                        {
                            var fTZOverride = 0;
                            // A non-zero override applies while it has no expiry or expires later
                            // than now. Otherwise the floor falls back to its front time zone. For
                            // example, an override of -1 expiring tomorrow gives Online false and
                            // Overriden -1. The same override that expired yesterday reports
                            // Overriden 0, and Online follows the time zone.
                            if (flr.Override != 0)
                            {
                                if (flr.OverrideExpires == null || flr.OverrideExpires > Now)
                                {
                                    fTZOverride = flr.Override;
                                }
                            }
                            bool online = fTZOverride == 0 ? Tzmgr.IsTimeZoneActive(flr.FrontTZ, Now) : fTZOverride > 0;
                            ParamClass param = new ParamClass()
                            {
                                Type = "Floor",
                                Id = flr.FloorNo,
                                ObjectId = group.GroupNo.MakeGroupFloorKey(flr.FloorNo),
                                Online = online,
                                Overriden = fTZOverride,
                                OverrideExpires = flr.OverrideExpires ?? new DateTime(1900, 1, 1)
                            };
                            if (lstParms != null)
                            {
                                lstParms.Add(param);
                            }
                            else
                            {
                                SendDNAStatusMessage(param);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SiLogger.LogException( "Error sending floor status", ex);
                }
            }
        }

        private void TimeZoneChanged(object sender, DnaTimeZoneChangeArgs args)
        {
            SiLogger.LogMessage("Detected Timezone Change {0}-{1} : {2}",
                args.TimeSet, args.TimeZone, (args.IsActive) ? "Active" : "Inactive");
        }

        #endregion


        #region TKE Status Messages

        /// <summary>
        /// Forwards each TKE status change at once as a single-param message. When a group comes
        /// online, that group's floor statuses follow as one batched message, which is sent even if
        /// the list is empty.
        /// </summary>
        private void HandleTkeStatusMessage(TkeStatus status)
        {
            ParamClass statusParam = new ParamClass()
            {
                ObjectId = status.ObjectId,
                Id = status.ObjectId.Id(),
                Online = status.Online,
                Type = status.TypeAsString()
            };
            SendDNAStatusMessage(statusParam);
            if (status.StatusType == TkeStatustype.Group && status.Online)
            {
                //A group just come back online so send updated status for that group
                List<ParamClass> lstParms = new List<ParamClass>();
                SendFloorStatus(status.ObjectId.GroupNo(), 0, lstParms);
                SendDNAStatusMessage(lstParms);
            }
        }

        #endregion


        #region Commands

        /// <summary>
        /// Builds the landing matrix from the floor cache for this card and kiosk, records the
        /// user-to-card mapping, then queues the packet for the send loop. The logging loop skips
        /// index 0. It logs every front landing whose entry is false as an unlocked floor.
        /// </summary>
        private void HandleCardSwipe(CardSwipe swipe)
        {
            TkeCardSwipe tkeSwipe = new TkeCardSwipe(swipe.ObjectId)
            {
                UserId = swipe.UserId,
                SwipeValidity = (byte)swipe.Validity,
                SpecialFeatures = (byte)swipe.Features
            };
            
            tkeSwipe.BuildLandingMatrix(swipe.CardId, swipe.ObjectId, FlrCache);

            CommManager.AddUserCardMapping(swipe.UserId, swipe.CardNumber);
            CommManager.QueueUpSendPacket(tkeSwipe);
            for (int i = 1; i < tkeSwipe.LandingMatrixFront.Count; i++)
            {
                if (!tkeSwipe.LandingMatrixFront[i])
                {
                    SiLogger.LogMessage("Unlocked floor: {0}", i);
                }
            }
            SiLogger.LogMessage("Handled Cardswipe for {0}", swipe.CardNumber);
        }

        /// <summary>
        /// No landing matrix is built here. The destination, side, car preference, walk time and
        /// subgroup pass straight through from the command. In the log, a side of 1 prints as F and
        /// any other value as R.
        /// </summary>
        private void HandleRegisterCall(RegisterCall call)
        {
            TkeRegisterCall tkeCall = new TkeRegisterCall(call.ObjectId)
            {
                UserId = call.UserId,
                SwipeValidity = (byte)call.Validity,
                SpecialFeatures = (byte)call.Features,
                DestinationLanding = call.Destination,
                DestinationSide = call.DestinationSide,
                CarPreference = call.CarPreference,
                WalkTime = call.WalkTime,
                SubGroup = call.SubGroup
            };
            CommManager.AddUserCardMapping(call.UserId, call.CardNumber);
            CommManager.QueueUpSendPacket(tkeCall);
            SiLogger.LogMessage($"Handled RegisterCall for {call.CardNumber}, To Floor {call.Destination}{(call.DestinationSide == 1?"F":"R")}, Validity={call.Validity}, CarPref={call.CarPreference}, Walk Time={call.WalkTime}");
        }

        private void HandleUpdateTimeZone(UpdateTimeZone cmd)
        {
            // Reloads a single time zone within the given set. Floor statuses are not resent here.
            Tzmgr.LoadTimeZone(cmd.SetNo, cmd.TimeZone);
            SiLogger.LogMessage("Handled Time Zone Update for {0}-{1}", cmd.SetNo, cmd.TimeZone);
        }

        private void HandleUpdateHolidays(UpdateHolidays cmd)
        {
            // Reloads all holidays; no status is sent afterwards.
            Tzmgr.LoadHolidays();
            SiLogger.LogMessage("Handled LoadHolidays");
        }

        // UpdateFloorGroups
        // This is sent by DNA Fusion whenever the list of floors has been updated in a group.
        // Each driver is responsible for sending updated info to the kiosk to ensure correct floors are unlocked
        private void HandleUpdateGroupFloors(UpdateGroupFloors val)
        {
            SiLogger.LogMessage("Handled Update Group Floors Command for {0}", val.GroupNo);
            // Assignments are reloaded first because SendFloorStatus reads floors from the cache.
            // The kiosk landing matrices are refreshed last. An empty floor list sends no status
            // message.
            FlrCache.ReloadAssignments();
            // now send new floors to kiosk
            List<ParamClass> lstParms = new List<ParamClass>();
            SendFloorStatus(val.GroupNo, 0, lstParms);
            if (lstParms.Count > 0)
            {
                SendDNAStatusMessage(lstParms);
            }
            CommManager.UpdateAllKiosksDefaultLandingMatrix(val.GroupNo);
        }

        //UpdateFloorGroup
        private void HandleUpdateFloorGroup(UpdateFloorGroup val)
        {
            // Only the cache is reloaded. Kiosk matrices are not refreshed and no status is sent.
            FlrCache.ReloadAssignments();
            SiLogger.LogMessage("Handled Update Floor Group Command for {0}", val.ObjectId);
        }

        //SendStatus
        private void HandleSendStatus(SendStatus val)
        {
            // ObjectId 0 gathers group, kiosk, elevator and floor statuses for everything into one
            // message. A non-zero id is routed by its object type. Kiosk, elevator and floor
            // requests send one message per object. Any type not listed in the switch gets no
            // reply.
            if (val.ObjectId == 0)
            {
                List<ParamClass> lstParms = new List<ParamClass>();
                SiLogger.LogMessage("Received Status Request for All Objects");  //Send back status of all objects
                SendGroupStatus(0, lstParms);
                SendKioskStatus(0, lstParms);
                SendElevatorStatus(0, lstParms);
                SendFloorStatus(0, 0, lstParms);
                if (lstParms.Count > 0)
                {
                    SendDNAStatusMessage(lstParms);
                }
            }
            else
            {
                switch (val.ObjectId.ObjectType())
                {
                    case TkeStatustype.Kiosk:
                        SiLogger.LogMessage("Received Status Request for Kiosk {0}", val.ObjectId.AsString());
                        // The kiosk key's zero fields act as wildcards inside SendKioskStatus, so
                        // one request can report several kiosks.
                        SendKioskStatus(val.ObjectId);
                        break;
                    case TkeStatustype.Elevator:
                        SiLogger.LogMessage("Received Status Request for Elevator {0}", val.ObjectId.AsString());
                        // The packed key is above 9, so SendElevatorStatus reduces it to its group
                        // number and reports every elevator of that group.
                        SendElevatorStatus(val.ObjectId);
                        break;
                    case TkeStatustype.Floor:
                        SiLogger.LogMessage("Received Status Request for Floor {0}", val.ObjectId.Landing());
                        // Group 0 is passed, so the landing is reported for every group that has
                        // it in the cache.
                        SendFloorStatus(0, val.ObjectId.Landing());
                        break;
                    case TkeStatustype.Group:
                        //GROUP: Send back group connect status and statuses for all floors, elevators and kiosks
                        SiLogger.LogMessage("Received Status Request for Group {0}", val.ObjectId.GroupNo());
                        List<ParamClass> lstParms = new List<ParamClass>();
                        int groupNo = val.ObjectId.GroupNo();
                        uint groupKey = groupNo.MakeGroupKey();
                        // Kiosks are sent one message each here, while group, elevator and floor
                        // statuses are collected into the single batch below.
                        SendKioskStatus(groupKey);
                        SendGroupStatus(groupNo, lstParms);
                        SendElevatorStatus(groupKey, lstParms);
                        SendFloorStatus(groupNo, 0, lstParms);
                        if (lstParms.Count > 0)
                        {
                            SendDNAStatusMessage(lstParms);
                        }
                        break;
                }
            }
        }

        //RemoveGroup
        private void HandleRemoveGroup(RemoveGroup val)
        {
            //We can ignore this since any floors assigned to this group will have been cleaned up
            SiLogger.LogMessage("Handled Remove Group: {0}", val.ObjectId);
        }

        //RemoveFloorGroup
        private void HandleRemoveFloorGroup(RemoveFloorGroup val)
        {
            SiLogger.LogMessage("Handled Remove Floor Group: {0}", val.FloorGroupNo);
        }

        //RemoveKiosk
        private void HandleRemoveKiosk(RemoveKiosk val)
        {
            // Logs only. The cache and kiosk matrices are left as they are.
            SiLogger.LogMessage("Handled Remove Kiosk: {0}-{1}", val.ObjectId.ItemId(), val.ObjectId);
        }

        //RemoveFloor
        private void HandleRemoveFloor(RemoveFloor val)
        {
            // Reloads assignments and refreshes kiosk matrices with group 0. No floor status is
            // sent.
            FlrCache.ReloadAssignments();
            CommManager.UpdateAllKiosksDefaultLandingMatrix(0);
            SiLogger.LogMessage("Handled Remove Floor: {0}", val.ObjectId.Landing());
        }

        //AddFloor
        private void HandleAddFloor(AddFloor val)
        {
            // Logs only. Unlike a changed or removed floor, this does not reload the cache.
            SiLogger.LogMessage("Handled Add Floor: {0} - {1}", val.ObjectId, val.ObjectId.Landing());
        }

        //ChangeFloor
        private void HandleChangeFloor(ChangeFloor val)
        {
            // The command's ObjectId is used directly as the floor number, not unpacked with
            // Landing() as in the other floor handlers.
            int floorNo = val.ObjectId;
            SiLogger.LogMessage("Handled Change Floor: {0}", floorNo);
            FlrCache.ReloadAssignments();

            // The reload comes first so GroupsWithFloor sees current assignments. Each group
            // holding the floor gets its kiosk matrices refreshed and a status for just that
            // floor.
            var groups = FlrCache.GroupsWithFloor(floorNo);
            foreach (int g in groups)
            {
                CommManager.UpdateAllKiosksDefaultLandingMatrix(g);
                SendFloorStatus(g, floorNo);
            }
        }

        //UnlockFloor {0.x.0}
        private void HandleUnlockFloor(UnlockFloor val)
        {
            SiLogger.LogMessage("Handled Unlock Floor: {0}.{1} - {2}", val.ObjectId.GroupNo(), val.ObjectId.Landing(), val.Expires);
            // The cache is changed first so the kiosk matrix and the status reply both show the
            // new state.
            FlrCache.UnlockFloor(val.ObjectId.GroupNo(), val.ObjectId.Landing(), val.Expires);
            CommManager.UpdateAllKiosksDefaultLandingMatrix(val.ObjectId.GroupNo());
            SendFloorStatus(val.ObjectId.GroupNo(), val.ObjectId.Landing());
        }

        //LockFloor
        private void HandleLockFloor(LockFloor val)
        {
            SiLogger.LogMessage("Handled Lock Floor: {0}.{1} - {2}", val.ObjectId.GroupNo(), val.ObjectId.Landing(), val.Expires);
            // Same order as unlocking: change the cache, refresh the kiosks, then report that
            // single floor's status.
            FlrCache.LockFloor(val.ObjectId.GroupNo(), val.ObjectId.Landing(), val.Expires);
            CommManager.UpdateAllKiosksDefaultLandingMatrix(val.ObjectId.GroupNo());
            SendFloorStatus(val.ObjectId.GroupNo(), val.ObjectId.Landing());
        }

        //ResumeNormalState
        private void HandleResumeNormalState(ResumeNormalState val)
        {
            SiLogger.LogMessage("Handled Resume Normal State: {0}.{1}", val.ObjectId.GroupNo(), val.ObjectId.Landing());
            // Clears the floor's locked or unlocked state in the cache, then refreshes the kiosks
            // and reports the floor, in the same order as lock and unlock.
            FlrCache.ResumeNormalState(val.ObjectId.GroupNo(), val.ObjectId.Landing());
            CommManager.UpdateAllKiosksDefaultLandingMatrix(val.ObjectId.GroupNo());
            SendFloorStatus(val.ObjectId.GroupNo(), val.ObjectId.Landing());
        }

        #endregion
    }
}
