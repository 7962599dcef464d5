-- Advertising.sqlite (ScreenSaverStorage, ShowAdvertisingStorage): positional INSERTs and reads by index,
-- so exactly these columns in this order. A repeated slide image fails on Image UNIQUE (SQLiteDbProvider.ErrorWork).
CREATE TABLE IF NOT EXISTS Shows (Id INTEGER, `From` TEXT, `To` TEXT);
CREATE TABLE IF NOT EXISTS Slides (Id INTEGER, `Order` INTEGER, Image TEXT UNIQUE);
