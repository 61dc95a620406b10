using Assets;

namespace Syrinix.Services.Web;

/// <summary>
/// Everything web search did for one answer, so the answer's why can show it —
/// which pages were read, which were skipped and why, whether an engine was
/// launched. Starts empty so "no search happened" and "a search happened but
/// found nothing" read differently.
/// </summary>
public sealed class WebSearchLog
{
	/// <summary>Whether the pipeline ran at all.</summary>
	public bool Searched { get; set; }

	/// <summary>How far the pipeline went.</summary>
	public string Depth { get; set; } = UiText.Bp();

	/// <summary>Every query sent, in order.</summary>
	public List<string> Queries { get; set; } = new();

	/// <summary>Which engines those queries went to.</summary>
	public List<string> Engines { get; set; } = new();

	/// <summary>Search hits returned across all queries, before filtering.</summary>
	public int Results { get; set; }

	/// <summary>Every page touched, read or not — each carries its status.</summary>
	public List<WebPageLog> Pages { get; set; } = new();

	/// <summary>
	/// Pages read <i>from inside other pages</i> — the leads the search
	/// results pointed to. Kept separate from <see cref="Pages"/>.
	/// </summary>
	public List<WebPageLog> Linked { get; set; } = new();

	/// <summary>Pages actually read (have a status of read) — for the chrome label.</summary>
	public int Read => Pages.Count(b => b.Status == UiText.wu());

	/// <summary>RAM passages embedded from the read pages.</summary>
	public int Passages { get; set; }

	/// <summary>Whether passages were embedded.</summary>
	public bool Embedded { get; set; }

	/// <summary>Whether the run failed.</summary>
	public bool Failed { get; set; }

	/// <summary>Wall time the pipeline took, so a slow setting is visible.</summary>
	public double Seconds { get; set; }

	/// <summary>One short sentence on how it ended.</summary>
	public string? Note { get; set; }
}

/// <summary>
/// One page web search touched: where it is, what it was called, whether it was read
/// (and how), and which source number it became.
/// </summary>
public sealed class WebPageLog
{
	public string Url { get; set; } = "";
	public string Title { get; set; } = "";
	public string Site { get; set; } = "";
	public string Status { get; set; } = "";
	/// <summary>How the page was fetched, when it was read.</summary>
	public string? Via { get; set; }
	/// <summary>The source number the answer cites it by; null when it became no source.</summary>
	public int? Source { get; set; }
	public string? Published { get; set; }
	/// <summary>Whether a screenshot of the page was taken.</summary>
	public bool Screenshot { get; set; }
}

/// <summary>
/// Progress the UI shows while web search works.
/// </summary>
public sealed record WebProgress(string Text, int Done = 0, int Total = 0);

/// <summary>
/// A finished web search: the block that goes to the model, the sources behind it,
/// and the log the answer's why can show. Null block means nothing was found.
/// </summary>
public sealed record WebOutcome(string? Block, List<Syrinix.Services.Knowledge.SourceRef> Sources, WebSearchLog Log,
	IReadOnlyList<LinkedPage>? Links = null)
{
	/// <summary>
	/// The leads that were actually read - as distinct from
	/// <c>Links</c>, which is every lead the run held.
	/// </summary>
	public List<LinkedPage> LinksRead => Links?.Where(b => b.Ok).ToList() ?? new List<LinkedPage>();

	/// <summary>
	/// The screenshot of every lead that was read and has one, for the answer
	/// bubble's image strip.
	/// </summary>
	public List<ImageAttachment> Shots =>
		LinksRead.Where(b => b.Shot is not null).Select(b => b.Shot!).ToList();

	/// <summary>True when there is either text or leads for the chrome to show.</summary>
	public bool Any => Block is not null || LinksRead.Count > 0;
}
