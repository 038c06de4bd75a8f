namespace JalmeTia.ViewModels.Feedback;

/// <summary>
/// Plays nothing, so Play is safe to call where there is no sound output at all.
/// </summary>
public sealed class SilentSoundPlayer : ISoundPlayer
{
	/// <summary>
	/// Ignores every cue, so callers need no null check on the player.
	/// </summary>
	public void Play(SoundCue cue)
	{
	}
}
