namespace QualaLio.Core;

/// <summary>
/// Names the AI gives its move suggestions always begin with, so the app with the apply engine always knows a folder was the AI's idea.
/// </summary>
public static class AiSuggestions
{
    /// <summary>The prefix every AI-suggested folder name starts with.</summary>
    public const string NamePrefix = "AI: ";

    /// <summary>The label shown next to AI-suggested folders, so the resident always knows who made the suggestion.</summary>
    public const string Label = "Suggested by AI";

    /// <summary>Whether a folder name was suggested by the AI.</summary>
    public static bool IsSuggested(string name) => name.StartsWith(NamePrefix, StringComparison.Ordinal);
}
