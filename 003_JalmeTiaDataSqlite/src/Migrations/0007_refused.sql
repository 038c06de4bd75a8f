-- Entries refused, whether they are kept in the log or not.
CREATE TABLE entry_refused (
    id          TEXT    NOT NULL PRIMARY KEY,
    station     INTEGER NOT NULL,
    seq         INTEGER NOT NULL,
    kind        TEXT    NOT NULL,
    bytes       INTEGER NOT NULL,
    recorded_at TEXT    NOT NULL,
    why         TEXT    NOT NULL,
    refused_at  TEXT    NOT NULL
);
CREATE INDEX entry_refused_by_place ON entry_refused (station, seq);
