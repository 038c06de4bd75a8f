/*
 * A sound player interface that plays one of five named sound cues.
 */
namespace JalmeTia.ViewModels.Feedback;

public interface ISoundPlayer
{
    void Play(SoundCue cue);
}

public enum SoundCue { LinePosted, Error, SaleComplete, CardApproved, CardDeclined }
