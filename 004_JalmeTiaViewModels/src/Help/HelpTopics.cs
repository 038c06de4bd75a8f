/*
 * Builds the help topics the help screen shows, each a title and the lines a cashier follows,
 * worded for how the loaded store is set up. The topics are static records, and All lists them in
 * display order. For starts from All and adjusts it to one company's StoreSettings. It drops
 * topics for features that are off, keeps only the gift card, store credit and layaway steps that
 * apply, and rewords the price step of ringing up a sale for the discount mode. WithDiscountStep
 * does that rewording, and For is its only caller.
 */
using JalmeTia.Core.Store;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.ViewModels.Help;

/// <summary>A task's steps, as if someone stood behind the cashier and talked them through it.
/// What the steps that depend on the company's settings say is on the store that loaded: a
/// company that turned gift cards off gets its help without the steps for them (a help line
/// that cannot be followed is worse than none), and a company whose shop gives percent
/// discounts only is never told about the dollar sign.</summary>
public static class HelpTopics
{
    /// <summary>The steps with the third one, the price and discount step, worded for the company's discount mode.</summary>
    private static List<string> WithDiscountStep(IReadOnlyList<string> steps, LineDiscountMode discount) =>
        steps.Select((step, i) => i != 2 ? step : discount switch
        {
            LineDiscountMode.PercentOnly => "3. Quantity is already 1. Type the price, and a discount if there is one: 10 is 10% off. This company gives percent discounts only.",
            LineDiscountMode.DollarsOnly => "3. Quantity is already 1. Type the price, and a discount if there is one: $5 is five dollars off the line, which asks the admin PIN. This company gives dollars only.",
            _ => "3. Quantity is already 1. Type the price. Discounts are turned off for this company; only a vendor's own sale is filled in.",
        }).ToList();

    /// <summary>Every topic the company uses, in the order of <see cref="All"/>: a topic for a
    /// feature the company turned off is left out, and the steps that depend on its settings
    /// are worded for them.</summary>
    public static IReadOnlyList<HelpTopic> For(StoreSettings store)
    {
        // A null store throws at once. Without this check, the first settings read below would
        // fail with a less telling error.
        ArgumentNullException.ThrowIfNull(store);
        // Filters by position, so each index of GiftCardsAndLayaways.Steps is tied to the setting
        // that controls it. Steps 0 to 2 need gift cards, 3 needs store credit, and 4 and 5 need
        // layaways. Any later index falls to the last arm and is kept if gift cards or store
        // credit is on. For example, with gift cards off, store credit on and layaways off, only
        // steps 3 and 6 stay. Reordering or inserting steps in that topic changes which setting
        // hides which line.
        var keptSteps = GiftCardsAndLayaways.Steps
            .Where((_, i) => i switch
            {
                0 or 1 or 2 => store.GiftCards.On,
                3 => store.AllowStoreCredit,
                4 or 5 => store.Layaways.On,
                _ => store.GiftCards.On || store.AllowStoreCredit,
            })
            .ToList();
        // The line discount mode is read once here. It drives both whether the dollar discount
        // topic appears and how the sale topic's price step is worded.
        var discount = store.LineFields.Discount;
        // Filtering runs over All, so the topics keep All's order. A topic that is filtered out
        // simply leaves a gap rather than moving the others.
        var topics = new List<HelpTopic>();
        // The dollar discount topic is kept only for DollarsOnly or Both. The cash discount topic
        // is kept only when that feature is on. The gift card topic gets its filtered steps. The
        // sale topic is reworded for every mode except Both, because the stock wording already
        // describes both percent and dollar discounts. With gifts cards, store credit and layaways
        // all off, keptSteps is empty, and the final Count check drops that topic entirely instead
        // of showing a title with no steps.
        topics.AddRange(All
            .Where(t => t != DollarDiscount || discount is LineDiscountMode.DollarsOnly or LineDiscountMode.Both)
            .Where(t => t != CashDiscount || store.CashDiscount.On)
            .Select(t => t == GiftCardsAndLayaways ? t with { Steps = keptSteps }
                : t == RingUpASale && discount != LineDiscountMode.Both
                    ? t with { Steps = WithDiscountStep(t.Steps, discount) }
                    : t)
            .Where(t => t.Steps.Count > 0));
        // The result is a new collection built from the list. Nothing in it points back to All or
        // the static topic records' step lists, apart from the steps shared by unchanged topics.
        return [.. topics];
    }

