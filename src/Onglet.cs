using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

/// <summary>
/// Un onglet. Les listes le retrouvent par référence : deux onglets sur la même page restent deux.
/// </summary>
internal sealed class Onglet
{
    public string Url { get; set; } = "";
    public string Titre { get; set; } = "";
    public WebView2? Vue { get; set; }
    public bool Son { get; set; }
    /// <summary>Caché depuis ; DateTime.MaxValue tant qu'il est montré.</summary>
    public DateTime CacheDepuis { get; set; } = DateTime.MaxValue;
    public Onglet? Partenaire { get; set; }
    public Groupe? Groupe { get; set; }
    public bool Epingle { get; set; }
    public bool Decharge { get; set; }
    public bool Charge { get; set; }
    public string? ScriptGoogle { get; set; }
    public Image? Icone { get; set; }
    public bool SansGpu { get; set; }
    public IReadOnlyList<CoreWebView2Cookie>? CookiesAPorter { get; set; }
}
