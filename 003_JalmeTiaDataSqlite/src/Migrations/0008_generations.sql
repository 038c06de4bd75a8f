-- Which attempt at the shop each entry belongs to; entries from before it are of the first.
ALTER TABLE entry ADD COLUMN generation INTEGER NOT NULL DEFAULT 1;
