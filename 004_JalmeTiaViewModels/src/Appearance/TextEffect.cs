/*
 * Plain enums for text weight, contrast need, effective theme, font, sound mode and theme choice.
 * They hold no logic.
 */
namespace JalmeTia.ViewModels.Appearance;

public enum TextWeight { Normal, SemiBold, Bold }

public enum ContrastNeed { Text, LargeText, NonText, Disabled }

public enum EffectiveTheme { Light, Dark, HighContrast, SystemHighContrast }

public enum FontChoice { Default, AtkinsonHyperlegible }

public enum SoundMode { Off, On, ErrorsOnly }

public enum ThemeChoice { FollowWindows, Light, Dark }
