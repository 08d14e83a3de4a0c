/*
 * Tests extensions through the window's internal parametres.html page, its extensions menu and
 * other browsers' profiles on disk. Avec builds those profiles under a LOCALAPPDATA of its own,
 * clears the window's extensions.json and extensions folder, then opens a window and hands it the
 * page. Tests post JSON messages to the page the way its script would, and read the extension list
 * from the state sent back or watch the bubble text. Afterwards Avec clears the installs again and
 * restores LOCALAPPDATA, so no test sees another's extensions.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex.Tests;

/// <summary>Extensions, through the settings page, the menu and the stand-in's profile.</summary>
public class ExtensionsTests
{
    /// <summary>
    /// Extension ids are 32 letters from a to p; A, B and the Edge one made of c's all have that
    /// shape.
    /// </summary>
    static readonly string A = new('a', 32), B = new('b', 32);

    static CoreWebView2 Page(Navigateur nav) => Essai.Interne(nav, "parametres.html");

    // Posts a page message; gives the extensions of the state sent back, by name.
    static Dictionary<string, (string id, bool active)> Poster(CoreWebView2 c, string json)
        => Essai.Poster(c, json)["extensions"]!.AsArray().ToDictionary(e => (string)e!["nom"]!, e => ((string)e!["id"]!, (bool)e["active"]!));

    // A window with no extension installed, and other browsers' profiles in a LOCALAPPDATA of its
    // own: Chrome's two both hold A (newest version counts), one holds B; Edge a third.
    static void Avec(Action<Navigateur, CoreWebView2> corps) => Essai.Sur(() =>
    {
        // A fresh folder name per run keeps profiles from earlier runs out of the scan.
        string avant = Environment.GetEnvironmentVariable("LOCALAPPDATA"), local = Path.Combine(Essai.Dossier, "local-" + Guid.NewGuid().ToString("N"));
        void Profil(string profil, string id, string version, string manifeste, params string[] fichiers)
        {
            // Each entry is "relative path=content". From Extensions/id/version,
            // "../../../Bookmarks" resolves to the profile folder itself, so each folder looks
            // like a real browser profile.
            foreach (var f in fichiers.Append("manifest.json=" + manifeste).Append("../../../Bookmarks={}"))
            {
                // Only the first '=' splits path from content, so content may itself hold '='.
                var fichier = new FileInfo(Path.Combine(local, profil, "Extensions", id, version, f.Split('=')[0]));
                fichier.Directory.Create();
                File.WriteAllText(fichier.FullName, f.Substring(f.IndexOf('=') + 1));
            }
        }
        string g = "Google/Chrome/User Data/";
        foreach (string p in new[] { "Default", "Profile 1" })
            Profil(g + p, A, "2.0_0", """{"name":"__MSG_nomExt__","default_locale":"fr","action":{"default_popup":"/popup.html"}}""",
                """_locales/fr/messages.json={"NomExt":{"message":"Traducteur"}}""", "popup.html=<title>P</title>");
        // This older version of A in Default, named "Ancien", never appears in the results, so the
        // 2.0_0 copy is the one that counts.
        Profil(g + "Default", A, "1.0_0", """{"name":"Ancien"}""");
        // B has only an options page, which the menu must open in place of a popup.
        Profil(g + "Profile 1", B, "1_0", """{"name":"Réglages seuls","options_ui":{"page":"options.html"}}""", "options.html=<title>O</title>");
        Profil("Microsoft/Edge/User Data/Default", new('c', 32), "3_0", """{"name":"Sans fenêtre"}""");
        Environment.SetEnvironmentVariable("LOCALAPPDATA", local);
        string ext = Path.Combine(Essai.Dossier, "extensions");
        // Nettoyer runs before opening and again in finally, so every test starts and ends with
        // nothing installed.
        void Nettoyer() { File.Delete(ext + ".json"); if (Directory.Exists(ext)) Directory.Delete(ext, true); }
        Nettoyer();
        var nav = Essai.Ouvrir();
        try { corps(nav, Page(nav)); }
        finally { Essai.Fermer(nav); Nettoyer(); Environment.SetEnvironmentVariable("LOCALAPPDATA", avant); }
    });

    [Fact]
    public void LeReglageRelanceLeMoteurEtLeBoutonSuit() => Avec((nav, c) =>
    {
        foreach (bool oui in new[] { false, true })
        {
            var avant = Essai.Lire<object>(nav, "env");
            // The message is built as the page would send it; ToLower gives a JSON boolean.
            Page(nav).PosterMessage($$"""{"type":"reglage","cle":"Extensions","valeur":{{oui.ToString().ToLower()}}}""");
            // A toggle counts only once a new environment object exists with the matching
            // extension flag and the toolbar button's visibility follows it; the wait allows 10 s.
            Assert.True(Essai.Attendre(() => Essai.Lire<object>(nav, "env") is CoreWebView2Environment e && e != avant
                && e.Options.AreBrowserExtensionsEnabled == oui && Essai.Lire<Control>(nav, "boutonExtensions").Visible == oui, 10000));
            Assert.Equal(oui, Parametres.Lire().Extensions);
        }
    });

    [Fact]
    public void UnLienDuStore() => Avec((nav, c) =>
    {
        // A store link with no id in it gets a prompt for a proper link instead of a download.
        Poster(c, """{"type":"extStore","lien":"https://chromewebstore.google.com/detail/x"}""");
        Assert.StartsWith("Colle le lien d'une extension", Essai.Bulle(nav));
        // The download goes through a loopback relay (https_proxy, which HttpClient follows) that refuses it.
        string? demande = null;
        // Every request gets Essai.Refus, and its first line is kept to show where the download
        // went.
        var relais = Essai.Relais(t => { demande = t.Split('\n')[0]; return Essai.Refus; }, out var adresse);
        // .NET's HttpClient reads https_proxy on Unix, so the download reaches the relay as a
        // CONNECT.
        Environment.SetEnvironmentVariable("https_proxy", "http://" + adresse);
        try
        {
            Poster(c, $$"""{"type":"extStore","lien":"https://chromewebstore.google.com/detail/x/{{A}}"}""");
            Assert.Equal("Cette extension n'a pas pu être téléchargée.", Essai.Bulle(nav));
            // The package is fetched from clients2.google.com, not from the store page's host.
            Assert.Equal("CONNECT clients2.google.com:443 HTTP/1.1", demande);
        }
        finally { Environment.SetEnvironmentVariable("https_proxy", null); relais.Stop(); }
    });

    [Fact]
    public void LesExtensionsDAilleursUneFoisChacunePuisActiverRetirer() => Avec((nav, c) =>
    {
        // Four profile folders give three names: A counts once across both Chrome profiles, and
        // its older "Ancien" copy does not show.
        Assert.Equal(["Réglages seuls", "Sans fenêtre", "Traducteur"], Poster(c, """{"type":"extReprendre"}""").Keys.OrderBy(n => n));
        Assert.Equal("3 extensions reprises.", Essai.Bulle(nav));
        // A second import finds nothing new, yet its reply still lists the installed extensions,
        // which gives Traducteur's id.
        string id = Poster(c, """{"type":"extReprendre"}""")["Traducteur"].id;
        Assert.Equal("Aucune nouvelle extension à reprendre.", Essai.Bulle(nav));

        // Enable, disable and remove one.
        Assert.False(Poster(c, $$"""{"type":"extActiver","id":"{{id}}","active":false}""")["Traducteur"].active);
        Assert.True(Poster(c, $$"""{"type":"extActiver","id":"{{id}}","active":true}""")["Traducteur"].active);
        // Removing an extension drops it from the list sent back.
        Assert.Equal(["Réglages seuls", "Sans fenêtre"], Poster(c, $$"""{"type":"extRetirer","id":"{{id}}"}""").Keys.OrderBy(n => n));
    });

    [Fact]
    public void LeMenuOuvreLaFenetreDeLExtension() => Avec((nav, c) =>
    {
        var ids = Poster(c, """{"type":"extReprendre"}""");
        // Ouvrir opens the menu, clicks the named line and waits up to 3 s for an owned
        // "Extension" window whose WebView2 has a title. It closes that window and returns its
        // address, or null if no such window appeared.
        string? Ouvrir(string nom)
        {
            Essai.Appeler(nav, "MenuExtensions");
            Assert.True(Essai.Attendre(() => Essai.LignesDuVolet()?.Any(l => l.Titre == nom) == true));
            Essai.Cliquer(nom);
            WebView2? v = null;
            Essai.Attendre(() => (v = nav.OwnedForms.FirstOrDefault(f => f.Text == "Extension")?.Controls.OfType<WebView2>().First())?.CoreWebView2?.DocumentTitle is { Length: > 0 }, 3000);
            v?.FindForm().Close();
            return v?.CoreWebView2?.Source;
        }
        Assert.Equal($"chrome-extension://{ids["Traducteur"].id}/popup.html", Ouvrir("Traducteur"));
        Assert.Equal($"chrome-extension://{ids["Réglages seuls"].id}/options.html", Ouvrir("Réglages seuls"));
        // An extension with neither popup nor options opens no window; the bubble explains why.
        Assert.Null(Ouvrir("Sans fenêtre"));
        Assert.Equal("Cette extension n'a pas de fenêtre : elle agit directement sur les pages.", Essai.Bulle(nav));
    });

    [Fact]
    public void UnCrxEnInvalidVaAuStore() => Avec((nav, c) =>
    {
        // A .invalid name resolves nowhere: only a relay reaches it, here one on loopback.
        string? demande = null;
        // The relay answers 200 with a four-byte body of the extension content type. The test
        // expects this reply to end in the download-failed bubble.
        var relais = Essai.Relais(t => { demande = t.Split('\n')[0]; return "HTTP/1.1 200 OK\r\nContent-Type: application/x-chrome-extension\r\nContent-Length: 4\r\n\r\nCr24"; }, out var adresse);
        try
        {
            // Relancer with the relay's address restarts the engine through it, which replaces the
            // tab's core, so c is fetched again after loading.
            Essai.Attendre(nav, "Relancer", adresse);
            Assert.True(Essai.Attendre(() => nav.Actif?.Vue?.CoreWebView2 != null && !nav.Actif.Charge));
            c = nav.Actif!.Vue!.CoreWebView2;
            c.Navigate($"http://magasin.invalid/{B}.crx");
            // The id comes from the file name: without it the store would ask for a link.
            Assert.True(Essai.Attendre(() => Essai.Bulle(nav) == "Cette extension n'a pas pu être téléchargée.", 10000), Essai.Bulle(nav));
            // The request reached the relay as a plain proxy GET with the full URL, and no .crx
            // file stays in the downloads folder.
            Assert.Equal($"GET http://magasin.invalid/{B}.crx HTTP/1.1", demande);
            Assert.False(File.Exists(Path.Combine(c.Profile.DefaultDownloadFolderPath, B + ".crx")));
        }
        finally { relais.Stop(); }
    });
}
