-- This register's own marks and settings, never shared.
CREATE TABLE local_meta (
    key   TEXT NOT NULL PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE local_setting (
    key   TEXT NOT NULL PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE suspended_invoice (
    id           TEXT NOT NULL PRIMARY KEY,
    description  TEXT NOT NULL,
    suspended_at TEXT NOT NULL,
    invoice      TEXT NOT NULL
);
