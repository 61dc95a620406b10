using Syrinix.Services.Anywhere;
using UiText = Assets.UiText;

namespace Copilot;

internal sealed partial class CopilotService
{
    /// <summary>The data and items kinds show their result as data (CopilotData), the others as text.</summary>
    private static readonly CopilotKind[] KindTable =
    {
        new(UiText.aT(), "Reply", "reply", "text"),
        new(UiText.aX(), "Summarise", "doc", "text"),
        new(UiText.ax(), "Translate", "globe", "text"),
        new(UiText.aw(), "Explain", "spark", "text"),
        new(UiText.aV(), "Review", "check", "text"),
        new(UiText.av(), "Key points", "list", "text"),
        new(UiText.ay(), "Questions", "help", "text"),
        new(UiText.aY(), "Draft", "pen", "text"),
        new(UiText.aZ(), "Search", "search", "text"),
        new(UiText.anI(), "Ask", "chat", "text"),
        new(UiText.az(), "Remind me", "clock", "text"),
        new(UiText.Ba(), "Keep for later", "bookmark", "text"),
        new(UiText.Bq(), "Analyse the data", "chart", UiText.Gg()),
        new(UiText.BQ(), "Compare the items", "table", UiText.BQ()),
    };

    /// <summary>Every kind the model may suggest.</summary>
    private static IEnumerable<CopilotKind> CopilotKinds => KindTable;

    /// <summary>Kinds whose answer is plain text the model can write ahead, before the user picks them.</summary>
    private static readonly HashSet<string> PreparableKinds = new()
    {
        UiText.aT(), UiText.aX(), UiText.ax(), UiText.aw(), UiText.aV(), UiText.av(), UiText.ay(), UiText.aY(), UiText.anI(),
    };

    /// <summary>The kind with this id; a custom action (its id starts with the action prefix) is a text kind named after the action.</summary>
    public static CopilotKind? ResolveKind(string id)
        => KindTable.FirstOrDefault(k => k.Id == id)
           ?? (id.StartsWith(UiText.avl()) ? new CopilotKind(id, id[UiText.avl().Length..], "spark", "text") : null);
}
