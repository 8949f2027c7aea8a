namespace windows_clementine.Models;

/// <summary>The support conversation's state sent with a support thread or its messages.</summary>
public sealed class SupportConversationSummary
{
}
