namespace Syrinix.Services.Web
{
    /// <summary>
    /// The result of fetching one page: its address, markup, status code and error text.
    /// </summary>
    public sealed record RenderedPage(string Url, string Html, int Status, string Error)
    {
        /// <summary>The address the browser ended on: <see cref="Url"/> is already the address after redirects.</summary>
        public string FinalUrl => Url;
    }
}
