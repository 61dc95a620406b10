namespace Syrinix.Services.Web
{
    /// <summary>
    /// The result of fetching one page: its address, markup, status code and error text.
    /// </summary>
    public sealed record RenderedPage(string Url, string Html, int Status, string Error);
}
