namespace QualaLio.Core;

/// <summary>One line of the terms & conditions: bolded heading, plain text after it.</summary>
public sealed record TermsPoint(string Heading, string Text);

/// <summary>
/// The terms & conditions the resident agrees to. The version (see <see cref="CurrentVersion"/>) is the viewer's release version, so
/// every update asks again before the viewer opens. Kept simple on purpose so unit tests can check it and residents can read it in one go.
/// </summary>
public static class Terms
{
    /// <summary>Shown above the list: a clear statement that the app is beta software.</summary>
    public const string Intro = "QualaLio is new software, still being tested. Please read these points before you use it.";

    /// <summary>What happens to the residents' information, pointing at the full policy.</summary>
    public const string PrivacyNote = "How QualaLio handles your information (what stays on your computer, and what goes to Linden Lab or to your AI assistant if you turn it on) is explained in our Privacy Policy. Please read it before you agree.";

    /// <summary>The checkbox the resident must tick before Login is enabled. It names the Privacy Policy so agreeing covers what the policy says.</summary>
    public const string Agreement = "I have read and agree to these terms and the Privacy Policy";

    /// <summary>The terms version stamped into the settings file when the resident agrees.</summary>
    public static string CurrentVersion => ViewerInfo.ReleaseVersion;

    /// <summary>Whether the resident still has to agree (no acceptance on file for this version).</summary>
    public static bool NeedsAcceptance(AppSettings settings) => settings.AcceptedTermsVersion != CurrentVersion;

    /// <summary>The points, boiled down plain language: what the app is and isn't responsible for, what it does and doesn't do.</summary>
    public static IReadOnlyList<TermsPoint> Points { get; } =
    [
        new(
            "Use at your own risk",
            "The app is provided \"as is\", without warranty of any kind. You use it at your own risk."),
        new(
            "We take care, but no software is foolproof",
            "The app never deletes items and never empties your Trash. Every move plan is shown to you and only runs after you approve it, and moves can be undone. Still, like any software, it can have bugs, and the grid can fail or time out in the middle of a move. Start with small plans and check the result in your viewer."),
        new(
            "AI can make mistakes",
            "If you turn on the AI assistant, its suggestions may be wrong or may not fit how you like to organize. We can't foresee everything an AI will suggest. Check every suggestion before you approve it. While it is on, what your AI reads (folder and item names, descriptions and creators) goes to your AI's provider under that provider's terms."),
        new(
            "Your account",
            "Logging in starts a real session for your avatar and logs out any other viewer using the same account. Your password goes only to Linden Lab's login server and is never saved. You remain responsible for your account and for following Linden Lab's Terms of Service."),
        new(
            "Our responsibility",
            "To the extent the law allows, NorviDor Labs is not liable for lost, misplaced or damaged inventory, or any other loss, that comes from using the app."),
    ];
}