    /// <summary>
    /// The default sale walkthrough, shown as written only when the company allows both discount
    /// kinds. WithDiscountStep replaces the entry at index 2, which is the one beginning "3.".
    /// Moving, adding or removing an earlier line would make that rewording land on the wrong step.
    /// The indented line after step 7 has no number of its own, but it still takes an index in the
    /// list.
    /// </summary>
    public static readonly HelpTopic RingUpASale = new(
        "Ring up a sale",
        [
            "1. Type the vendor code from the tag (or its first letters and Enter; F3 looks it up; ' repeats the last vendor). A vendor not on the list: F3, then F2 New vendor.",
            "2. The vendor's own Inventory # from the tag, if it has one (Enter skips it), then the item type - every line needs one (F3 looks it up; the store's default type may be filled in already: Enter takes it) - and the description.",
            "3. Quantity is already 1. Type the price, and a discount if there is one: 10 is 10% off; $5 is five dollars off the line, which asks the admin PIN.",
            "4. Enter posts the line; the cursor goes back to Vendor for the next item.",
            "5. F5 edits or deletes the highlighted line (Ctrl-Up / Ctrl-Down move the highlight).",
            "6. F9 Checkout asks how they are paying: 1 cash (type what was handed over), 2 card, 3 check, 4 split (then gift card, store credit and layaway when they are turned on).",
            "7. Card: Enter or Alt-C sends the total to the terminal. Check: type its number. Split: cash, card and check together.",
            "   With a separate card machine (Settings, F12, Devices), Card shows the amount large instead: type it into the card machine, press Enter when it approves, Esc if it is declined. No card details are asked for.",
            "8. Alt-S Sale complete. The receipt prints and the drawer opens for cash. Enter starts the next sale.",
        ]);

    /// <summary>
    /// Shown only when the company's line discount mode is DollarsOnly or Both. It covers both
    /// dollar discounts, on a single line and on the whole sale. Its steps are never reworded.
    /// </summary>
    public static readonly HelpTopic DollarDiscount = new(
        "Dollars off (admin PIN)",
        [
            "A line: in Disc, a dollar sign first - $5 - takes five dollars off the whole line (not each piece). The vendor pays it, as a percent off.",
            "The whole sale: F6, then a dollar sign first - $25. The store pays it, as F6's percent. Never more than the goods.",
            "Every discount in dollars asks the admin PIN; who approved it is kept, and the daily close lists each one.",
            "Tax is worked out on what is left. On a return, the discount comes back in proportion.",
        ]);

    /// <summary>
    /// Included only when store.CashDiscount.On is true. It describes two prices, the tag as the
    /// card price and a cash price after a percent off. It also covers how split tenders are filled
    /// in and which transactions never get the cash discount.
    /// </summary>
    public static readonly HelpTopic CashDiscount = new(
        "Cash discount (cash pays less than card)",
        [
            "The price on the tag is the card price. Paid in cash (or another way the shop ticked in Settings, F12, Features), the sale is a percent off before tax, and the tax is on the cash price.",
            "F9 shows both prices beside each way to pay. On the payment panel the line above the messages says the cash price and the card price as the payment stands.",
            "Part cash, part card: type the cash handed over, and the card box fills in the card price of the rest - more than the cash price still due, because only the cash part gets the discount. Enter or Alt-C sends it.",
            "The receipt prints the tag prices, then the discount, then the tax. A return gives back what was paid: the discounted price and its tax.",
            "Gift cards bought, layaways and vendor payments get no cash discount.",
        ]);

