using System.IO;
using System.Media;
using JalmeTia.ViewModels.Feedback;

namespace JalmeTia.App.Infrastructure;

/// <summary>Plays a feedback cue. Each cue's wave is built in memory the first
/// time it is asked for and kept, so no sound file needs shipping.</summary>
public sealed class WavSoundPlayer : ISoundPlayer
{
    private readonly Dictionary<SoundCue, SoundPlayer> _players = [];

    public void Play(SoundCue cue)
    {
        try
        {
            // Each cue's player is built and loaded once, then reused. Players are never disposed.
            if (!_players.TryGetValue(cue, out var player))
            {
                player = new SoundPlayer(new MemoryStream(ToneWave.Create(cue)));
                player.Load();
                _players[cue] = player;
            }
            player.Play();
        }
        catch (InvalidOperationException)
        {
            // No sound device, or one that cannot play this: the till answers
            // without it rather than not at all.
        }
    }
}
