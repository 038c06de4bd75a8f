-- What this register knows of the others: how far it caught up with each, and what each runs.
CREATE TABLE sync_peer (
    register      INTEGER NOT NULL PRIMARY KEY,
    caught_up_at  TEXT    NOT NULL,
    caught_up_seq INTEGER NOT NULL
);
CREATE TABLE peer_version (
    register        INTEGER NOT NULL PRIMARY KEY,
    program_version TEXT    NOT NULL,
    schemas         TEXT    NOT NULL,
    heard_at        TEXT    NOT NULL
);
