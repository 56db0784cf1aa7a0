-- The DNA database as the driver and its tools use it, in its plainest working form (SQLite).
-- Every table and column that the EF model (dnaModel) and the project's own SQL name.
-- Create a database:  sqlite3 dna.db < PrilaRioDataModel/schema.sql

CREATE TABLE DNASettings (ID integer PRIMARY KEY AUTOINCREMENT, KeyName nvarchar(50) COLLATE NOCASE, SettingName nvarchar(100) COLLATE NOCASE,
  ValueSetting1 int NOT NULL DEFAULT 0, StringSetting1 nvarchar(255), StationName nvarchar(100), OperatorName nvarchar(100));
CREATE TABLE ExtCardFormats (CredentialType int PRIMARY KEY, Description nvarchar(100), CardMask nvarchar(128),
  ParityMask1 nvarchar(128), ParityMask2 nvarchar(128), ParityMask3 nvarchar(128),
  ReverseBytes int NOT NULL DEFAULT 0, ReverseBits int NOT NULL DEFAULT 0);
CREATE TABLE Keycard (ID integer PRIMARY KEY, Num1 numeric NOT NULL);
CREATE TABLE PersonnelGroupAccessLevel (KeyCardID int NOT NULL, GroupID int NOT NULL, PRIMARY KEY (KeyCardID, GroupID));
CREATE TABLE Holiday (HolidayID int PRIMARY KEY, Enabled int NOT NULL DEFAULT 1, StartDate datetime, Duration int NOT NULL DEFAULT 0);
CREATE TABLE HolidaySetHoliday (HolidaySet int NOT NULL, HolidayID int NOT NULL, PRIMARY KEY (HolidaySet, HolidayID));
CREATE TABLE TimeScheduleSet (TimeScheduleSet int PRIMARY KEY, SetDescription nvarchar(255));
CREATE TABLE TimeSchedule (TimeScheduleSet int NOT NULL, TimeSchedule int NOT NULL, PRIMARY KEY (TimeScheduleSet, TimeSchedule));
CREATE TABLE TimeScheduleInterval (ID integer PRIMARY KEY AUTOINCREMENT, TimeScheduleSet int NOT NULL, TimeSchedule int NOT NULL,
  BeginMPM int, EndMPM int, Monday bit NOT NULL DEFAULT 0, Tuesday bit NOT NULL DEFAULT 0, Wednesday bit NOT NULL DEFAULT 0,
  Thursday bit NOT NULL DEFAULT 0, Friday bit NOT NULL DEFAULT 0, Saturday bit NOT NULL DEFAULT 0, Sunday bit NOT NULL DEFAULT 0,
  Holiday int NOT NULL DEFAULT 0);
CREATE TABLE Station (Station int PRIMARY KEY, StationName nvarchar(100) NOT NULL, StationDescription nvarchar(255),
  LocalPort int NOT NULL DEFAULT 0, StationMask int NOT NULL DEFAULT 0, BadgeStation bit NOT NULL DEFAULT 0,
  DBServerStation bit NOT NULL DEFAULT 0, StationType int NOT NULL DEFAULT 0, StationSpare1 int NOT NULL DEFAULT 0,
  StationSpare2 int NOT NULL DEFAULT 0, HostMacro int, PackedAddress numeric, DNAUSN int);
CREATE TABLE SiteDriver (Site int PRIMARY KEY, SiteName nvarchar(100) NOT NULL, SiteDescription nvarchar(255),
  LocalPort int NOT NULL DEFAULT 0, SiteLocation nvarchar(255) NOT NULL, SiteEnabled bit NOT NULL DEFAULT 0,
  Controllers int NOT NULL DEFAULT 0, Subcontrollers int NOT NULL DEFAULT 0, SiteSpare1 int NOT NULL DEFAULT 0,
  SiteSpare2 int NOT NULL DEFAULT 0, HostMacro int, PackedAddress numeric, DNAUSN int);
CREATE TABLE AccessLevelGroup (GroupID int NOT NULL, SSPAccessLevel int NOT NULL, SrcSystem int NOT NULL);

CREATE TABLE [TKE.Groups] (GroupNo int PRIMARY KEY, GroupName nvarchar(100), Elevators int NOT NULL DEFAULT 0, Floors int NOT NULL DEFAULT 0);
CREATE TABLE [TKE.Floors] (FloorNo int PRIMARY KEY, FloorName nvarchar(100), HasRear int NOT NULL DEFAULT 0,
  FrontUnlockTZ int NOT NULL DEFAULT 0, RearUnlockTZ int NOT NULL DEFAULT 0);
CREATE TABLE [TKE.GroupFloors] (GroupNo int NOT NULL, FloorNo int NOT NULL, FrontUnlockTZ int NOT NULL DEFAULT 0,
  RearUnlockTZ int NOT NULL DEFAULT 0, OverRide int NOT NULL DEFAULT 0, OverRideExpires datetime, PRIMARY KEY (GroupNo, FloorNo));
CREATE TABLE [TKE.Kiosk] (GroupNo int NOT NULL, FloorNo int NOT NULL, KioskNo int NOT NULL, Location int NOT NULL,
  Orientation int NOT NULL DEFAULT 0, IsInbound bit NOT NULL DEFAULT 0, DedObjectNumber bigint NOT NULL DEFAULT 0,
  UseRegisterCall int NOT NULL DEFAULT 0, UseDEDCardSwipe int NOT NULL DEFAULT 0, Description varchar(255),
  PRIMARY KEY (GroupNo, FloorNo, KioskNo, Location));
CREATE TABLE [TKE.KioskFloors] (GroupNo int NOT NULL, FloorNo int NOT NULL, KioskNo int NOT NULL, Location int NOT NULL,
  Landing int NOT NULL, FrontUnlockTZ int NOT NULL, RearUnlockTZ int NOT NULL, OverRide int NOT NULL, OverRideExpires datetime,
  PRIMARY KEY (GroupNo, FloorNo, KioskNo, Location, Landing));
CREATE TABLE [TKE.AccessLevel] (ID int PRIMARY KEY, Description nvarchar(255), ValidFrom datetime, ValidTo datetime);
CREATE TABLE [TKE.FloorGroups] (Id int PRIMARY KEY, Name nvarchar(100));
CREATE TABLE [TKE.FloorGroupFloors] (ID int NOT NULL, FloorNo int NOT NULL, FrontTZ int NOT NULL DEFAULT 0,
  RearTZ int NOT NULL DEFAULT 0, PRIMARY KEY (ID, FloorNo));
CREATE TABLE [TKE.LevelFloorGroups] (UniqueId integer PRIMARY KEY AUTOINCREMENT, LevelKey int NOT NULL, DoorSrc int NOT NULL DEFAULT 0,
  DoorId int, DoorKey uniqueidentifier, FloorGroupId int NOT NULL, KioskId int NOT NULL DEFAULT 0);
