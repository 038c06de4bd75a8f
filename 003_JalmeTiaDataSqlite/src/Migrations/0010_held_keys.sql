-- The record an entry held unprojected is about, so a write to that record can be refused.
ALTER TABLE unprojected ADD COLUMN held_key TEXT;
CREATE INDEX unprojected_by_key ON unprojected (held_key);
