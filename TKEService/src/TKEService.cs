/*
 * Wraps one TkeIntegration instance as a service that can be started and stopped. Start first sets
 * default logging and send-pacing options on its CommManager. It then opens the database, adds any
 * missing kiosk columns and the floor table, reads TKE settings rows that override those defaults,
 * and loads AppSettings. Only after that does it start the integration. A database failure is
 * logged and startup continues with whatever options are already set. The two handlers subscribed
 * in Start pass communication events to SiLogger, and Stop removes them before stopping the
 * integration.
 */
using PrilaRio.Data.Model;
using PrilaRio.DNAFusion;
using SmartInspectLogging;
using System;
using System.Linq;
using TKE.Api;
using TKEIntegration;

namespace TKEService
{
    public class TkeService
    {
        /// <summary>
        /// Start and Stop both act on this one instance, so the options and handlers set in Start
        /// are the ones Stop tears down.
        /// </summary>
        private readonly TkeIntegration _tkeIntegration;

        public TkeService()
        {
            _tkeIntegration = new TkeIntegration();
        }

        public bool Start()
        {
            // These defaults stay in effect when the matching settings row is missing or when the
            // database step throws before reaching it.
            _tkeIntegration.CommManager.LogHeartBeats = false;
            _tkeIntegration.CommManager.LogOutBound = true;
            _tkeIntegration.CommManager.LogGroupUpdates = false;
            _tkeIntegration.CommManager.MinimumDelayBetweenXmit = 1;
            _tkeIntegration.CommManager.AlwaysSlowSendLoop = true;
            // These handlers are removed in Stop. Calling Start twice without a Stop would
            // subscribe them twice, and each event would then be logged twice.
            _tkeIntegration.CommManager.OnLogCommunications += CommManagerOnLogCommunications;
            _tkeIntegration.CommManager.OnLogCommMessage += CommManagerLogMessage;

            using (var db = Dna.DNAFusionDB())
            {
                try
                {
                    // Each block checks the catalog before changing anything, so the batch can run
                    // on every start. UseRegisterCall and UseDEDCardSwipe are added as int with a
                    // default of 0, Description as nullable, and the KioskFloors table is created,
                    // each only when it is missing.
                    String cmd = @"IF NOT EXISTS (SELECT O.Name,C.name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                                WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name = 'UseRegisterCall' AND O.Name = 'TKE.Kiosk')
                                BEGIN
                                  ALTER TABLE [TKE.Kiosk] ADD UseRegisterCall [int] NOT NULL CONSTRAINT [DF_TKE.Kiosk_UseRegisterCall] DEFAULT ((0));
                                END

                                IF NOT EXISTS (SELECT O.Name,C.name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                                               WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name = 'UseDEDCardSwipe' AND O.Name = 'TKE.Kiosk')
                                BEGIN
                                  ALTER TABLE [TKE.Kiosk] ADD UseDEDCardSwipe [int] NOT NULL CONSTRAINT [DF_TKE.Kiosk_UseDEDCardSwipe] DEFAULT ((0));
                                END;

                                IF NOT EXISTS (SELECT O.Name,C.name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID
                                               WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name = 'Description' AND O.Name = 'TKE.Kiosk')
                                BEGIN
                                  ALTER TABLE [TKE.Kiosk] ADD Description VarChar(255) NULL;    ;
                                END;

                                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[TKE.KioskFloors]') AND type in (N'U'))
                                BEGIN
                                  CREATE TABLE [dbo].[TKE.KioskFloors](
                                    [GroupNo] [int] NOT NULL,
                                    [FloorNo] [int] NOT NULL,
                                    [KioskNo] [int] NOT NULL,
                                    [Location] [int] NOT NULL,
	                                [Landing] [int] NOT NULL,
                                    [FrontUnlockTZ] [int] NOT NULL,
                                    [RearUnlockTZ] [int] NOT NULL,
                                    [OverRide] [int] NOT NULL,
                                    [OverRideExpires] [datetime] NULL,
                                   CONSTRAINT [PK_TKE.KioskFloors] PRIMARY KEY CLUSTERED 
                                  (
                                    [GroupNo] ASC,
                                    [FloorNo] ASC,
                                    [KioskNo] ASC,
                                    [Location] ASC,
                                    [Landing] ASC
                                  )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
                                  ) ON [PRIMARY]
                                END
                        ";

                    // The server's reported count is logged as it is. If the batch throws, control
                    // jumps to the catch below and every settings read is skipped.
                    var rc = db.Database.ExecuteSqlCommand(cmd);
                    SiLogger.LogMessage(
                        $"Updated TKE Tables to ensure they have the latest columns in place - Return Code is ({rc})");

                    // A value that is null, empty or whitespace leaves IPAddressOverride
                    // untouched.
                    var ipoverride = db.DNASettings.Where(s => s.KeyName == "TKE" && s.SettingName == "IPOverride")
                        .Select(s => s.StringSetting1)
                        .FirstOrDefault();
                    if (!String.IsNullOrWhiteSpace(ipoverride))
                    {
                        _tkeIntegration.CommManager.SetOverrideIpAddress(ipoverride);
                    }

                    // Each flag below is set true only when ValueSetting1 equals 1. Any other
                    // value sets it false, and a missing row keeps the default from the top of
                    // Start.
                    DNASetting setting;
                    setting = db.DNASettings.FirstOrDefault(s => s.KeyName == "TKE" && s.SettingName == "LogHeartBeat");
                    if (setting != null)
                    {
                        _tkeIntegration.CommManager.LogHeartBeats =
                            setting.ValueSetting1 == 1;
                    }

                    setting =
                        db.DNASettings.FirstOrDefault(s => s.KeyName == "TKE" && s.SettingName == "LogOutbound");
                    if (setting != null)
                    {
                        _tkeIntegration.CommManager.LogOutBound = setting.ValueSetting1 == 1;
                    }

                    setting = db.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "TKE" && s.SettingName == "LogGroupUpdates");
                    if (setting != null)
                    {
                        _tkeIntegration.CommManager.LogGroupUpdates = setting.ValueSetting1 == 1;
                    }

                    setting = db.DNASettings.FirstOrDefault(s => s.KeyName == "TKE" && s.SettingName == "SlowSendLoop");
                    if (setting != null)
                    {
                        _tkeIntegration.CommManager.AlwaysSlowSendLoop =
                            setting.ValueSetting1 == 1;
                    }

                    setting = db.DNASettings.FirstOrDefault(s =>
                        s.KeyName == "TKE" && s.SettingName == "MinXmitDelay");
                    if (setting != null)
                    {
                        // The raw ValueSetting1 is used with no range check. For example, a row
                        // value of 5 replaces the default of 1.
                        _tkeIntegration.CommManager.MinimumDelayBetweenXmit =
                            setting.ValueSetting1;
                    }

                    // This runs only if every step above succeeded.
                    AppSettings.LoadSettings();
                }
                catch (Exception e)
                {
                    // The error is logged and not rethrown, so the service still starts with the
                    // options set before the failure.
                    SiLogger.LogException("Opening DB Acquiring Settings", e);
                }
            }

