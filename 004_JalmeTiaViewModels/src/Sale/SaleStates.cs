/*
 * Enums for the sale screen: counter stages, entry and payment fields, lock steps, payment
 * messages and phases, register modes, tender choices and terminal work.
 */
namespace JalmeTia.ViewModels.Sale;

public enum CounterStage { Clear, Cart, Paying, CardsTaken, Asking, Complete, NotRecorded }

public enum EntryField { Dealer, InventoryNumber, DealerField, Description, Quantity, Price, Discount, Type }

public enum LockStep { Locked, CashierPin, AdminPin, CarryOn }

public enum PaymentField { Cash, Card, CheckNumber, GiftCard }

public enum PaymentMessageKind { Info, Success, Busy, Problem }

/// <summary>
/// PaymentPhase reuses the names Asking, Complete and NotRecorded that also appear in CounterStage.
/// </summary>
public enum PaymentPhase { Taking, Asking, Complete, NotRecorded }

public enum RegisterMode { Locked, Paused, SignIn, Viewer, Payment, Sale }

public enum TenderChoice { Cash, Card, Check, Split, GiftCard, StoreCredit, Layaway }

public enum TerminalWork { None, CardType, Charge, AskingAgain, Void, CardMachine }
