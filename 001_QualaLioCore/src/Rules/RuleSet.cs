namespace QualaLio.Core.Rules;

/// <summary>
/// Rules keep their list order, which decides which rule claims an item first.
/// </summary>
public sealed record RuleSet(long Id, Guid AgentId, string Name, DateTime UpdatedUtc, IReadOnlyList<InventoryRule> Rules)
{
    /// <summary>The assistant's work, not the user's.</summary>
    public bool IsSuggestedByAi => AiSuggestions.IsSuggested(Name);
}
