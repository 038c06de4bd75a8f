/*
 * One enum that picks between two store search modes, Look and NoReceipt.
 */
namespace JalmeTia.ViewModels.Search;

public enum StoreSearchMode { Look, NoReceipt }