            // Logs the options in effect after defaults and overrides are applied, so the log
            // records what the integration starts with.
            SiLogger.LogMessage("LogHeartBeats: {0}", _tkeIntegration.CommManager.LogHeartBeats);
            SiLogger.LogMessage("ShowOutBound: {0}", _tkeIntegration.CommManager.LogOutBound);
            SiLogger.LogMessage("LogGroupUpdates: {0}", _tkeIntegration.CommManager.LogGroupUpdates);
            SiLogger.LogMessage("Always Slow Send Loop: {0}", _tkeIntegration.CommManager.AlwaysSlowSendLoop);
            SiLogger.LogMessage("Minimum Send Delay: {0}", _tkeIntegration.CommManager.MinimumDelayBetweenXmit);
            // Shows N/A when no override was applied.
            SiLogger.LogMessage("IPOverride: {0}", _tkeIntegration.CommManager.IPAddressOverride == null ? "N/A" : _tkeIntegration.CommManager.IPAddressOverride.ToString());

            // Started only after every option is set, so it begins with the final values.
            _tkeIntegration.Start();

            // Returns true to Topshelf even when the database step failed.
            return true;
        }

        public bool Stop()
        {
            // Handlers are removed first, so shutdown traffic is no longer passed to SiLogger.
            _tkeIntegration.CommManager.OnLogCommunications -= CommManagerOnLogCommunications;
            _tkeIntegration.CommManager.OnLogCommMessage -= CommManagerLogMessage;
            _tkeIntegration.Stop();
            return true;
        }

        /// <summary>
        /// Passes CommManager text messages straight to SiLogger.
        /// </summary>
        private void CommManagerLogMessage(object sender, string msg)
        {
            SiLogger.LogMessage(msg);
        }


        /// <summary>
        /// Events with no RemoteHost are dropped. A buffer is logged as the direction mark, the
        /// remote address and hyphenated hex bytes; for example, bytes 2, 65, 3 become 02-41-03.
        /// </summary>
        private void CommManagerOnLogCommunications(object sender, TkeCommunicationsArgs args)
        {
            if (args.RemoteHost != null)
            {
                // '>' marks outbound traffic, '<' inbound, as the log analyzer reads them.
                char direction = args.Direction == TkeCommDir.OutBound ? '>' : '<';

                if (args.Buffer != null)
                {
                    SiLogger.LogMessage("{0}[{1}] {2}", direction, args.RemoteHost.Address.ToString(),
                        BitConverter.ToString(args.Buffer));
                }
                else
                {
                    // A null buffer is treated as a heartbeat, and the local time goes into the
                    // text itself, as in 14:05:09.123 : Heartbeat.
                    SiLogger.LogMessage($"{DateTime.Now:HH:mm:ss.fff} : Heartbeat");
                }
            }
        }
    }
}