    /// <summary>
    /// Always included, whatever the settings. Its steps describe how a running vendor sale fills
    /// Disc % on its own when that vendor's code is typed. This matches the "vendor's own sale"
    /// mentioned in the discounts-off wording of the sale step.
    /// </summary>
    public static readonly HelpTopic DealerSale = new(
        "A vendor's sale (percent off)",
        [
            "A vendor can run a sale: a percent off everything of theirs for a run of dates.",
            "Set it up in Settings (F12), Vendor sales: add, change, end now.",
            "While it runs, typing that vendor's code fills Disc % with the sale and marks it \"sale\". Nothing else to do.",
            "Changing the percent is allowed; the line is then marked \"changed\" and both figures are kept.",
            "The vendor pays for their own sale: it comes off their gross on the vendor audit, not the store's.",
        ]);

    /// <summary>
    /// Always included, even when returns are turned off for the company. In that case its second
    /// step tells the cashier that Ctrl-E only corrects a sale. For does not check the returns
    /// setting.
    /// </summary>
    public static readonly HelpTopic Returns = new(
        "Returns and refunds",
        [
            "Ctrl-E opens returns and corrections: find the sale by its invoice number, an item, a vendor or the customer.",
            "Returns are a company setting, off unless turned on (Settings, F12, Features); off, Ctrl-E only corrects a sale.",
            "Whether a return needs the admin PIN is set there too.",
            "No receipt: F2 in the list searches for the sale by the amount the customer remembers or the item. Found, Enter takes it back as a normal return. Not found, F9 goes on without it: name the vendor, the type, the item, its price and why; the admin PIN, then the admin chooses cash or store credit.",
            "Its keys and what they do are in its own help (F1 there).",
        ]);

    /// <summary>
    /// Always included. One step mentions taking a return from a found sale, and that step already
    /// says it applies only when returns are on, so no filtering is needed here.
    /// </summary>
    public static readonly HelpTopic FindASale = new(
        "Find a past sale (Alt-F5)",
        [
            "Alt-F5 opens the store search: every sale on both registers, as far as they have synced.",
            "Type whatever you know - words from the item (a guess or part of a word is fine), an amount (the total or an item's price), the invoice number, dates, the vendor, the type, the card's last four. Alt-P picks how it was paid.",
            "The list follows your typing, the best match first. Up and Down move in it; Enter opens the sale.",
            "On the sale: F7 prints its receipt again; F9 takes a return from it (when returns are on). Esc goes back to the list.",
            "Alt-X empties the boxes and starts again.",
        ]);

    /// <summary>
    /// Always included. It walks through opening the vendor audit, picking a period with F2 to F6,
    /// drilling into one vendor, and printing on the report printer.
    /// </summary>
    public static readonly HelpTopic VendorAudit = new(
        "Print the vendor audit",
        [
            "Ctrl-R opens the vendor audit (or F11 Reports, then A).",
            "F2-F6 pick the period: today, yesterday, this week, the last 7 days, month to date.",
            "Enter on a vendor's row, or F7 and the vendor lookup, shows that vendor's own audit: every line behind their row, their account in the same days, and where it leaves them. Esc comes back to every vendor.",
            "The page beside the figures is exactly what prints. PgUp / PgDn move between pages.",
            "F9 prints it on the report printer chosen in Settings. Esc closes.",
        ]);

    /// <summary>
    /// Always included, with no step removed for any setting. Lines about cashier logins and the
    /// End of Day lock carry their own conditions in the wording. The X report can be printed any
    /// number of times, while the Z report locks corrections and the float for that register's day.
    /// </summary>
    public static readonly HelpTopic DailyClose = new(
        "Close the day (X and Z report)",
        [
            "F11 opens Reports; Z (or 3) opens the daily close.",
            "It shows today at this register: sales, discounts, returns, tax, and cash, checks and cards taken.",
            "Cards typed into a separate card machine have their own line under Cards: check it matches the card machine's own batch report.",
            "F3 shows yesterday, F4 any other day. F6 counts every register together; F5 goes back to this one.",
            "F7 adds a list of every sale. F9 prints it.",
            "Each morning the first cashier counts the drawer and types its starting cash, the opening float: the register asks for it, and Ctrl-O types it any time (F8 here, for the day shown). Changing it needs the admin PIN.",
            "The drawer should hold the float plus the cash taken in, less the cash paid out. Until the float is typed the close says it is missing - no float is assumed.",
            "Looked at or printed, it is an X report - as many times as you like. F10 takes the Z report: it asks for the cash counted in the drawer, shows the over / short, closes up this register for the day in your name, and prints.",
            "Take a Z for every register you ran that day. After it, your sales there that day can no longer be corrected (a return is still allowed), and the float can no longer be changed. It is never undone.",
            "With cashier logins on, the page splits the sales by cashier and says whose Z is in.",
            "Once every register's Z is in, End of Day closes the whole store: F11 here (or W on the Reports screen), then F10. Until then it says whose Z reports are missing.",
            "With the End of Day lock on (Settings > Features, on unless the shop turned it off), End of Day locks the day: a sale, payment or correction dated it afterwards counts on the next open day, and an edit of its sales is refused. An admin can reopen the day (F8 on End of Day).",
            "T on the Reports screen opens the sales tax summary, for the tax return: taxable, untaxed and tax per authority.",
            "P on the Reports screen opens the period sales summary: any run of days (F8 takes two dates), the whole store, by item type, Tax Code and vendor.",
        ]);

