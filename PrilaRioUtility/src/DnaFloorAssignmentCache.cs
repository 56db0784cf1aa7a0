/*
 * Caches the database's floor-to-time-zone assignments in three lists and answers lookups from
 * them: floor rows for access levels, group floor rows and kiosk floor rows. Each public query
 * except GetCardLandingMatrix first loads the lists if no load has completed, and
 * ReloadAssignments forces a fresh read. LockFloor, UnlockFloor and ResumeNormalState change the
 * matching cached group rows and then the matching TKE_GroupFloors row, all under the same lock.
 * GetCardLandingMatrix takes the card's rows from AssignedFloors and asks the time zone manager
 * which time zones are active, giving front and rear landing bitmaps. Every read and write of the
 * lists holds _accessLock, and since C# locks are re-entrant, methods that call each other while
 * holding it do not deadlock.
 */
using PrilaRio.Data.Model;
using PrilaRio.DNAFusion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.Utility
{
    public class DnaFloorAssignmentCache
    {
        /// <summary>
        /// Rows built from access levels, floor groups and floors, each with group, door, kiosk,
        /// floor and resolved front and rear time zones; AssignedFloors is the only reader,
        /// filtering by group and kiosk. Null until the first load.
        /// </summary>
        internal List<FloorAssignments> Floorassignments;
        /// <summary>
        /// Group floor rows with DoorId and KioskId fixed at 0 and carrying override state; this is
        /// the only list that the lock, unlock and resume methods change.
        /// </summary>
        internal List<FloorAssignments> GroupFloorAssignments;
        /// <summary>
        /// Kiosk floor rows whose KioskId packs group, floor, kiosk number and location; only
        /// UsedTimeZones reads this list.
        /// </summary>
        internal List<FloorAssignments> KioskFloorAssignments;

        /// <summary>
        /// Set to false at the start of every load and to true only after all three queries have
        /// returned, so a load that throws leaves it false and the next query tries again.
        /// </summary>
        private bool AssignmentsLoaded { get; set; }
        /// <summary>
        /// Used only by GetCardLandingMatrix to test whether a time zone is active.
        /// </summary>
        private DnaTimeZoneManager _mgr;

        /// <summary>
        /// Guards all three lists and the loaded flag during loading, reading and override changes.
        /// </summary>
        private readonly object _accessLock = new object();

        public DnaFloorAssignmentCache(DnaTimeZoneManager mgr)
        {
            AssignmentsLoaded = false;
            _mgr = mgr;
        }

        /// <summary>
        /// Reloads whether or not a load has already completed.
        /// </summary>
        public void ReloadAssignments()
        {
            LoadAssignments();
        }

        /// <summary>
        /// Collects front and rear time zones of the group from both the group and the kiosk lists.
        /// Rear zones of 0, which the load queries give floors without a rear, are kept. Example:
        /// group rows with front 5 and 5 and rear 0, plus a kiosk row with front 5 and rear 7, give
        /// [5, 0, 7].
        /// </summary>
        public List<uint> UsedTimeZones(int groupNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            List<uint> idList = null;
            lock (_accessLock)
            {
                // Each of the four parts is de-duplicated on its own; the Distinct on the return
                // then removes values that appear in more than one part.
                idList = (from f in GroupFloorAssignments where f.GroupID == groupNo select f.FrontTZ).Distinct().ToList();
                idList.AddRange((from f in GroupFloorAssignments where f.GroupID == groupNo select f.RearTZ).Distinct());
                idList.AddRange((from f in KioskFloorAssignments where f.GroupID == groupNo select f.FrontTZ).Distinct());
                idList.AddRange((from f in KioskFloorAssignments where f.GroupID == groupNo select f.RearTZ).Distinct());
            }

            return idList.Distinct().ToList();
        }

        /// <summary>
        /// Returns the distinct floor numbers of the group whose front time zone, or rear time zone
        /// when useRear is true, equals timeZone. Only group rows are searched, not kiosk rows.
        /// </summary>
        public List<int> FloorsWithZone(int groupNo, uint timeZone, bool useRear = false)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            lock (_accessLock)
            {
                if (useRear)
                    return (from f in GroupFloorAssignments where f.GroupID == groupNo && f.RearTZ == timeZone select f.FloorNo).Distinct().ToList();
                else
                    return (from f in GroupFloorAssignments where f.GroupID == groupNo && f.FrontTZ == timeZone select f.FloorNo).Distinct().ToList();
            }
        }

        /// <summary>
        /// The returned list is new, but its elements are the cached objects, so later override
        /// changes made by LockFloor, UnlockFloor or ResumeNormalState show through it.
        /// </summary>
        public List<FloorAssignments> GroupFloors(int groupNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            lock (_accessLock)
            {
                return (from f in GroupFloorAssignments where f.GroupID == groupNo select f).ToList();
            }
        }

        /// <summary>
        /// No Distinct here, so a group with two rows for the same floor is listed twice.
        /// </summary>
        public List<int> GroupsWithFloor(int floorNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            lock (_accessLock)
            {
                return (from f in GroupFloorAssignments where f.FloorNo == floorNo select f.GroupID).ToList();
            }
        }

        /// <summary>
        /// Sets Override to 1 with the given expiry on every cached group row for this group and
        /// floor, then on the first matching TKE_GroupFloors row. If no database row matches, only
        /// the cache changes. The cache is written first, so if SaveChanges throws, the cached rows
        /// already hold the new values.
        /// </summary>
        public void UnlockFloor(int groupNo, int floorNo, DateTime? expires)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            lock (_accessLock)
            {
                //Update the flat list first 
                foreach (FloorAssignments fa in from f in GroupFloorAssignments where f.GroupID == groupNo && f.FloorNo == floorNo select f)
                {
                    fa.Override = 1;
                    fa.OverrideExpires = expires;
                }

                //Update the db as well
                using (dnaModel spm = Dna.DNAFusionDB())
                {
                    TKE_GroupFloors fa = spm.TKE_GroupFloors.FirstOrDefault(f => f.GroupNo == groupNo && f.FloorNo == floorNo);
                    if (fa != null)
                    {
                        fa.Override = 1;
                        fa.OverrideExpires = expires;
                        spm.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as UnlockFloor but writes Override -1, in the cache and in the first matching
        /// database row.
        /// </summary>
        public void LockFloor(int groupNo, int floorNo, DateTime? expires)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            lock (_accessLock)
            {
                //Update the flat list first            
                foreach (FloorAssignments fa in from f in GroupFloorAssignments where f.GroupID == groupNo && f.FloorNo == floorNo select f)
                {
                    fa.Override = -1;
                    fa.OverrideExpires = expires;
                }

                //Update the db as well
                using (dnaModel spm = Dna.DNAFusionDB())
                {
                    TKE_GroupFloors fa = spm.TKE_GroupFloors.FirstOrDefault(f => f.GroupNo == groupNo && f.FloorNo == floorNo);
                    if (fa != null)
                    {
                        fa.Override = -1;
                        fa.OverrideExpires = expires;
                        spm.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Writes Override 0 and clears the expiry in the cached rows and the first matching
        /// database row, with the same ordering as UnlockFloor.
        /// </summary>
        public void ResumeNormalState(int groupNo, int floorNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            lock (_accessLock)
            {
                //Update the flat list first            
                foreach (FloorAssignments fa in from f in GroupFloorAssignments where f.GroupID == groupNo && f.FloorNo == floorNo select f)
                {
                    fa.Override = 0;
                    fa.OverrideExpires = null;
                }

                //Update the db as well
                using (dnaModel spm = Dna.DNAFusionDB())
                {
                    TKE_GroupFloors fa = spm.TKE_GroupFloors.FirstOrDefault(f => f.GroupNo == groupNo && f.FloorNo == floorNo);
                    if (fa != null)
                    {
                        fa.Override = 0;
                        fa.OverrideExpires = null;
                        spm.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Both bitmaps start with all 129 bits (indexes 0 to 128) true, and a bit is cleared for
        /// each floor with an active time zone at this moment. A floor number outside 0 to 128
        /// makes BitArray.Set throw. When a floor has several rows, a state already true is not
        /// looked at again, while a false one is recomputed, so any active row wins. Example: floor
        /// 3 with one row on an inactive zone and one on an active zone gives floorFrontStates[3]
        /// true, so FrontMatrix bit 3 ends false.
        /// </summary>
        public void GetCardLandingMatrix(int keycardId, uint kioskId, out BitArray FrontMatrix, out BitArray RearMatrix)
        {
            FrontMatrix = new BitArray(129, true);
            RearMatrix = new BitArray(129, true);
            Dictionary<uint, bool> tzStates = new Dictionary<uint, bool>();
            Dictionary<int, bool> floorFrontStates = new Dictionary<int, bool>();
            Dictionary<int, bool> floorRearStates = new Dictionary<int, bool>();

            lock (_accessLock)
            {
                // A null result, meaning the card has no groups, leaves both bitmaps all true.
                // AssignedFloors takes _accessLock again, which is allowed because the lock is
                // re-entrant.
                List<FloorAssignments> fa = AssignedFloors(keycardId, kioskId);
                if (fa != null)
                {
                    // One timestamp is read once and used for every row, so all floors are judged
                    // at the same instant.
                    DateTime now = DateTime.Now;
                    foreach (FloorAssignments f in fa)
                    {
                        int fNo = f.FloorNo;
                        if (!floorFrontStates.ContainsKey(fNo) || (!floorFrontStates[fNo]))
                        {
                            bool tzState = false;
                            if (tzStates.ContainsKey(f.FrontTZ))
                            {
                                tzState = tzStates[f.FrontTZ];
                            }
                            else
                            {
                                tzState = _mgr.IsTimeZoneActive(f.FrontTZ, now, 0); 
                            }
                            floorFrontStates[fNo] = tzState;
                        }

                        // A RearTZ of 0, which the load queries give floors without a rear, skips
                        // the rear check, so that floor's rear bit stays true.
                        if (f.RearTZ > 0)
                        {
                            if (!floorRearStates.ContainsKey(fNo) || (!floorRearStates[fNo]))
                            {
                                bool tzState = false;
                                if (tzStates.ContainsKey(f.RearTZ))
                                {
                                    tzState = tzStates[f.RearTZ];
                                }
                                else
                                {
                                    tzState = _mgr.IsTimeZoneActive(f.RearTZ, now, 0);
                                }
                                floorRearStates[fNo] = tzState;
                            }
                        }
                    }
                }
            }

            // Only active floors clear a bit; inactive floors and floors with no rows leave their
            // bits true.
            foreach (KeyValuePair<int, bool> kvp in floorFrontStates)
            {
                if (kvp.Value)
                {
                    FrontMatrix.Set(kvp.Key, false);
                }
            }

            foreach (KeyValuePair<int, bool> kvp in floorRearStates)
            {
                if (kvp.Value)
                {
                    RearMatrix.Set(kvp.Key, false);
                }
            }
        }

        /// <summary>
        /// Reads the card's group IDs from PersonnelGroupAccessLevels on every call, then filters
        /// the access-level rows by those groups and by kioskId. Returns null when the card has no
        /// groups, and an empty list when it has groups but none match.
        /// </summary>
        public List<FloorAssignments> AssignedFloors(int keycardId, uint kioskId)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }

            List<FloorAssignments> fa = null;
            lock (_accessLock)
            {
                using (dnaModel spm = Dna.DNAFusionDB())
                {
                    List<int> groupIds = (from a in spm.PersonnelGroupAccessLevels where a.KeyCardID == keycardId select a.GroupID).ToList();
                    if (groupIds.Count > 0)
                    {
                        fa = (from fassignment in Floorassignments where groupIds.Contains(fassignment.GroupID) && fassignment.KioskId == kioskId select fassignment).ToList();
                    }
                }
            }
           
            return fa;
        }

        #region Private
        /// <summary>
        /// Empties any existing lists, then replaces all three with the results of three raw SQL
        /// queries mapped onto FloorAssignments. If a query throws, the lists that are already
        /// emptied or replaced stay that way, and the loaded flag stays false.
        /// </summary>
        private void LoadAssignments()
        {
            lock (_accessLock)
            {
                AssignmentsLoaded = false;
                if (Floorassignments != null)
                {
                    Floorassignments.Clear();
                }
                if (GroupFloorAssignments != null)
                {
                    GroupFloorAssignments.Clear();
                }
                if (KioskFloorAssignments != null)
                {
                    KioskFloorAssignments.Clear();
                }

                using (dnaModel spm = Dna.DNAFusionDB())
                {
                    // A floor group time zone of 0 falls back to the floor's default unlock time
                    // zone, and floors without a rear get RearTZ 0. Only access levels whose
                    // ValidFrom has passed are kept, and their ValidTo must be either before
                    // 2000-01-01 01:00, which is treated as open-ended, or not yet reached. Only
                    // AccessLevelGroup rows with SrcSystem 10 are used. Override columns are not
                    // selected here.
                    Floorassignments = spm.Database.SqlQuery<FloorAssignments>(@"SELECT AG.GroupID
                                                                        ,LFG.DoorId
                                                                        ,LFG.KioskId
            	                                                        ,FGF.FloorNo
           	                                                        	,CASE 
	                                                                       WHEN FGF.FrontTZ = 0
	                                                                         THEN F.FrontUnlockTZ
	                                                                       ELSE FGF.FrontTZ
                                                                         END [FrontTZ]
            	                                                        ,CASE 
            		                                                        WHEN F.HasRear = 0
            			                                                        THEN 0
            	                                                            WHEN FGF.RearTZ = 0
            	                                                                THEN F.RearUnlockTZ
            		                                                        ELSE FGF.RearTZ
            	                                                        END [RearTZ]
                                                                        FROM [TKE.LevelFloorGroups] LFG
                                                                        INNER JOIN [TKE.AccessLevel] AL ON (LFG.LevelKey = AL.ID)
                                                                        INNER JOIN [TKE.FloorGroupFloors] FGF ON (LFG.FloorGroupId = FGF.ID)
                                                                        INNER JOIN [TKE.FloorGroups] FG ON (FGF.ID = FG.Id)
                                                                        INNER JOIN [TKE.Floors] F ON (FGF.FloorNo = F.FloorNo)
                                                                        INNER JOIN [AccessLevelGroup] AG ON (
            		                                                        AL.ID = AG.SSPAccessLevel
            		                                                        AND SrcSystem = 10
            		                                                        )
                                                                        WHERE 
            	                                                        AL.ValidFrom <= GETDATE()
            	                                                        AND (AL.ValidTo < '2000-01-01 01:00:00' OR AL.ValidTo >= GETDATE())").ToList();

                    // Uses the same fallback to the floor's default time zones as the access-level
                    // query, and also reads the stored override value and expiry for each group
                    // and floor.
                    GroupFloorAssignments = spm.Database.SqlQuery<FloorAssignments>(@"SELECT GF.GroupNo [GroupId]
                                                                            ,0 [DoorId]
                                                                            ,0 [KioskId]
            	                                                            ,GF.FloorNo
            	                                                            ,CASE 
            		                                                            WHEN GF.FrontUnlockTZ = 0
            			                                                            THEN F.FrontUnlockTZ
            		                                                            ELSE GF.FrontUnlockTZ
            		                                                            END [FrontTZ]
            	                                                            ,CASE 
            		                                                            WHEN F.HasRear = 0
            			                                                            THEN 0
            		                                                            WHEN GF.RearUnlockTZ = 0
            			                                                            THEN F.RearUnlockTZ
            		                                                            ELSE GF.RearUnlockTZ
            		                                                            END [RearTZ]
                                                                            ,OverRide
                                                                            ,OverRideExpires		
                                                                            FROM [TKE.GroupFloors] GF
                                                                            INNER JOIN [TKE.Floors] F ON (GF.FloorNo = F.FloorNo)
                                                                            ").ToList();

                    // KioskId packs GroupNo into bits 24 and up, FloorNo into bits 16 to 23,
                    // KioskNo into bits 8 to 15 and Location into the low byte; GroupNo 2, FloorNo
                    // 5, KioskNo 1 and Location 3 give 0x02050103. The landing, not the floor,
                    // becomes FloorNo.
                    KioskFloorAssignments = spm.Database.SqlQuery<FloorAssignments>(@"SELECT KF.GroupNo [GroupId]
                                                                                    ,0 [DoorId]
                                                                                    ,((KF.GroupNo * 0x1000000) | (KF.FloorNo * 0x10000) | (KF.KioskNo * 0x100) | KF.Location) [KioskId]
                                                                                    ,KF.Landing [FloorNo]
                                                                                    ,CASE 
                                                                                        WHEN KF.FrontUnlockTZ = 0
            	                                                                            THEN F.FrontUnlockTZ
                                                                                        ELSE KF.FrontUnlockTZ
                                                                                        END [FrontTZ]
                                                                                    ,CASE 
                                                                                        WHEN F.HasRear = 0
            	                                                                            THEN 0
                                                                                        WHEN KF.RearUnlockTZ = 0
            	                                                                            THEN F.RearUnlockTZ
                                                                                        ELSE KF.RearUnlockTZ
                                                                                        END [RearTZ]
                                                                                    ,OverRide
                                                                                    ,OverRideExpires		
                                                                                    FROM [TKE.KioskFloors] KF
                                                                                    INNER JOIN [TKE.Floors] F ON (KF.FloorNo = F.FloorNo)").ToList();

                    // Reached only after all three queries have returned.
                    AssignmentsLoaded = true;

                }
            }
        }
        
        #endregion

    }
}
