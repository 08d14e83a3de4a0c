/*
 * Posts JSON messages to an internal page's view, as its scripts do, and checks the replies, the
 * window's settings, the saved file, and side effects such as files, bubbles and navigations. Avec
 * opens a window and hands the test the view of the named internal page (an empty name gives the
 * home tab). It always closes the window, then runs an optional cleanup. Essai.Poster sends a
 * message and returns a JSON reply, optionally waiting for a given reply type or for a predicate
 * on it; c.PosterMessage is used where no reply is awaited.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvadex;
using Microsoft.Web.WebView2.Core;

namespace Garvadex.Tests;

// The internal pages' messages, as their scripts post them.
public class PagesTests
{
    /// <summary>
    /// Pages is the internal pages' base address; Etat asks a page for its state object.
    /// </summary>
    const string Pages = "https://accueil.garvadex/", Etat = """{"type":"etat"}""";

    // A window, and the view of that internal page (or of the home tab).
    static void Avec(string page, Action<Navigateur, CoreWebView2> corps, Action? apres = null) => Essai.Sur(() =>
    {
        // nav stays null if opening fails, so finally closes only a window that exists. apres runs
        // either way, letting a test restore what it changed outside the window.
        Navigateur? nav = null;
        try
        {
            nav = Essai.Ouvrir();
            corps(nav, Essai.Interne(nav, page));
        }
        finally { if (nav != null) Essai.Fermer(nav); apres?.Invoke(); }
    });

    [Fact]
    public void ReglagesFondDossierEtMiseAJour() => Avec("parametres.html", (nav, c) =>
    {
        // An unknown key must leave the settings unchanged, which is checked by comparing their
        // serialized form.
        string avant = JsonSerializer.Serialize(nav.Reglages);
        Essai.Poster(c, """{"type":"reglage","cle":"Inconnu","valeur":true}""");
        Assert.Equal(avant, JsonSerializer.Serialize(nav.Reglages));
        JsonObject e = null!;
        // Each "key=value" pair is split on '=' into a reglage message, sent in order; e is the
        // reply to the last one. Out-of-range values are clamped (999999 to 86400, -5 to 0, 100000
        // to 65536, 250 to 100), and "aucun" is refused, so Moteur stays "bing".
        foreach (var r in """Accent="#3366FF" Moteur="bing" Moteur="aucun" OngletsVerticaux=true BarreFavoris=false BarreLaterale=false""".Split(' ')
            .Concat("""VeilleSecondes=999999 DechargementMinutes=-5 PlafondMemoire=100000 PlafondCpu=250 ModeStudio=true""".Split(' ')))
            e = Essai.Poster(c, $$"""{"type":"reglage","cle":"{{r.Split('=')[0]}}","valeur":{{r.Split('=')[1]}}}""");
        // "#3366FF" is 0x33, 0x66, 0xFF, which is 51, 102, 255; the accent is saved lower-cased as
        // "#3366ff".
        Assert.Equal("51, 102, 255", (string?)e["couleurs"]!["acc"]);
        // The bar's blocker button follows at once.
        var bloqueur = Essai.Lire<Bouton>(nav, "boutonBloqueur");
        Assert.Equal("Bloqueur de pubs : actif", bloqueur.Aide);
        Essai.Poster(c, """{"type":"reglage","cle":"Bloqueur","valeur":false}""");
        Assert.Equal("Bloqueur de pubs : éteint", bloqueur.Aide);
        var p = Parametres.Lire();
        Assert.Equal(("#3366ff", "bing", 86400, 0, 65536, 100, true, false, false, true), (p.Accent, p.Moteur, p.VeilleSecondes,
            p.DechargementMinutes, p.PlafondMemoire, p.PlafondCpu, p.OngletsVerticaux, p.BarreFavoris, p.BarreLaterale, p.ModeStudio));

        // A GIF data URL is stored as fond.gif in the fichiers folder and served back with a ?v=
        // suffix. A text/plain one is refused with a bubble that names the accepted formats.
        e = Essai.Poster(c, """{"type":"fond","image":"data:image/gif;base64,R0lGODlhAQABAAAAACw="}""");
        Assert.True(File.Exists(Path.Combine(Essai.Dossier, "fichiers", "fond.gif")));
        Assert.StartsWith("https://fichiers.garvadex/fond.gif?v=", (string?)e["ajouts"]!["fond"]);
        c.PosterMessage("""{"type":"fond","image":"data:text/plain;base64,aGVsbG8="}""");
        Assert.True(Essai.Attendre(() => Essai.Bulle(nav).Contains("JPG, PNG, WebP ou GIF")));

        // A chosen folder that is gone falls back; choisir false forgets it.
        string choisi = Directory.CreateDirectory(Path.Combine(Essai.Dossier, "choisi")).FullName, defaut = (string)Essai.Poster(c, Etat)["dossierDl"]!;
        nav.Reglages.DossierTelechargements = choisi;
        // A chosen folder is reported while it exists; once it is deleted, the default is reported
        // again.
        Assert.Equal(choisi, (string?)Essai.Poster(c, Etat)["dossierDl"]);
        Directory.Delete(choisi);
        Assert.Equal(defaut, (string?)Essai.Poster(c, Etat)["dossierDl"]);
        c.Profile.DefaultDownloadFolderPath = choisi;
        // choisir false clears the saved folder and sets the profile's download folder back to the
        // default.
        Essai.Poster(c, """{"type":"dossierDl","choisir":false}""");
        Assert.Equal((null, defaut), (Parametres.Lire().DossierTelechargements, c.Profile.DefaultDownloadFolderPath));

        // The reply is awaited by its type "miseAJour" and must report the state "portable" for
        // this window.
        Assert.Equal("portable", (string?)Essai.Poster(c, """{"type":"miseAJour"}""", "miseAJour")["etat"]);
    });

    [Fact]
    public void HistoriqueChercherOublierEffacer() => Avec("historique.html", (nav, c) =>
    {
        // History is cleared first so that only the three addresses added here count.
        Historique.Effacer();
        foreach (var u in new[] { "https://chat.fr/", "https://chien.fr/", "https://chat.fr/petit" }) Historique.Ajouter(u, "");
        string[] Adresses(JsonObject h) => h["liste"]!.AsArray().Select(v => (string)v!["u"]!).ToArray();
        // A search for "chat" returns the two matching addresses newest first: /petit, added last,
        // then the root.
        var h = Essai.Poster(c, """{"type":"historique","recherche":"chat"}""", "historique");
        Assert.Equal(new[] { "https://chat.fr/petit", "https://chat.fr/" }, Adresses(h));
        // An entry is forgotten by its time t and its address u; the reply repeats the "chat"
        // search.
        h = Essai.Poster(c, $$"""{"type":"historiqueOublier","t":{{h["liste"]![0]!["t"]}},"u":"https://chat.fr/petit","recherche":"chat"}""", "historique");
        Assert.Equal(new[] { "https://chat.fr/" }, Adresses(h));
        Assert.Empty(Adresses(Essai.Poster(c, """{"type":"historiqueEffacer"}""", "historique")));
    });

    [Fact]
    public void ImportDesFavorisDeChrome()
    {
        // Chrome's Default profile is created under a LOCALAPPDATA in the test folder. The
        // variable is set for the window, and Avec's cleanup restores it even on failure.
        string local = Path.Combine(Essai.Dossier, "LocalAppData"), profil = Path.Combine(local, @"Google\Chrome\User Data\Default");
        Directory.CreateDirectory(profil);
        void Favoris(params string[] noms) => File.WriteAllText(Path.Combine(profil, "Bookmarks"), """{"roots":{"bookmark_bar":{"children":["""
            + string.Join(",", noms.Select(n => $$"""{"type":"url","name":"{{n}}","url":"https://{{n}}.example/"}""")) + "]}}}");
        Favoris("un", "deux");
        string? avant = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        Environment.SetEnvironmentVariable("LOCALAPPDATA", local);
        Avec("parametres.html", (nav, c) =>
        {
            // At start, the window finds the Chrome bookmarks and offers to import them in a
            // bubble.
            Assert.True(Essai.Attendre(() => Essai.Bulle(nav).StartsWith("Tu viens de Chrome ?")));
            var id = Essai.Poster(c, Etat)["imports"]![0]!["id"];
            // Each import returns the shortcuts, whose "Favoris Chrome" folder holds the imported
            // bookmarks.
            JsonArray Dossier() => Essai.Poster(c, $$"""{"type":"importer","id":"{{id}}"}""")["raccourcis"]!.AsArray()
                .Single(x => (string?)x!["nom"] == "Favoris Chrome")!["elements"]!.AsArray();
            Assert.Equal(2, Dossier().Count);
            // After a third bookmark is written, importing again lists all three, and the bubble
            // counts only the new one.
            Favoris("un", "deux", "trois");
            Assert.Equal(new[] { "un", "deux", "trois" }, Dossier().Select(x => (string?)x!["nom"]));
            Assert.Equal("1 favori repris de Chrome.", Essai.Bulle(nav));
            Essai.Appeler(nav, "ProposerImport"); // once only
            Assert.Equal("1 favori repris de Chrome.", Essai.Bulle(nav));
        }, () => Environment.SetEnvironmentVariable("LOCALAPPDATA", avant));
    }

    [Fact]
    public void CommandesDeLaPageDesTelechargements() => Avec("telechargements.html", (nav, c) =>
    {
        Essai.SansTelechargements();
        // fin holds the slow response open; it is set at the end so that the server thread can
        // finish.
        var fin = new ManualResetEventSlim();
        // Half the file, then nothing until the test ends: the download keeps running.
        using var serveur = Essai.Servir(x =>
        {
            var r = x.Response;
            (r.ContentType, r.ContentLength64) = ("application/zip", 2000);
            r.OutputStream.Write(new byte[1000], 0, 1000);
            r.OutputStream.Flush();
            fin.Wait(15000);
        }, out var lent);
        nav.Reglages.DossierTelechargements = Directory.CreateDirectory(Path.Combine(Essai.Dossier, "dl")).FullName;
        // The folder is applied so that downloads land in the test's dl folder.
        Essai.Appeler(nav, "AppliquerDossierTelechargements");
        var accueil = nav.Onglets[0].Vue!.CoreWebView2;
        // Dl gives the etat of the download named nom, or null when it is not in the list.
        string? Dl(JsonObject l, string nom) => (string?)l["liste"]!.AsArray().FirstOrDefault(d => (string?)d!["nom"] == nom)?["etat"];
        JsonNode? id = 0;
        // Liste posts a command with the current id and waits for a "telechargements" reply in
        // which nom has the expected state. id starts at 0 and is set from the list once the slow
        // download runs.
        JsonObject Liste(string type, string nom, string? etat, string plus = "") =>
            Essai.Poster(c, $$"""{"type":"{{type}}","id":{{id}}{{plus}}}""", "telechargements", l => Dl(l, nom) == etat);
        accueil.Navigate(Essai.Page("petit.zip", ""));
        Liste("telechargements", "petit.zip", "fini");
        accueil.Navigate(lent + "lent.zip");
        // The slow download is the first entry of the list, and its id is used by every command
        // after it.
        id = Liste("telechargements", "lent.zip", "encours")["liste"]![0]!["id"];
        Liste("dlPause", "lent.zip", "pause");
        Liste("dlReprendre", "lent.zip", "encours");
        // The group " Travail " comes back trimmed to "Travail".
        Assert.Equal("Travail", (string?)Liste("dlGroupe", "lent.zip", "encours", ",\"groupe\":\" Travail \"")["liste"]![0]!["groupe"]);
        // dlVider takes the finished petit.zip out of the list, so its state reads null.
        Liste("dlVider", "petit.zip", null);
        Liste("dlAnnuler", "lent.zip", "annule");
        // Cancelled and then removed, the slow download leaves the list empty.
        Assert.Empty(Liste("dlRetirer", "lent.zip", null)["liste"]!.AsArray());
        fin.Set();
    });

    [Fact]
    public void AccueilSaisieVideoLocaleEtGoogle() => Avec("", (nav, c) =>
    {
        // The stand-in reads <user data>/cookies.json once: make it read it again.
        void Cookies(string json)
        {
            File.WriteAllText(Path.Combine(Essai.Dossier, "cookies.json"), json);
            var magasin = Essai.Lire<object>(c.CookieManager, "Magasin");
            magasin.GetType().GetField("liste", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(magasin, null);
        }
        Cookies("""[{"name":"SID","value":"x","domain":"www.google.com","path":"/"}]""");
        nav.Reglages.GoogleAvatar = "https://moi.example/a.png"; // LireAvatar then stays offline
        Assert.True((bool)Essai.Poster(c, Etat)["google"]!);
        Cookies("[]");
        Assert.False((bool)Essai.Poster(c, Etat)["google"]!);

        string page = Essai.Page("trouve.html", ""), video = Essai.Page("videos/clip.mp4", "");
        // A JSON string posted to the home page is taken as an address; the spaces around it are
        // trimmed and the tab goes to that page.
        c.PosterMessage(JsonSerializer.Serialize(" " + page + " "));
        Assert.True(Essai.Attendre(() => c.Source == page));
        c.Navigate(video);
        // A local .mp4 opens in video.html with the file name as query, and video.garvadex is
        // mapped to the folder ending in "videos".
        Assert.True(Essai.Attendre(() => c.Source == Pages + "video.html?clip.mp4" && !nav.Actif.Charge));
        var hotes = Essai.Lire<Dictionary<string, string>>(c, "hotes");
        Assert.EndsWith("videos", hotes["video.garvadex"]);
        // Leaving the video removes that mapping from the view's hosts.
        c.Navigate(page);
        Assert.True(Essai.Attendre(() => c.Source == page));
        Assert.False(hotes.ContainsKey("video.garvadex"));
    });
}