    /// <summary>
    /// Always included. Its many optional features, such as per-vendor commission, advance checks
    /// and several checkbooks, are described with "when on" wording in the text. For filters none
    /// of them out.
    /// </summary>
    public static readonly HelpTopic DealerAccounts = new(
        "Vendor payments, rent and the month-end",
        [
            "Alt-F6 takes a vendor's payment on account: pick the vendor, see what they owe, F2 cash, F3 check, F4 card, Alt-S.",
            "It is not a sale: no tax, not in any vendor's sales. It prints its own receipt and has its own line on the daily close.",
            "Booth rent is charged on its own on the company's rent day (Settings, F12, Booths and Vendor accounts).",
            "Settings, F12, Booths lists every booth: F6 sorts by vendor (a vendor's booths together), F7 by status (free first), F9 shows the free ones, F3 one vendor's. A booth is free the day after its move-out day.",
            "On a vendor's form, Alt-N moves them into a free booth, Alt-O moves them out of one, F12 shows their booths in Settings. Booth changes need the admin PIN.",
            "F11 then D opens a vendor's account: balance, open charges, the statement to print (F9), and reversing an entry (F6).",
            "F11 then S is the month-end settlement: each vendor's sales less rent and charges is their check. F5 posts it with the admin PIN.",
            "Commission is one rate for every vendor, 0 unless the company sets one (Settings, F12, Vendor accounts); per-vendor rates are a switch there. A change counts from the month it is made in; earlier months keep the rate they had (the history of commission rates, on the vendor form).",
            "F11 then L lists every vendor: F2 adds one, Enter changes one (name, mailing address for their check, phone, active, and commission when per-vendor rates are on). In the F3 lookup it is F2 and F5. Both need the admin PIN unless the company lets cashiers.",
            "Checks: load the numbered check stock, then F8 on the posted settlement (or F11, C). Check the first number (F4) matches the top sheet, F9 prints them all with the admin PIN.",
            "A jam or spoiled checks: F6 prints them again - on the same numbers, or voiding those and using the next. F8 voids a number; F5 prints the alignment page on plain paper.",
            "F11 then R is the check register: every number used, voids, reprints and gaps. F2 and F3 pick the dates, F4 the checkbook (when there are several), F8 saves it as a CSV file in Documents, GALBERIX-Mall-Manager, Exports.",
            "Checkbooks (Settings, F12, Vendor accounts, Alt-N): each bank account or stock has its own check numbers. Alt-B on the check run switches.",
            "F11 then N is the 1099s at year end: every vendor paid in the year and who gets a 1099 (the 1099-NEC, or the 1099-MISC if the shop chose it in Settings, F12, Vendor accounts), each vendor's copies (F6, then F4: Copy B, Copy 2, the payer's copy - Shift-F4 with the full tax ID, admin PIN), the Form 1096 worksheet (F4 on the list), and a CSV for filing software (F8; Shift-F8 with the full tax IDs, admin PIN).",
            "F7 on a vendor's 1099 prints their Copy B and Copy 2 on plain paper and records them as issued (Shift-F7: Copy B for every vendor due); after the figures change, the next copy is CORRECTED. Copy A and Form 1096 are red-ink forms: order them from the IRS or file electronically.",
            "Advance checks (when the company has them on, Settings, F12, Vendor accounts): F8 on a vendor's account pays them ahead of their sales by check, with the admin PIN; it comes off their next settlement.",
            "Per-vendor options (Settings, F12, Vendor accounts): always deduct rent, skip the first month's rent, no check - each on or off for the company with a default, and changed per vendor on their form.",
            "Other names: a vendor's nickname, old booth number or label code (their form, Alt-B), and a type's other spelling (Settings, F12, Item types) find them in every box and lookup their name does; scanned or typed whole, Enter takes them. A booth number finds whoever rents it.",
        ]);

