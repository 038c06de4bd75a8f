-- Vendor account postings, gift cards and store credit, layaways and checks.
CREATE TABLE account_posting (
    entry_id    TEXT    NOT NULL PRIMARY KEY,
    dealer_code TEXT    NOT NULL,
    posting_key TEXT,
    posted_on   INTEGER NOT NULL
);
CREATE INDEX account_posting_by_dealer ON account_posting (dealer_code);
CREATE INDEX account_posting_by_key ON account_posting (posting_key);
CREATE TABLE stored_value_entry (
    entry_id   TEXT NOT NULL,
    account_id TEXT NOT NULL,
    PRIMARY KEY (entry_id, account_id)
);
CREATE INDEX stored_value_entry_by_account ON stored_value_entry (account_id);
CREATE TABLE layaway_entry (
    entry_id   TEXT NOT NULL PRIMARY KEY,
    layaway_id TEXT NOT NULL,
    what       TEXT NOT NULL
);
CREATE INDEX layaway_entry_by_layaway ON layaway_entry (layaway_id);
CREATE TABLE check_entry (
    entry_id     TEXT    NOT NULL PRIMARY KEY,
    check_number INTEGER NOT NULL,
    what         TEXT    NOT NULL,
    pays_for     TEXT    NOT NULL
);
