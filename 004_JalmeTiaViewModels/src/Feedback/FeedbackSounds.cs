using JalmeTia.ViewModels.Appearance;

namespace JalmeTia.ViewModels.Feedback;

/// <summary>
/// Plays a cue only when the sound setting allows it: every cue when sound is on, only the
/// error cues when it is set to errors only, and none when it is off.
/// </summary>
public sealed class FeedbackSounds
{
	private readonly ISoundPlayer _player;
	/// <summary>
	/// The mode is read on every Play rather than captured once, so a change to the setting takes
	/// effect on the next cue.
	/// </summary>
	private readonly Func<SoundMode> _mode;

	public FeedbackSounds(ISoundPlayer player, Func<SoundMode> mode)
	{
		_player = player;
		_mode = mode;
	}

	/// <summary>Never plays anything.</summary>
	public static FeedbackSounds None { get; } = new(new SilentSoundPlayer(), () => SoundMode.Off);

	/// <summary>The cues that say something has gone wrong, as opposed to the confirmations.</summary>
	public static bool IsError(SoundCue cue) => cue is SoundCue.Error or SoundCue.CardDeclined;

	public void Play(SoundCue cue)
	{
		SoundMode mode = _mode();
		// && binds tighter than ||. Errors-only plays the cue only when IsError holds, and any
		// other mode plays nothing.
		if (mode == SoundMode.On || mode == SoundMode.ErrorsOnly && IsError(cue))
			_player.Play(cue);
	}
}
