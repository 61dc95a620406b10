/*
 * Builds a copyable request snippet for one entry of Tabs by joining fixed template pieces with
 * the caller's base URL, model and key. Get keeps no state, and callers should pass the same Tabs
 * entry that they display.
 */
using UiText = global::Assets.UiText;

namespace Syrinix.Services;

/// <summary>Generates ready-to-copy code for calling the configured POST target, one snippet per tab.</summary>
public static class ApiSnippets
{
    /// <summary>
    /// This array sets the display order. Gn() has no branch of its own in Get, so it gets the
    /// final default template, as does any unknown tab name.
    /// </summary>
    public static readonly string[] Tabs = [UiText.Gn(), UiText.ada(), UiText.adB(), UiText.adb(), UiText.Kl(), UiText.jq()];

    public static string Get(string tab, string baseUrl, string model, string? apiKey)
    {
        // With no key, every template embeds the UiText.aDZ() text in its place. Auth is only used
        // by the default template, and becomes UiText.Bp() when there is no key.
        string key = apiKey ?? UiText.aDZ();
        string auth = apiKey is not null ? UiText.aDz() + apiKey + UiText.adA() : UiText.Bp();
        string snippet;
        if (tab == UiText.ada())
        {
            snippet = UiText.adC() + baseUrl + UiText.adc() + key + UiText.adD() + model + UiText.add();
        }
        else if (tab == UiText.adB())
        {
            snippet = UiText.adE() + baseUrl + UiText.ade() + key + UiText.adF() + model + UiText.adf();
        }
        else if (tab == UiText.adb())
        {
            snippet = UiText.adG() + baseUrl + UiText.adc() + key + UiText.adg() + model + UiText.adH() + baseUrl + UiText.adh();
        }
        else if (tab == UiText.jq())
        {
            snippet = UiText.adI() + baseUrl + UiText.adc() + key + UiText.adg() + model + UiText.adi();
        }
        else if (tab == UiText.Kl())
        {
            snippet = UiText.adJ() + baseUrl + UiText.adc() + key + UiText.adg() + model + UiText.adj() + key
                + UiText.adK() + baseUrl + UiText.adk() + baseUrl + UiText.adL();
        }
        else
        {
            snippet = UiText.adl() + baseUrl + UiText.adM() + auth + UiText.adm() + model + UiText.adN();
        }
        return snippet;
    }
}