    /// <summary>
    /// The only topic whose steps For filters one by one, using the index map in For. Its order of
    /// steps is therefore part of that logic, not just of the wording. The gift card, store credit
    /// and layaway lines must stay at the positions For checks.
    /// </summary>
    public static readonly HelpTopic GiftCardsAndLayaways = new(
        "Gift cards, store credit and layaways",
        [
            "Selling a gift card: Alt-F7, then F2 for a digital card (the register makes its code and prints it on a slip of its own, with the receipt) or F3 to scan a physical card, and the amount. A card already active, or used before, is not sold again: you are shown what it holds and Enter loads the amount onto it (F4 loads onto any card already sold). It is not taxed and is nobody's sale; a load is paid for another way than that card.",
            "Paying with one: F9, Gift card, scan or type the code. It pays what the card holds, never more; the rest is another tender. Ctrl-G checks a card's balance, and F7 there prints a balance slip.",
            "Screens show a gift card as its last four only. Keep the full code off paper and messages: it is the money.",
            "Store credit (when turned on): a customer's balance, from a return (Alt-K on the returns screen) or issued with the admin PIN (F11, G, F3). Pay with it at F9 once the customer is on the sale.",
            "Layaway (when turned on): with the customer on the sale, F9 then Layaway (or Alt-A on the payment panel), take at least the deposit, Alt-S. The goods are set aside.",
            "Alt-F1 lists the layaways: F2 takes a payment, F5 completes one paid in full (the sale and its receipt), F8 cancels with the admin PIN. One past its own pick-up-by day says OVERDUE and by how long; F9 there (or F11, O) lists them to print.",
            "F11 then G shows what the store owes on gift cards and store credit, and flags a balance two registers spent below zero, a card activated twice, or one loaded on both registers while apart. F5 checks a card and F6 a customer's store credit, each with F7 for a balance slip.",
        ]);

    /// <summary>
    /// The last topic field. All is declared below the fields, so its initializer runs after every
    /// topic above has been created. Moving All above any of these fields would leave that entry
    /// null when All is built.
    /// </summary>
    public static readonly HelpTopic Settings = new(
        "Change a setting",
        [
            "F12 opens Settings. Ctrl-PgDn / Ctrl-PgUp move between the sections on the left; Tab moves into one.",
            "Devices: the receipt printer, cash drawer, card terminal and report printer, and how each is driven.",
            "Register: this register's number and name. Store: the store's details on receipts. Tax: the state and location the store collects for.",
            "Display: size, theme, text size and sounds for this register. Ctrl++ and Ctrl+- change the size any time.",
            "Item types, Vendor sales, Booths, Vendor accounts and Features (store discounts, returns, gift cards, store credit, layaway, card fees, the cash discount) are for the whole company.",
            "Item types: Alt-D makes the highlighted type the default type, filled in on every new line; Alt-N sets none.",
            "About - open to anyone, no PIN: the version, the licence, updates, GALBERIX's site (Alt-W), Copy details for GALBERIX (Alt-C) and the open-source notices (Alt-O).",
            "Alt-S saves; Esc leaves without saving.",
        ]);

    /// <summary>Every task that has a help topic, in the cashier's own words.</summary>
    public static IReadOnlyList<HelpTopic> All { get; } =
    [
        RingUpASale,
        DollarDiscount,
        CashDiscount,
        DealerSale,
        Returns,
        FindASale,
        VendorAudit,
        DailyClose,
        DealerAccounts,
        GiftCardsAndLayaways,
        Settings,
    ];
}
