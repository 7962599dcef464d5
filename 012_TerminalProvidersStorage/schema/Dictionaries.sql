-- Dictionaries.sqlite: tables derived from the SQL of the storages bound to it (TotalStorage.cs).
CREATE TABLE IF NOT EXISTS Commissions (Id INTEGER, ItemId INTEGER, Body TEXT, Type INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS Hotlinks (Id INTEGER PRIMARY KEY AUTOINCREMENT, Type INTEGER, ItemId INTEGER, Image TEXT);
CREATE TABLE IF NOT EXISTS Items (Id INTEGER UNIQUE, OperatorId INTEGER, ServiceId INTEGER, Status INTEGER, Body TEXT);
CREATE TABLE IF NOT EXISTS Operators (Id INTEGER UNIQUE, SectionId INTEGER, Status INTEGER, Body TEXT);
CREATE TABLE IF NOT EXISTS Services (Id INTEGER UNIQUE, SectionId INTEGER, OperatorId INTEGER, Status INTEGER, Body TEXT);
CREATE TABLE IF NOT EXISTS Sections (Id INTEGER UNIQUE, Status INTEGER, Body TEXT);
CREATE TABLE IF NOT EXISTS PaymentsPurpose (ItemId INTEGER UNIQUE, Ru TEXT, Ua TEXT);
-- Read by index: Cliche first, Mcc second.
CREATE TABLE IF NOT EXISTS PosMerchant (Cliche TEXT, Mcc INTEGER);
CREATE TABLE IF NOT EXISTS TemplatesGroup (Id INTEGER UNIQUE, Body TEXT);
-- Read by index: Id first, Body second.
CREATE TABLE IF NOT EXISTS Wishes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Body TEXT);
-- Read by index: exactly these columns in this order.
CREATE TABLE IF NOT EXISTS AdditionalDictionaryTitles (Id INTEGER UNIQUE, ParentId INTEGER, ExpiredDate TEXT, DisplayMethod INTEGER, Hash TEXT);
CREATE TABLE IF NOT EXISTS AdditionalDictionaryData (DictionaryTitleId INTEGER, Key TEXT, ParentKey TEXT, Body TEXT);
