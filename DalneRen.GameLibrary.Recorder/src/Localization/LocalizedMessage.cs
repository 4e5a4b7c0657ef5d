namespace DalneRen.GameLibrary.Recorder.Localization;

/// <summary>
/// One piece of log text, held as the resource it came from rather than as text, so it can be rendered in both the
/// tester's language and English.
/// </summary>
/// <remarks>
/// <see cref="ToString"/> renders the message in the current UI language; <see cref="InEnglish"/> renders the same
/// resource in English.
/// </remarks>
internal readonly struct LocalizedMessage
{
    /// <summary>
    /// The resource key, or <c>null</c> for the empty message, which is what a default <see cref="LocalizedMessage"/> holds.
    /// </summary>
    private readonly string? _key;

    /// <summary>The format arguments.</summary>
    private readonly object[]? _arguments;

    /// <summary>
    /// A default instance has a null key and null arguments, and renders as an empty string in
    /// either language.
    /// </summary>
    private LocalizedMessage(string? key, object[]? arguments)
    {
        _key = key;
        _arguments = arguments;
    }

    /// <summary>A message from a resource key, with the resource's own placeholders filled in.</summary>
    internal static LocalizedMessage Of(string key, params object[] arguments)
    {
        // Passing null explicitly binds to the params array and leaves the arguments null.
        // ToString and InEnglish replace that with an empty array.
        return new LocalizedMessage(key, arguments);
    }

    /// <summary>
    /// The message in the agent's current UI language.
    /// </summary>
    public override string ToString() => _key is null
        ? string.Empty
        : Strings.Current(_key, _arguments ?? []);

    /// <summary>
    /// The message in English, as a support engineer reading the log would expect it.
    /// </summary>
    internal string InEnglish() => _key is null
        ? string.Empty
        : Strings.English(_key, _arguments ?? []);
}
