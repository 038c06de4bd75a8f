-- Every save of a merged record, and the record merged from them at its head.
CREATE TABLE master_entry (
    entry_id TEXT NOT NULL PRIMARY KEY,
    key      TEXT NOT NULL
);
CREATE INDEX master_entry_by_key ON master_entry (key);
ALTER TABLE master_head ADD COLUMN merged TEXT;
ALTER TABLE master_head ADD COLUMN version TEXT;
ALTER TABLE master_head ADD COLUMN frontier TEXT;
ALTER TABLE master_head ADD COLUMN clashes TEXT;
