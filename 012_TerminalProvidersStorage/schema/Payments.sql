-- Payments.sqlite: tables derived from the SQL of the storages bound to it (TotalStorage.cs).
-- INSERT OR IGNORE into Payments relies on the unique Cheque.
CREATE TABLE IF NOT EXISTS Payments (Id INTEGER, Cheque TEXT UNIQUE, ItemId INTEGER, Status INTEGER, Body TEXT, Date TEXT, AmountToCredite REAL, Commission REAL, IncassationId INTEGER, IdGroup INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS PaymentsGroup (Id INTEGER UNIQUE, Status INTEGER, Body TEXT, Date TEXT);
CREATE TABLE IF NOT EXISTS Incassations (Uid INTEGER UNIQUE, Status INTEGER, Body TEXT);
-- Positional INSERT and reads by index: exactly these four columns in this order.
CREATE TABLE IF NOT EXISTS PosEncashment (Id INTEGER UNIQUE, Mcc INTEGER, Status INTEGER, Body TEXT);
