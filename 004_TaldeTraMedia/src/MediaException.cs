namespace TaldeTra.Media;

/// <summary>En videofil kan ikke åbnes, læses eller afkodes.</summary>
public sealed class MediaException : Exception
{
    /// <summary>
    /// The text is shown as is; Check appends FFmpeg's own error description.
    /// </summary>
    public MediaException(string message) : base(message)
    {
    }
}
