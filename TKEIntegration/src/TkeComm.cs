/*
 * Runs a UDP link between this host and elevator group controllers, all on background tasks.
 * BeginBroadcast listens for group heartbeats and records each group's address; the first recorded
 * group starts the receive loop. BeginSendLoop drains a shared send queue to the groups, re-sends
 * packets that get no reply, broadcasts its own heartbeat and drops groups that have gone silent.
 * Inbound packets are acknowledged and turned into status events, queued messages or configuration
 * replies, and time zone changes cause landing matrices to be re-sent. The three tasks share the
 * concurrent collections and one cancellation source that only BeginBroadcast creates, so
 * BeginBroadcast has to run before the other two loops start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading; 
using System.Threading.Tasks;
using PrilaRio.Data.Model;
using PrilaRio.DNAFusion;
using PrilaRio.Utility;
using SmartInspectLogging;
using TKE.Api;
using TKE.Api.Extensions;
using TKE.Api.Inbound;
using TKE.Api.Outbound;

namespace TKEIntegration
{
    public class TkeComm
    {
        /// <summary>
        /// Heartbeat interval of the send loop, in milliseconds.
        /// </summary>
        private const int PollMs = 1000;
        /// <summary>
        /// Heartbeats are broadcast to 8038 and group heartbeats are heard on 8039. Data packets
        /// are received on 8040 and sent to each group's own address on 8041.
        /// </summary>
        private const int BroadcastPort = 8038;
        private const int BroadcastListenPort = 8039;
        private const int EsDataListenPort = 8040;
        private const int EsDataSendPort = 8041;
        /// <summary>
        /// A group whose SecondsSinceHeartBeat reaches this value is reported offline and removed
        /// on the next heartbeat tick of the send loop.
        /// </summary>
        private const int MaxPanelOfflineSeconds = 15;
        /// <summary>
        /// A tracked packet still unanswered this many milliseconds after its LastSentTime is
        /// queued again by the send loop.
        /// </summary>
        private const int MsBeforeAckNakShouldArrive = 1000;
        private DnaTimeZoneManager _dnaZoneManager;
        public DnaFloorAssignmentCache FloorCache;
        /// <summary>
        /// Created only by BeginBroadcast. All three loops check and await its token, and
        /// CancelCommunications cancels it.
        /// </summary>
        private CancellationTokenSource _cancelBroadcast;

        public DnaTimeZoneManager DnaZoneManager
        {
            get => _dnaZoneManager;
            set
            {
                // Setting a non-null manager subscribes TimeZoneChangeNotification, so zone
                // changes drive landing matrix updates and zone status events.
                _dnaZoneManager = value;
                if (value != null)
                    _dnaZoneManager.OnTimeZoneChange += TimeZoneChangeNotification;
            }
        }

        public bool LogHeartBeats { get; set; }
        public bool LogOutBound { get; set; }
        public bool ReceiveLoopRunning { get; set; }
        /// <summary>
        /// When true (the default), the send loop sleeps MinimumDelayBetweenXmit ms on every pass.
        /// When false, it sleeps only when the queue is empty.
        /// </summary>
        public bool AlwaysSlowSendLoop { get; set; }
        public int MinimumDelayBetweenXmit { get; set; }
        public bool LogGroupUpdates { get; set; }

        /// <summary>
        /// Consulted only when DefaultIp is asked for a broadcast address; the listen address still
        /// comes from the adapter scan.
        /// </summary>
        public IPAddress IPAddressOverride { get; set; }
        public event TkeHeartBeat OnLogCommunications;
        public event TkeLogMessage OnLogCommMessage;
        public event TkeHandleStatusMessage OnHandleStatus;
        /// <summary>
        /// Written by the receive loop, the send loop, HandleDedCardSwipe and public callers, and
        /// drained only by the send loop.
        /// </summary>
        private readonly ConcurrentQueue<TkeOutboundPacket> _sendQueue = new ConcurrentQueue<TkeOutboundPacket>();
        /// <summary>
        /// Group number to GroupStatus (address and last heartbeat). Filled by the broadcast
        /// listener and pruned by the send loop's offline sweep.
        /// </summary>
        private readonly ConcurrentDictionary<int, GroupStatus> _groups = new ConcurrentDictionary<int, GroupStatus>();
        /// <summary>
        /// Online flag per object id, taken from OnlineDedStatus packets and read by
        /// GetObjectStatus.
        /// </summary>
        private readonly ConcurrentDictionary<uint, bool> _objectCache = new ConcurrentDictionary<uint, bool>();
        /// <summary>
        /// Packets awaiting an ACK or NAK, keyed by PacketId. Entries leave on a reply or once the
        /// retry limit is reached.
        /// </summary>
        private readonly ConcurrentDictionary<uint, TkeOutboundPacket> _sentPackets = new ConcurrentDictionary<uint, TkeOutboundPacket>();
        /// <summary>
        /// User id to card number, attached to the next UserLocation packet for that user.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> _userCards = new ConcurrentDictionary<int, long>();

        public TkeComm()
        {
            LogGroupUpdates = false;
            IPAddressOverride = null;
            LogHeartBeats = false;
            LogOutBound = false;
            ReceiveLoopRunning = false;
            AlwaysSlowSendLoop = true;
            MinimumDelayBetweenXmit = 1;
        }

        ~TkeComm()
        {
            // Detaches the handler added by the DnaZoneManager setter.
            if (_dnaZoneManager != null)
                _dnaZoneManager.OnTimeZoneChange -= TimeZoneChangeNotification;
        }

        public void SetOverrideIpAddress(string addr)
        {
            // IPAddress.Parse throws on text that is not an address, so a bad value leaves the
            // previous override in place.
            IPAddressOverride = IPAddress.Parse(addr);
        }
        public IPAddress GroupAddress(int groupNo)
        {
            // Returns null when the group was never seen or has been pruned; the send loop
            // discards packets for such groups.
            return _groups.ContainsKey(groupNo) ? _groups[groupNo].Address : null;
        }

        /// <summary>
        /// Called for each heartbeat datagram from the broadcast listener. An unknown group, or a
        /// known group now at a new address, gets a fresh GroupStatus and an online status event.
        /// Otherwise only the heartbeat time is refreshed.
        /// </summary>
        public void UpdateGroupMaster(int groupNo, IPAddress address)
        {
            if (LogGroupUpdates)
                LogCommMessage($"UpdateGroupMaster({groupNo},{address.ToString()})");

            if (!_groups.TryGetValue(groupNo, out var group) || !group.Address.Equals(address))
            {
                group = _groups[groupNo] = new GroupStatus((byte)groupNo, address);
                // The flag prevents a second receive loop from starting. The receive task clears
                // it when its loop ends.
                if (!ReceiveLoopRunning)
                {
                    ReceiveLoopRunning = true;
                    LogCommMessage($"Spinning up Receive Loop for group: {groupNo}");
                    BeginReceiveLoop();
                }
                DoHandleStatus(new TkeStatus
                {
                    StatusType = TkeStatustype.Group, // This is the controller.
                    ObjectId = Util.MakeGroupKey(groupNo),
                    Online = true
                });
            }
            // Refreshing this on every heartbeat is what keeps the group out of the send loop's
            // offline sweep.
            group.LastHeartBeat = DateTime.Now;
        }

        public List<GroupStatus> ActiveGroups()
        {
            // Returns a snapshot list, so later changes to _groups do not show up in it.
            return _groups.Values.ToList();
        }

        public int GetObjectStatus(uint objectId)
        {
            // Result is -1 for an object never reported, 1 for online and 0 for offline.
            var rc = -1;
            if (_objectCache.ContainsKey(objectId))
                rc = _objectCache[objectId] ? 1 : 0;

            return rc;
        }

        public void QueueUpSendPacket(TkeOutboundPacket snd)
        {
            _sendQueue.Enqueue(snd);
        }

        public void AddUserCardMapping(int userId, long cardNumber)
        {
            // The latest card for a user wins. The mapping is used once and removed by the first
            // UserLocation packet for that user.
            _userCards.AddOrUpdate(userId, cardNumber, (key, oldvalue) => cardNumber);
        }

        public void CancelCommunications()
        {
            // Stops all three loops. Before BeginBroadcast has run there is no source, and nothing
            // happens.
            if (_cancelBroadcast != null)
                _cancelBroadcast.Cancel();
        }

        public void BeginSendLoop()
        {
            // Send loop: each pass sends at most one queued packet, checks for timed-out packets,
            // and once per PollMs broadcasts a heartbeat and prunes silent groups.
            Task.Run(() =>
            {
                // The broadcast endpoint is resolved once when the task starts, so a later
                // IPAddressOverride does not affect a running loop.
                var sendIp = new IPEndPoint(BroadcastAddress(), BroadcastPort);
                SiLogger.LogMessage("Beginning Send Loop on {0}", sendIp.ToString());
                try
                {
                    var heartbeatCounter = 0;
                    using (var udpSend = new UdpClient())
                    {
                        udpSend.EnableBroadcast = true;
                        udpSend.MulticastLoopback = false;
                        // Starting the deadline at the current tick makes the first heartbeat go
                        // out on the first pass.
                        var nextHeartBeat = Environment.TickCount;

                        while (!_cancelBroadcast.IsCancellationRequested)
                        {
                            if (_sendQueue.Count == 0 || AlwaysSlowSendLoop)
                                Thread.Sleep(MinimumDelayBetweenXmit);

                            try
                            {
                                // Nothing is dequeued while no group is known, so packets queued
                                // before the first group heartbeat wait in the queue rather than
                                // being dropped.
                                if (_groups.Count > 0 && _sendQueue.TryDequeue(out var outboundPkt))
                                {
                                    var groupIp = GroupAddress(outboundPkt.GroupNo);
                                    if (groupIp != null)
                                    {
                                        var rmEndPoint = new IPEndPoint(groupIp, EsDataSendPort);
                                        if ((TkePacketType)outboundPkt.Command == TkePacketType.CardSwipe) 
                                                SiLogger.LogMessage("Sending Cardswipe");

                                        var buffer = outboundPkt.BuildPacket();
                                        if (LogOutBound)
                                        {
                                            DoLogCommunications(new TkeCommunicationsArgs
                                            {
                                                RemoteHost = rmEndPoint,
                                                Buffer = buffer,
                                                Direction = TkeCommDir.OutBound
                                            });
                                        }
                                        var sent = outboundPkt.SendPacket(udpSend, rmEndPoint);
                                        SiLogger.LogMessage("Sent {0} bytes for packet Id {1} type {2}", 
                                            sent, outboundPkt.PacketId, ((TkePacketType)outboundPkt.Command).ToString());
                                        // ACK/NAK replies are sent once and never tracked. Every
                                        // other packet is kept in _sentPackets until answered, and
                                        // a resent packet already there is not added twice. Once
                                        // its Retries count reaches 3, this send is the last one
                                        // and tracking ends.
                                        if (!outboundPkt.IsAckNak)
                                        {
                                            if (outboundPkt.Retries < 3)
                                            {
                                                if (!_sentPackets.ContainsKey(outboundPkt.PacketId))
                                                    _sentPackets.TryAdd(outboundPkt.PacketId, outboundPkt);
                                            }
                                            else
                                            {
                                                // We've resent this packet the maximum allowed times, so we are now giving up.
                                                SiLogger.LogError("Packet ID {0} exceeded retry send limit", outboundPkt.PacketId);
                                                if (!_sentPackets.TryRemove(outboundPkt.PacketId, out _))
                                                    SiLogger.LogError("Error removing packet Id {0} from sent queue", outboundPkt.PacketId);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Packets for a group that is unknown or was pruned are
                                        // discarded without any retry.
                                        LogCommMessage(
                                            $"Dumping outboundPkt due to no group: {outboundPkt.GroupNo} ({outboundPkt.PacketId})");
                                    }
                                }
                                
                                // Check the Sent Packet queue for any packets that need to be resent.
                                if (!_sentPackets.IsEmpty)
                                {
                                    // A timed-out packet is flagged QueuedForRetry so later passes
                                    // don't queue it again while it waits in _sendQueue. For
                                    // example, a packet sent at 10:00:00.000 and still unanswered
                                    // at 10:00:01.001 is queued again.
                                    foreach (var pkt in _sentPackets.Values)
                                        if (!pkt.QueuedForRetry)
                                            if ((DateTime.Now - pkt.LastSentTime).TotalMilliseconds > MsBeforeAckNakShouldArrive)
                                            {
                                                pkt.QueuedForRetry = true;
                                                QueueUpSendPacket(pkt);
                                                SiLogger.LogWarning("Resending packet Id {0}, Retry number {1}",
                                                    pkt.PacketId, pkt.Retries);
                                            }
                                }

                                // The difference stays right when the tick count wraps past int.MaxValue.
                                if (Environment.TickCount - nextHeartBeat >= 0)
                                {
                                    // The next heartbeat is due PollMs after the current tick.
                                    nextHeartBeat = Environment.TickCount + PollMs;
                                    // The counter is post-incremented here, so both log lines fire
                                    // for heartbeats 1 through 60 only.
                                    if (heartbeatCounter++ < 60)
                                        SiLogger.LogMessage($"About to broadcast heartbeat {heartbeatCounter} to {sendIp.ToString()}");

                                    // The heartbeat is three zero bytes sent to the broadcast
                                    // endpoint.
                                    var buffer = new byte[3];
                                    udpSend.Send(buffer, 3,sendIp);

                                    if (heartbeatCounter <= 60)
                                        SiLogger.LogMessage($"Hearbeat {heartbeatCounter} successfully broadcast to {sendIp.ToString()}");

                                    // Take a moment to check for any groups that have not been heard from in a while. 
                                    var offlineGroups = new List<int>();
                                    // Silent groups are collected first, then reported and removed
                                    // in a second pass. A removed group that sends another
                                    // heartbeat is re-added by UpdateGroupMaster and reported
                                    // online again.
                                    foreach (var kvp in _groups)
                                    {
                                        if (kvp.Value.SecondsSinceHeartBeat >= MaxPanelOfflineSeconds)
                                        {
                                            offlineGroups.Add(kvp.Key);
                                            LogCommMessage($"Group {kvp.Key} is offline and no longer responding.");
                                        }

                                    }
                                    if (offlineGroups.Count > 0)
                                    {
                                        foreach (var offlineGroup in offlineGroups)
                                        {
                                            DoHandleStatus(new TkeStatus
                                            {
                                                StatusType = TkeStatustype.Group, // This is the controller.
                                                ObjectId = Util.MakeGroupKey(offlineGroup),
                                                Online = false
                                            });
                                            LogCommMessage($"Removing Group {offlineGroup} due to no activity");
                                            if (!_groups.TryRemove(offlineGroup, out _))
                                                LogCommMessage($"Failed to remove group from _groups: {offlineGroup}");
                                        }
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // An error in one pass is logged and the loop goes on. Only a
                                // failure outside the loop, such as creating the client, reaches
                                // the outer catch and ends the task.
                                LogCommMessage($"Send loop error: {ex.Message}");
                            }
                        }

                        udpSend.Close();
                        LogCommMessage($"Send loop closed");
                    }
                }
                catch (Exception e)
                {
                    SiLogger.LogException("Error on Send Loop (8038)", e);
                }
            });
        }

        public void BeginReceiveLoop()
        {
            // Receive loop: awaits one datagram at a time, logs it, ACKs it unless it is itself an
            // ACK/NAK, then dispatches on the packet's command.
            Task.Run(async () =>
            {
                // Binds to the address chosen by ListenAddress, which is IPAddress.Any when no
                // adapter qualifies.
                var recvIp = new IPEndPoint(ListenAddress(), EsDataListenPort);
                SiLogger.LogMessage("Beginning Receive Loop on {0}", recvIp.ToString());
                try
                {
                    using (var udpRecv = new UdpClient(recvIp))
                    {
                        udpRecv.EnableBroadcast = false;
                        while (!_cancelBroadcast.IsCancellationRequested)
                        {
                            try
                            {
                                SiLogger.LogMessage("ReceiveLoop: Waiting...");
                                // WithCancellation lets CancelCommunications end a pending wait.
                                // The resulting OperationCanceledException is caught below, and
                                // the while condition then ends the loop.
                                var received = await udpRecv.ReceiveAsync().WithCancellation(_cancelBroadcast.Token);
                                SiLogger.LogMessage($"ReceiveLoop: Done Waiting...Size is: {received.Buffer.Length}");

                                var inPkt = new TkeInboundPacket(received.Buffer);
                                // Every inbound data packet goes to OnLogCommunications. Broadcast
                                // heartbeats are passed on only when LogHeartBeats is set.
                                DoLogCommunications(new TkeCommunicationsArgs
                                {
                                    RemoteHost = received.RemoteEndPoint,
                                    packet = inPkt,
                                    Buffer = received.Buffer
                                });

                                // Just automatically ACK everything.
                                if (!inPkt.IsAckNak())
                                {
                                    // The ACK (code 0) echoes the inbound PacketId and group. It
                                    // goes through the same queue, so it waits behind packets
                                    // already queued.
                                    var ack = new TkeAckNakPacket(inPkt.PacketId, 0, inPkt.GroupNo);
                                    _sendQueue.Enqueue(ack);
                                }

                                switch ((TkePacketType) inPkt.Command)
                                {
                                    case TkePacketType.AckNak:
                                    {
                                        var isAck = inPkt.AckNak == 0;
                                        SiLogger.LogMessage("Received {0}{1} for packet Id {2}",
                                            isAck ? "ACK" : "NAK",
                                            isAck ? "" : $"({inPkt.AckNak})",
                                            inPkt.PacketId);
                                        // Both ACK and NAK clear the pending entry, so a NAK by
                                        // itself does not cause a resend.
                                        if (_sentPackets.ContainsKey(inPkt.PacketId))
                                        {
                                            if (!_sentPackets.TryRemove(inPkt.PacketId, out _))
                                                SiLogger.LogError("Unable to remove sent packet from queue. Packet Id={0}",
                                                    inPkt.PacketId);
                                            else
                                                SiLogger.LogMessage("Packet {0} removed from Sent Queue. Size = {1}",
                                                    inPkt.PacketId, _sentPackets.Count);
                                        }
                                        else
                                            SiLogger.LogWarning("Ack/Nak received, but Packet ID {0} is not in queue.", inPkt.PacketId);
                                    }
                                        break;

                                    case TkePacketType.OnlineDedStatus:
                                    {
                                        // When a device reports online, a configuration carrying
                                        // the current landing matrix is queued to that object.
                                        if (inPkt.OnlineStatus == DedStatus.On)
                                        {
                                            // Send a Configuration Packed, which contains the Landing Matrix of all the ZoneList sets.
                                            var cfg2 = new TkeConfiguration(inPkt.ObjectId);
                                            cfg2.FetchLandingMatrix(_dnaZoneManager);
                                            _sendQueue.Enqueue(cfg2);
                                        }

                                        // The cache entry is created or overwritten with the
                                        // latest online flag.
                                        if (!_objectCache.ContainsKey(inPkt.ObjectId))
                                        {
                                            if (!_objectCache.TryAdd(inPkt.ObjectId, inPkt.OnlineStatus == DedStatus.On))
                                                SiLogger.LogError("Error adding object {0} to cache.", inPkt.ObjectId);
                                        }
                                        else
                                        {
                                            var existing = _objectCache[inPkt.ObjectId];
                                            // TryUpdate compares against the value just read, so
                                            // it fails only if another thread changed the entry in
                                            // between.
                                            if (!_objectCache.TryUpdate(inPkt.ObjectId, inPkt.OnlineStatus == DedStatus.On,
                                                existing))
                                                SiLogger.LogError("Error updating object {0} to cache.", inPkt.ObjectId);
                                        }

                                        DoHandleStatus(new TkeStatus
                                        {
                                            StatusType = inPkt.IsElevator() ? TkeStatustype.Elevator : TkeStatustype.Kiosk,
                                            ObjectId = inPkt.ObjectId,
                                            Online = inPkt.OnlineStatus == DedStatus.On
                                        });
                                    }
                                        break;
                                    case TkePacketType.UserLocation:
                                    {
                                        // The stored card number is attached and the mapping
                                        // removed, so it applies to one location report only.
                                        if (_userCards.ContainsKey(inPkt.UserID))
                                        {
                                            inPkt.CardNumber = _userCards[inPkt.UserID];
                                            _userCards.TryRemove(inPkt.UserID, out _);
                                        }
                                        // The message is sent to DNA and the returned object is
                                        // disposed at once; no reply is used for location reports.
                                        Msmq.SendEvent(new DnaEvent(inPkt)).Dispose();
                                    }
                                        break;
                                    case TkePacketType.DedCardSwipe:
                                    {
                                        SiLogger.LogMessage($"DED Card Swipe: {inPkt.SwipeFormat} - {BitConverter.ToString(inPkt.SwipeData)}");
                                        // Awaited inline, so the next datagram is not read until
                                        // the swipe's database lookups and message exchange
                                        // finish.
                                        await HandleDedCardSwipe(inPkt.ObjectId, inPkt.SwipeFormat, inPkt.SwipeData);
                                    }
                                        break;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                LogCommMessage("Listener Canceled");
                            }
                            catch (Exception e)
                            {
                                // Any other per-datagram failure is logged and the loop keeps
                                // listening.
                                SiLogger.LogException("Listener Failed", e);
                            }
                        }

                        udpRecv.Close();
                        LogCommMessage("Listener closed.");
                    }
                    // Cleared only when the loop ends without an exception. If the outer catch
                    // runs, the flag stays true and UpdateGroupMaster will not start another loop.
                    ReceiveLoopRunning = false;
                }
                catch (Exception e)
                {
                    SiLogger.LogException("Error on ES Send Loop (8040)", e);
                }
            });
        }

        /// <summary>
        /// Listens for group heartbeats. It must run first, because it creates the cancellation
        /// source the other loops check.
        /// </summary>
        public void BeginBroadcast()
        {
            // Each call creates a new token source and clears the group table, so groups are
            // learned again from fresh heartbeats.
            _cancelBroadcast = new CancellationTokenSource();
            _groups.Clear();
            Task.Run(async () =>
            {
                var ipBroadcast = new IPEndPoint(ListenAddress(), BroadcastListenPort);
                SiLogger.LogMessage("Beginning Broadcast Listen Loop on {0}", ipBroadcast.ToString());

                try
                {
                    using (var udpBroadcast = new UdpClient(ipBroadcast))
                    {
                        udpBroadcast.EnableBroadcast = true;
                        udpBroadcast.MulticastLoopback = false;

                        while (!_cancelBroadcast.IsCancellationRequested)
                        {
                            try
                            {
                                var received = await udpBroadcast.ReceiveAsync().WithCancellation(_cancelBroadcast.Token);

                                // Datagrams of two bytes or fewer are ignored. Byte index 2 holds
                                // the group number, and the sender's IP becomes the group's
                                // address.
                                if (received.Buffer != null && received.Buffer.Length > 2)
                                {
                                    int groupNumber = received.Buffer[2];
                                    UpdateGroupMaster(groupNumber, received.RemoteEndPoint.Address);
                                }

                                // Heartbeats reach the log event only when LogHeartBeats is set.
                                if (LogHeartBeats && OnLogCommunications != null)
                                    OnLogCommunications(this, new TkeCommunicationsArgs
                                    {
                                        RemoteHost = received.RemoteEndPoint,
                                        Buffer = received.Buffer
                                    });
                            }
                            catch (OperationCanceledException)
                            {
                                LogCommMessage("Broadcast loop canceled");
                            }
                        }
                        udpBroadcast.Close();
                        LogCommMessage("Broadcast loop canceled");
                    }
                }
                catch (Exception e)
                {
                    // Failing to bind the listen port ends this task, so no groups are learned and
                    // the receive loop never starts.
                    SiLogger.LogException("Unable to open Broadcast Listener Port (8039)", e);
                }
            });
        }

        private void LogCommMessage(string msg)
        {
            // The event may have no subscribers, in which case the message is dropped.
            if (OnLogCommMessage != null)
                OnLogCommMessage(this, msg);
        }

        private void DoHandleStatus(TkeStatus sts)
        {
            // Status changes go only to OnHandleStatus subscribers; with none they are not
            // recorded anywhere.
            if (OnHandleStatus != null)
                OnHandleStatus(sts);
        }

        private void DoLogCommunications(TkeCommunicationsArgs args)
        {
            if (OnLogCommunications != null)
                OnLogCommunications(this, args);
        }

        /// <summary>
        /// For each group in the database, a changed time zone causes a landing matrix resend when
        /// the group's floors use that zone. Each floor with that zone also gets a Zone status
        /// showing whether the zone is active now. FloorCache must be set before a change arrives.
        /// </summary>
        private void TimeZoneChangeNotification(object sender, DnaTimeZoneChangeArgs args)
        {
            LogCommMessage($"CommObj - Time Zone change Detected: {args.TimeSet}-{args.TimeZone} ({(args.IsActive?"Active":"Inactive")})");

            using (var dbs = Dna.DNAFusionDB())
            {
                foreach (var grp in dbs.TKE_Groups)
                {
                    // First find out which of our Floors actually used this particular timezone at one point.
                    var usedTimes = FloorCache.UsedTimeZones(grp.GroupNo);
                    // The key is built from the changed set and zone numbers and used for both the
                    // used-zones check and the floor lookup.
                    var zone = DnaTimeZone.MakeKey(args.TimeSet, args.TimeZone);
                    if (usedTimes.Contains(zone))
                    {
                        // Something depends on this time zone. So send a new landing matrix to all kiosks.
                        UpdateAllKiosksDefaultLandingMatrix(grp.GroupNo);
                    }

                    // Send a status message to any Floor object that depends on this time zone.
                    var floors = FloorCache.FloorsWithZone(grp.GroupNo, zone, false);
                    // Activity is evaluated once at the current time, and that single result is
                    // sent for every matching floor.
                    var isActive = DnaZoneManager.IsTimeZoneActive(zone, DateTime.Now, 0);
                    foreach (var floorKey in floors)
                    {
                        DoHandleStatus(new TkeStatus
                        {
                            ObjectId = Util.MakeGroupFloorKey(grp.GroupNo, floorKey),
                            Online = isActive,
                            StatusType = TkeStatustype.Zone
                        });
                    }

                }
            }
        }

        /// <summary>
        /// This forces an update of ALL kiosk's default landing matrix that match the given Group - 
        /// it does that by simulating a DED online message.
        /// </summary>
        public void UpdateAllKiosksDefaultLandingMatrix(int groupNo)
        {
            // Without a zone manager there is no source for a landing matrix, so nothing is
            // queued.
            if (_dnaZoneManager == null)
                return;

            using (var dbs = Dna.DNAFusionDB())
            {
                // A groupNo of 0 selects kiosks of every group.
                foreach (var kiosk in dbs.TKE_Kiosk.Where(k=>  k.GroupNo == groupNo || groupNo == 0))
                {
                    SiLogger.LogMessage("Updating Kiosk Default Landing Matrix: {0}", kiosk.ObjectId.AsString());
                    var cfg = new TkeConfiguration(kiosk.ObjectId);
                    cfg.FetchLandingMatrix(_dnaZoneManager);
                    _sendQueue.Enqueue(cfg);
                }
            }

        }

        private long IpAddressToInt(IPAddress addr)
        {
            // Reads the four IPv4 bytes as a uint and passes them through the long overload of
            // NetworkToHostOrder. IntToIpAddress applies HostToNetworkOrder to the same long
            // width, so the two are used as a pair.
            return IPAddress.NetworkToHostOrder(BitConverter.ToUInt32(addr.GetAddressBytes(), 0));
        }
        private IPAddress IntToIpAddress(long nAddr)
        {
            return new IPAddress(IPAddress.HostToNetworkOrder(nAddr));
        }

        private IPAddress BroadcastAddress()
        {
            // Used as the destination of heartbeat broadcasts.
            return DefaultIp();
        }
        private IPAddress ListenAddress()
        {
            // Used as the local bind address for both UDP listeners.
            return DefaultIp(false);
        }


        /// <summary>
        /// Picks an address from Ethernet or Gigabit Ethernet adapters that are up and support
        /// IPv4. The choice order is: an adapter matching the configured name (or the fixed network
        /// when no name is set), then the first address on an adapter with a gateway, then a global
        /// default. Each call opens a database context to read the setting.
        /// </summary>
        private IPAddress DefaultIp(bool returnBroadCast = true, bool useMostLikely = true, bool showOnlyGateway = false)
        {
            long mostLikelyNetMask = 0;
            long mostLikelyIpAddress = 0;

            if (returnBroadCast && IPAddressOverride != null)
                return IPAddressOverride; // What we want, God Damn it!

            using (var dbs = Dna.DNAFusionDB())
            {
                IPAddress ip = null;

                // Make this robust. Accommodate NULL, empty DB, Key Present but no rows.
                string networkName = null;
                // A missing key, empty table or database error all leave networkName null, which
                // selects the fixed-network rule below.
                try
                {
                    networkName =
                    dbs.DNASettings
                    .Where(s => s.KeyName == "TKE" && s.SettingName == "Network Interface Name")
                    .Select(s => s.StringSetting1)
                    .FirstOrDefault();
                }
                catch (Exception ex)
                {
                    SiLogger.LogException("Opening DB", ex);
                }

                var adapters = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface adapter in adapters)
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                        adapter.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) continue;

                    if (adapter.OperationalStatus != OperationalStatus.Up || !adapter.Supports(NetworkInterfaceComponent.IPv4))
                        continue;

                    var adapterProps = adapter.GetIPProperties();

                    foreach (UnicastIPAddressInformation uni in adapterProps.UnicastAddresses)
                    {
                        // Find IP4 Addresses that have an appropriate Netmask AND a Broadcast Address(IE: Not a local loopback)
                        var gateway = adapterProps.GatewayAddresses.FirstOrDefault();
                        if (showOnlyGateway && gateway == null)
                            continue;


                        if (uni.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        // Both values go through IpAddressToInt, so network and the broadcast
                        // value are formed in that same long representation.
                        var ipAddr = IpAddressToInt(uni.Address);
                        var netMask = IpAddressToInt(uni.IPv4Mask);
                        var network = ipAddr & netMask;
                        var broadcastAddress = (network | (~(netMask | 0xFFFFFFFF)));

                        // if last mask is zero, then this is our first time through, so accept ANY result. 
                        if (mostLikelyNetMask == 0 && gateway!= null)
                        {
                            mostLikelyNetMask = broadcastAddress;
                            mostLikelyIpAddress = ipAddr;
                        }

                        // returnBroadCast picks between the computed broadcast value and the
                        // adapter's own address.
                        if (string.IsNullOrEmpty(networkName) && network == -(4564398222339997696))
                        {
                            // No Specific network adapter is specified in the DNA Settings Table, 
                            // so we are going to use a 192.168.1.x network address as a convention.
                            
                            ip = returnBroadCast ? IntToIpAddress(broadcastAddress) : IntToIpAddress(ipAddr);
                            // The break ends only this adapter's address loop. Later adapters are
                            // still scanned, and a later match replaces ip.
                            break;
                        }

                        // The configured name is compared ordinally (case-sensitive) with the
                        // adapter's Description, not its Name.
                        if (networkName != null && string.Compare(networkName, adapter.Description, StringComparison.Ordinal) == 0)
                        {
                            ip = returnBroadCast ? IntToIpAddress(broadcastAddress) : IntToIpAddress(ipAddr);
                            break;
                        }
                    }
                }
                if (ip == null)
                {
                    // The fallback pair is used only when both parts were recorded.
                    if (useMostLikely && mostLikelyNetMask != 0 && mostLikelyIpAddress != 0)
                    {
                        ip = returnBroadCast ? IntToIpAddress(mostLikelyNetMask) : IntToIpAddress(mostLikelyIpAddress);
                    }
                    else
                    {
                        // With no usable adapter, broadcasts go to the limited broadcast address
                        // and listeners bind to all interfaces.
                        ip = returnBroadCast ? IPAddress.Parse("255.255.255.255") : IPAddress.Any;
                    }
                }
                return ip;
            }
        }


        ///<summary>
        /// DED Card swipe messages are sent directly from a kiosk to here, and this function handles them.
        ///</summary>
        private async Task HandleDedCardSwipe(uint objectId, int cardFormatLength, byte[] bitStream)
        {

            // Resolves the swipe to a kiosk and a key card, then queues a configuration reply to
            // the kiosk. An unknown kiosk or card is logged and gets no reply.
            using (var dbs = Dna.DNAFusionDB())
            {
                // The floor is included because both branches below read TKE_Floor.FloorNo.
                var kiosk = await dbs.TKE_Kiosk.Include(k=> k.TKE_Floor).FirstOrDefaultAsync(kf => kf.DedObjectNumber == objectId);

                // The first 8 bytes of the swipe data are read as a UInt64 in machine byte order.
                // BitConverter throws when fewer than 8 bytes are present, and the receive loop's
                // catch logs it.
                var cardNumber = BitConverter.ToUInt64(bitStream, 0);
                if (kiosk == null)
                {
                    SiLogger.LogWarning("Error finding TKE Kiosk ({0}). Card Swipe {1} not recognized.", (int)objectId, cardNumber);
                }
                else
                {
                    // The card is matched on Num1 only.
                    var keyCard = await dbs.Keycards.FirstOrDefaultAsync(kc => kc.Num1 == cardNumber);

                    if (keyCard == null)
                    {
                        SiLogger.LogWarning("Error finding Key Card for Kiosk ({0}). Card Swipe {1} not recognized.", objectId, cardNumber);
                    }
                    else
                    {
                        SiLogger.LogMessage("Kiosk Swipe: GrpNo[{0}] FloorNo[{1}] KioskNo[{2}] Location[{3}] CardNumber[{4}] IsOutbound[{5}]", kiosk.GroupNo, kiosk.TKE_Floor.FloorNo, kiosk.KioskNo, kiosk.Orientation, cardNumber, kiosk.IsInbound);

                        // Inbound kiosks ask DNA for access and send back the permitted buttons.
                        // Outbound kiosks get a fixed call registration.
                        if (kiosk.IsInbound)
                        {
                            // first we need to ask Dna to see if this card is allowed to ride on this elevator.
                            var evt = new DnaEvent(DnaMessageEventType.PassThru, DateTime.Now)
                            {
                                GroupNo = (byte)kiosk.GroupNo,
                                FloorNo = (byte)kiosk.TKE_Floor.FloorNo,
                                KioskNo = (byte)kiosk.KioskNo,
                                Location = (uint)kiosk.Orientation,
                                LocationType = 0,
                                CardNumber = cardNumber
                            };
                            // CorrectLevel decides whether the response's button array is copied
                            // into the configuration. The configuration is queued either way, with
                            // no button array when access is refused.
                            using (var respMsg = Msmq.SendEvent(evt))
                            {
                                var isClearForLevel = respMsg.CorrectLevel;
                                var btnList = isClearForLevel ? respMsg.GetReadOnlyButtonArray() : null;

                                SiLogger.LogMessage("Level: {0} - Floors:{1}", isClearForLevel, btnList != null?string.Join(",",btnList.Where(f => f > 0).Select(f => f.ToString()).ToArray()):"No Floor List");
                                respMsg.Dispose();
                                var cfg = new TkeConfiguration(objectId);
                                if (isClearForLevel)
                                   cfg.SetButtonArray(btnList);

                                _sendQueue.Enqueue(cfg);
                            }
                        }
                        else // Outbound: Set Call registration and User IDs
                        {
                            // The byte casts keep only the low byte of the group and floor
                            // numbers.
                            ushort groupNo = (byte)kiosk.GroupNo;
                            ushort floorNo = (byte)kiosk.TKE_Floor.FloorNo;
                            var cfg = new TkeConfiguration(objectId);

                            SiLogger.LogMessage("Sending Out Bound Call: Grp[{0}] Flr[{1}]", groupNo, floorNo);

                            // Seventy-two entries, all with the same value.
                            cfg.SetButtonArray(new ushort[]
                            {
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020,
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020,
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020,
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020,
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020,
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020,
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020,
                                0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020, 0x2020,0x2020,0x2020
                            });
                            // Group in the top byte, floor number in the low bits: group 2 and
                            // floor 5 give 0x02000005.
                            var addr = (uint) groupNo << 24 | kiosk.TKE_Floor.FloorNo;
                            cfg.SetLandingAddress((uint) addr);
                            // Eleven values of the same form, for numbers 2 through 12 in this
                            // group.
                            cfg.SetCallRegistration(new List<uint>
                            {
                                (uint)groupNo << 24 | 2,
                                (uint)groupNo << 24 | 3,
                                (uint)groupNo << 24 | 4,
                                (uint)groupNo << 24 | 5,
                                (uint)groupNo << 24 | 6,
                                (uint)groupNo << 24 | 7,
                                (uint)groupNo << 24 | 8,
                                (uint)groupNo << 24 | 9,
                                (uint)groupNo << 24 | 10,
                                (uint)groupNo << 24 | 11,
                                (uint)groupNo << 24 | 12
                            });
                            // A fixed list of four user ids, ending with 0.
                            cfg.SetUserIds(new List<uint>
                            {
                                1U,
                                2U,
                                3U,
                                0U
                            });
                            // Sent to the swiping kiosk by its objectId through the shared send
                            // queue.
                            _sendQueue.Enqueue(cfg);


                        }
                    }
                }
            }
        }
    }
}
