-- Settings.sqlite: tables derived from the SQL of the storages bound to it (TotalStorage.cs).
-- Dates are TEXT: readers cast them straight to string or compare them as text.
CREATE TABLE IF NOT EXISTS Settings (`Key` TEXT UNIQUE, Value TEXT, DayUpdate INTEGER);
CREATE TABLE IF NOT EXISTS ClickButtons (Unit TEXT, Ident TEXT, Date TEXT, Milliseconds INTEGER);
CREATE TABLE IF NOT EXISTS Clients (Requisites TEXT UNIQUE, Count INTEGER DEFAULT 0, TotalAmount INTEGER DEFAULT 0, LastVisit TEXT);
CREATE TABLE IF NOT EXISTS Answer (CommandId INTEGER UNIQUE, Body TEXT, Status INTEGER);
CREATE TABLE IF NOT EXISTS Event (Id INTEGER UNIQUE, Body TEXT);
CREATE TABLE IF NOT EXISTS FreeBanknotes (IdIncass INTEGER, Body TEXT, Date TEXT, Status INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS HardwareEvents (Date TEXT NOT NULL DEFAULT '', Type INTEGER, Value TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS Hardwareinfo (Date TEXT NOT NULL DEFAULT '', Manufacturer TEXT NOT NULL DEFAULT '', Type INTEGER, Value TEXT NOT NULL DEFAULT '', Model TEXT NOT NULL DEFAULT '', Serial TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS Statistics (Type INTEGER, ValueInside INTEGER DEFAULT 0, ValueOutside INTEGER DEFAULT 0, Date TEXT);
CREATE TABLE IF NOT EXISTS Task (Id INTEGER UNIQUE, Body TEXT, LastDate INTEGER, Tryes INTEGER DEFAULT 0, TaskType INTEGER, Identificator TEXT);
-- Positional INSERT: exactly these two columns in this order.
CREATE TABLE IF NOT EXISTS TechnicsAction (Id INTEGER UNIQUE, Action TEXT);
-- As TrafficDataStorage creates it.
CREATE TABLE IF NOT EXISTS Traffics(Id integer primary key autoincrement,Input integer  default 0, Output integer default 0,Date datetime default null);
