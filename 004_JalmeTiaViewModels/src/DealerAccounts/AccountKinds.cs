/*
 * Two enums name dealer account entry kinds and account periods.
 */
namespace JalmeTia.ViewModels.DealerAccounts;

public enum AccountEntryKind { Charge, Credit, Deposit }

public enum AccountPeriod { ThisMonth, LastMonth, All }
