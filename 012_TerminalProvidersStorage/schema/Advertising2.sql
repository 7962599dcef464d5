-- Remote/Advertising2.sqlite (AdvertisingDataStorage): positional INSERTs, so Files has one column
-- (the JSON of a Content) and Settings exactly two.
CREATE TABLE IF NOT EXISTS Files (Body TEXT);
CREATE TABLE IF NOT EXISTS Settings (`Key` TEXT UNIQUE, Value TEXT);
