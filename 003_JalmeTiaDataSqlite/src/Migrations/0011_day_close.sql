-- Days closed and reopened, and the day each sale was rung on and counts on.
CREATE TABLE day_close (
    entry_id TEXT NOT NULL PRIMARY KEY,
    day      TEXT NOT NULL
);
CREATE INDEX day_close_by_day ON day_close (day);
ALTER TABLE sale ADD COLUMN rung_on TEXT;
ALTER TABLE sale ADD COLUMN counts_on TEXT;
CREATE INDEX sale_by_counts_on ON sale (counts_on);
