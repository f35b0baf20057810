namespace BentoBox;

/// <summary>One media session as MediaHub last read it: what plays, its state, which controls
/// the player offers, and its timeline. A snapshot, replaced on every refresh.</summary>
internal sealed record MediaSession
{
    /// <summary>The session's source app id, with "#n" on the repeats of one app id.</summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Album { get; init; } = "";
    public MediaStatus Status { get; init; }

    public bool CanPlay { get; init; }
    public bool CanPause { get; init; }
    public bool CanNext { get; init; }
    public bool CanPrevious { get; init; }
    public bool CanSeek { get; init; }

    /// <summary>The timeline: its start and end, and the position at <see cref="PositionAt"/>
    /// (UTC; MinValue when the player gave no time).</summary>
    public TimeSpan Start { get; init; }
    public TimeSpan End { get; init; }
    public TimeSpan Position { get; init; }
    public DateTime PositionAt { get; init; }
    public double Rate { get; init; } = 1.0;

    /// <summary>The last moment the session was seen playing (or first seen).</summary>
    public DateTime LastActive { get; init; }

    public bool Playing => Status == MediaStatus.Playing;

    /// <summary>The track's length; zero when the player doesn't say.</summary>
    public TimeSpan Duration => End > Start ? End - Start : TimeSpan.Zero;

    /// <summary>A readable name of the player, from the app id without its "#n".</summary>
    public string AppName => MediaRules.AppName(Id.Contains('#') ? Id[..Id.LastIndexOf('#')] : Id);
}
