-- Sales, their lines, voids and corrections, and the entries held unprojected.
CREATE TABLE sale (
    entry_id           TEXT    NOT NULL PRIMARY KEY,
    register           INTEGER NOT NULL,
    invoice_seq        INTEGER NOT NULL,
    completed_utc_ms   INTEGER NOT NULL,
    subtotal_c         INTEGER NOT NULL,
    store_discount_c   INTEGER NOT NULL,
    tax_c              INTEGER NOT NULL,
    total_c            INTEGER NOT NULL,
    cash_c             INTEGER NOT NULL,
    check_c            INTEGER NOT NULL,
    card_c             INTEGER NOT NULL,
    item_count         INTEGER NOT NULL,
    return_of_register INTEGER,
    return_of_seq      INTEGER
);
CREATE INDEX sale_by_number ON sale (register, invoice_seq);
CREATE INDEX sale_by_return_of ON sale (return_of_register, return_of_seq);
CREATE TABLE sale_line (
    entry_id        TEXT    NOT NULL,
    line_no         INTEGER NOT NULL,
    line_id         TEXT    NOT NULL,
    returns_line_id TEXT,
    dealer_code     TEXT    NOT NULL,
    quantity        INTEGER NOT NULL,
    amount_c        INTEGER NOT NULL,
    sale_discount_c INTEGER NOT NULL,
    PRIMARY KEY (entry_id, line_no)
);
CREATE INDEX sale_line_by_line ON sale_line (line_id);
CREATE INDEX sale_line_by_returns ON sale_line (returns_line_id);
CREATE TABLE voided_sale (
    entry_id      TEXT    NOT NULL PRIMARY KEY,
    voided_utc_ms INTEGER NOT NULL
);
CREATE TABLE correction (
    entry_id        TEXT    NOT NULL PRIMARY KEY,
    recorded_utc_ms INTEGER NOT NULL,
    register        INTEGER NOT NULL,
    invoice_seq     INTEGER NOT NULL
);
CREATE TABLE unprojected (
    entry_id TEXT NOT NULL PRIMARY KEY
);
