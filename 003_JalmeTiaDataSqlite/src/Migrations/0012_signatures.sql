-- Each entry's signature by the register that wrote it.
ALTER TABLE entry ADD COLUMN signature TEXT;
