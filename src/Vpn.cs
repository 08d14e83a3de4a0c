using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

/// <summary>Le compte GARVADEX et son VPN : le jeton du compte, l'annonce au serveur, les identifiants du relais.</summary>
internal static class Vpn
{
    internal sealed record Resultat(bool Ok, string Message, string? Relais);

    // Ce que la dernière annonce a donné ; Oublier les efface. L'adresse du serveur vient des
    // réglages enregistrés : cette classe ne connaît pas la fenêtre.
    static string? relais, identifiant, motDePasse;

    /// <summary>Annonce le navigateur au serveur du compte, qui répond par le relais et ses identifiants.</summary>
    public static async Task<Resultat> Annoncer(CoreWebView2Environment env, Control hote)
    {
        try
        {
            string? jeton = await LireJeton(env, hote);
            if (string.IsNullOrEmpty(jeton))
                return new(false, "Connecte-toi à ton compte GARVADEX (avec « Rester connecté ») pour utiliser le VPN.", null);
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
            HttpRequestMessage requete = new(HttpMethod.Post, Parametres.Lire().Serveur + "/api/navigateur/vpn") { Headers = { Authorization = new("Bearer", jeton) } };
            using HttpResponseMessage reponse = await http.SendAsync(requete);
            if (reponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new(false, "Ta connexion à GARVADEX a expiré : reconnecte-toi pour utiliser le VPN.", null);
            if (!reponse.IsSuccessStatusCode)
                return new(false, "Le serveur GARVADEX refuse le VPN pour l'instant : réessaie plus tard.", null);
            JsonNode? d = JsonNode.Parse(await reponse.Content.ReadAsStringAsync());
            relais = (string?)d?["relais"];
            identifiant = (string?)d?["identifiant"];
            motDePasse = (string?)d?["motDePasse"];
            return new(true, "", relais);
        }
        catch { return new(false, "Le serveur GARVADEX ne répond pas : vérifie ta connexion puis réessaie.", null); }
    }

    /// <summary>Le jeton du compte : le cookie « jeton » du serveur, lu par une vue cachée sur ce moteur. Null : pas connecté.</summary>
    public static async Task<string?> LireJeton(CoreWebView2Environment env, Control hote)
    {
        // Cookies are only reachable through a view: a hidden one, for the time of the read.
        WebView2 vue = new() { Visible = false, Size = new Size(1, 1) };
        hote.Controls.Add(vue);
        _ = vue.Handle;
        try
        {
            await vue.EnsureCoreWebView2Async(env);
            var cookies = await vue.CoreWebView2.CookieManager.GetCookiesAsync(Parametres.Lire().Serveur);
            return cookies.FirstOrDefault(k => k.Name == "jeton")?.Value;
        }
        finally { vue.Dispose(); }
    }

    /// <summary>L'argument du moteur qui fait passer ses pages par le relais.</summary>
    public static string Arguments(string relais) => "--proxy-server=" + relais;

    /// <summary>
    /// Answers only the relay's own challenge with the last announcement's credentials: for a proxy
    /// challenge the engine gives the proxy's address, so a site's challenge never gets them.
    /// </summary>
    public static void Repondre(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
    {
        if (relais == null || !Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u)
            || !string.Equals(u.Authority, relais, StringComparison.OrdinalIgnoreCase)) return;
        e.Response.UserName = identifiant;
        e.Response.Password = motDePasse;
    }

    public static void Oublier() => relais = identifiant = motDePasse = null;
}
