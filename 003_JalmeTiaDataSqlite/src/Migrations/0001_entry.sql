-- The log: every entry of every register, kept as it came.
CREATE TABLE entry (
    id          TEXT    NOT NULL PRIMARY KEY,
    station     INTEGER NOT NULL,
    seq         INTEGER NOT NULL,
    lamport     INTEGER NOT NULL,
    recorded_at TEXT    NOT NULL,
    kind        TEXT    NOT NULL,
    schema      INTEGER NOT NULL,
    payload     TEXT    NOT NULL,
    hash        TEXT    NOT NULL,
    UNIQUE (station, seq)
);
CREATE INDEX entry_by_order ON entry (lamport, station, seq);
CREATE INDEX entry_by_kind ON entry (kind);
