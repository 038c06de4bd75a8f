/*
 * One enum with three figure tones: Plain, Caution and Danger.
 */
namespace JalmeTia.ViewModels.Reports;

public enum FigureTone { Plain, Caution, Danger }
