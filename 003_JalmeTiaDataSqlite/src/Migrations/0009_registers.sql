-- The register list's revoked keys and retirements.
CREATE TABLE register_revoked_key (
    station     INTEGER NOT NULL,
    public_key  TEXT    NOT NULL,
    key_json    TEXT    NOT NULL,
    lamport     INTEGER NOT NULL,
    seq_station INTEGER NOT NULL,
    seq         INTEGER NOT NULL,
    PRIMARY KEY (station, public_key)
);
CREATE TABLE register_retired (
    station         INTEGER NOT NULL PRIMARY KEY,
    retirement_json TEXT    NOT NULL,
    lamport         INTEGER NOT NULL,
    seq_station     INTEGER NOT NULL,
    seq             INTEGER NOT NULL
);
