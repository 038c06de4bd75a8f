-- The current head of every saved record, by its key.
CREATE TABLE master_head (
    key      TEXT    NOT NULL PRIMARY KEY,
    entry_id TEXT    NOT NULL,
    lamport  INTEGER NOT NULL,
    station  INTEGER NOT NULL,
    seq      INTEGER NOT NULL
);
