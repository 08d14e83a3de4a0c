/*
 * Drives the bar's menu buttons on an open window and checks what their Volet lines show and what
 * clicking them changes: the ad blocker and its per-site exception, download progress, tools, side
 * tools and extensions. Each test opens its own window through Essai.Sur and Essai.Ouvrir and
 * closes it in finally, so no tabs carry over into the next test. Menu is the shared entry point:
 * it clicks a named button and waits for the Volet's lines, and Essai.Cliquer then picks a line by
 * its title. Tests that open outside pages first route the window through Refuser's relay, so
 * those pages fail fast and their requests can be checked without the network.
 */
using Microsoft.Web.WebView2.Core;

namespace Garvadex.Tests;

/// <summary>The bar's menus, through their buttons and the open Volet.</summary>
public class MenusTests
{
    /// <summary>
    /// Fails the test unless the task completes within Essai.Attendre's polling; cleanup uses it
    /// for the extension-list and removal tasks, which are never awaited.
    /// </summary>
    static void Fin(Task t) => Assert.True(Essai.Attendre(() => t.IsCompleted));

    /// <summary>
    /// The button field is read by name and clicked, then the Volet is polled until it has lines.
    /// The button name is the assertion message, so a menu that never opens says which one failed.
    /// The list is filled inside the predicate, hence the null-forgiving return.
    /// </summary>
    static List<Ligne> Menu(Navigateur nav, string bouton)
    {
        Essai.Clic(Essai.Lire<Control>(nav, bouton));
        List<Ligne>? lignes = null;
        Assert.True(Essai.Attendre(() => (lignes = Essai.LignesDuVolet()) != null), bouton);
        return lignes!;
    }

    // Sends the window's pages through a loopback relay that refuses them, and notes what each asks.
    static System.Net.Sockets.TcpListener Refuser(Navigateur nav, System.Collections.Concurrent.ConcurrentQueue<string> demandes)
    {
        // Only the request's first line is kept, e.g. "CONNECT garvadex.store:443 HTTP/1.1", which
        // is the form the tests look for in the queue.
        var relais = Essai.Relais(t => { demandes.Enqueue(t.Split('\n')[0]); return Essai.Refus; }, out var adresse);
        // The window's Relancer is invoked with the relay's address so its pages go through it;
        // the caller must stop the returned listener.
        Essai.Attendre(nav, "Relancer", adresse);
        return relais;
    }

    static void Aller(Navigateur nav, string url)
    {
        // The wait needs both the exact URL and the end of loading, so a menu read next cannot see
        // the previous page's state.
        nav.Actif!.Vue!.CoreWebView2.Navigate(url);
        Assert.True(Essai.Attendre(() => nav.Actif!.Url == url && !nav.Actif.Charge), url);
    }

    [Fact]
    public void LeBloqueurSeCoupeEtPermetLesPubsDuSite() => Essai.Sur(() =>
    {
        int pages = 0;
        // The counter grows only for the root path. The ad image and any other path get 404, so
        // each increment is one load of the page itself.
        using var serveur = Essai.Servir(c =>
        {
            if (c.Request.Url.AbsolutePath != "/") { c.Response.StatusCode = 404; return; }
            Interlocked.Increment(ref pages);
            Essai.Ecrire(c, "<title>Pubs</title><img src=\"http://ads.doubleclick.net/p.png\">");
        }, out var adresse);
        var nav = Essai.Ouvrir();
        try
        {
            // The blocked count is read again on every call. The test compares against the value
            // taken before its own page loads, so counts left by the start page don't matter.
            int Bloquees() => Essai.Lire<int>(nav, "pubsBloquees");
            int avant = Bloquees();
            Aller(nav, adresse);
            Assert.True(Essai.Attendre(() => Bloquees() == avant + 1));

            // The first line of the blocker menu is its switch. Two clicks turn the blocker off,
            // check the saved setting, then turn it back on before the exception is tried.
            Assert.True(Menu(nav, "boutonBloqueur")[0].Interrupteur);
            Essai.Cliquer("Bloqueur de pubs");
            Assert.False(Essai.LignesDuVolet()![0].Interrupteur);
            Assert.False(Parametres.Lire().Bloqueur);
            Essai.Cliquer("Bloqueur de pubs");

            // La bulle demande, son action confirme : l'onglet se recharge, la pub passe.
            Essai.Cliquer("Autoriser les pubs sur ce site");
            // Choosing the line only asks through the bubble: the allowed list stays empty until
            // the bubble's action is clicked.
            Assert.Empty(nav.Reglages.PubsPermises);
            var bulle = Essai.Lire<Bulle>(nav, "bulle");
            var zone = Essai.Lire<Rectangle>(bulle, "ZoneAction");
            // The click lands 2 px inside the action zone's top-left corner, so it hits the zone
            // itself.
            Essai.Souris(bulle, "Click", new(zone.X + 2, zone.Y + 2));
            // pages == 2 counts the reload that the confirmation triggers.
            Assert.True(Essai.Attendre(() => pages == 2 && !nav.Actif!.Charge));
            // Pumping for 300 ms gives the ad request time to be seen. The count staying at avant
            // + 1 shows that the reloaded page's ad was let through.
            Essai.Pomper(300);
            Assert.Equal(avant + 1, Bloquees());

            // Reprendre l'exception bloque de nouveau.
            Menu(nav, "boutonBloqueur");
            // Picking the same line again removes the exception: the tab reloads (pages 3) and the
            // ad is counted as blocked once more (avant + 2).
            Essai.Cliquer("Autoriser les pubs sur ce site");
            Assert.Empty(nav.Reglages.PubsPermises);
            Assert.True(Essai.Attendre(() => pages == 3 && Bloquees() == avant + 2));
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LesTelechargementsMontrentLeurProgres() => Essai.Sur(() =>
    {
        using var lache = new ManualResetEventSlim();
        // There are two files. fini.mp3 is sent whole (10 bytes); any other path stalls mid-body,
        // so one download stays in progress during the checks.
        using var serveur = Essai.Servir(c =>
        {
            if (c.Request.Url.AbsolutePath == "/fini.mp3") { Essai.Ecrire(c, "0123456789", "audio/mpeg"); return; }
            // Le long fichier attend le test après un bloc de 64 Kio.
            var r = c.Response;
            r.ContentType = "audio/mpeg";
            // The declared length of 200000 is what the progress fraction divides by.
            r.ContentLength64 = 200000;
            r.OutputStream.Write(new byte[70000], 0, 70000);
            r.OutputStream.Flush();
            // The wait is capped at 10 s, so the server thread ends even if the test fails before
            // setting lache.
            lache.Wait(10000);
            r.OutputStream.Write(new byte[130000], 0, 130000);
        }, out var adresse);
        // Earlier downloads are cleared so that the menu's first two lines are the ones started
        // here.
        Essai.SansTelechargements();
        var nav = Essai.Ouvrir();
        try
        {
            nav.Actif!.Vue!.CoreWebView2.Navigate(adresse + "fini.mp3");
            // The finished file is awaited first, which fixes the menu order below: the later
            // download is listed first.
            Assert.True(Essai.Attendre(() => UnTel(t => Lu(t, "Etat") == "fini")));
            nav.Actif!.Vue!.CoreWebView2.Navigate(adresse + "long.mp3");
            Assert.True(Essai.Attendre(() => UnTel(t => Lu(t, "Nom") == "long.mp3" && Essai.Lire<long>(t, "Recu") > 0)));

            var lignes = Menu(nav, "boutonTelechargements");
            Assert.Equal(["long.mp3", "fini.mp3"], lignes.Take(2).Select(l => l.Titre));
            // 65536 / 200000 = 0.32768: the received count the menu uses is one 64 KiB block, not
            // the 70000 bytes written.
            Assert.Equal(65536 / 200000.0, lignes[0].Progres);
            // A finished download has no progress (null) but is still active, and its extension is
            // its badge.
            Assert.True(lignes[1] is { Progres: null, Actif: true, Badge: "mp3" });

            Essai.Cliquer("Afficher plus");
            Assert.True(Essai.Attendre(() => nav.Onglets.Any(o => o.Url.StartsWith("https://accueil.garvadex/telechargements.html"))));
        }
        finally
        {
            // Releasing the server first lets the long download end, so its file can be deleted
            // once no download is "encours".
            lache.Set();
            Essai.Attendre(() => !UnTel(t => Lu(t, "Etat") == "encours"));
            // Every download's file is deleted, so Chemin must be set for each one.
            foreach (var t in Essai.Telechargements) File.Delete(Lu(t, "Chemin"));
            Essai.Fermer(nav);
        }
    });

    static string Lu(object t, string champ) => Essai.Lire<string>(t, champ);
    static bool UnTel(Func<object, bool> test) => Essai.Telechargements.Cast<object>().Any(test);

    [Fact]
    public void LesOutilsProposentLaVideoEtCoupentLeGpu() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        var demandes = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var relais = Refuser(nav, demandes);
        try
        {
            // L'accueil n'est pas une vidéo.
            var o = nav.Actif!;
            // On the start page the MP3 line is inactive because the page is not a video.
            Assert.False(Menu(nav, "boutonOutils").First(l => l.Titre == "Prod en MP3").Actif);
            Essai.Cliquer("Accélération matérielle");
            // Turning acceleration off rebuilds the tab's view. The test therefore waits for a new
            // CoreWebView2 that has finished loading before it uses o.Vue again.
            Assert.True(Essai.Attendre(() => o.SansGpu && o.Vue?.CoreWebView2 != null && !o.Charge));

            // Une vidéo YouTube, lue dans un dossier du test.
            Essai.Page("yt/watch", "<title>Clip</title>");
            o.Vue!.CoreWebView2.SetVirtualHostNameToFolderMapping("www.youtube.com", Path.Combine(Essai.Dossier, "pages", "yt"), CoreWebView2HostResourceAccessKind.Deny);
            Aller(nav, "https://www.youtube.com/watch?v=abc");
            var lignes = Menu(nav, "boutonOutils");
            // On a video page every line with a badge must be active. The switch line reads false
            // because acceleration was turned off above.
            Assert.All(lignes.Where(l => l.Badge != null), l => Assert.True(l.Actif));
            Assert.False(lignes.First(l => l.Titre == "Accélération matérielle").Interrupteur);
            Essai.Cliquer("Prod en MP3");
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2));
            // The video address is percent-encoded into url (':' becomes %3A, '/' %2F, '?' %3F,
            // '=' %3D), and format "mp3:320" becomes mp3%3A320.
            Assert.Equal("https://garvadex.store/downloader?url=https%3A%2F%2Fwww.youtube.com%2Fwatch%3Fv%3Dabc&format=mp3%3A320&prod=1", nav.Onglets[1].Url);
            // The tab asked the store, which the relay refused: it stops loading.
            Assert.True(Essai.Attendre(() => demandes.Contains("CONNECT garvadex.store:443 HTTP/1.1") && !nav.Onglets[1].Charge));
        }
        finally { Essai.Fermer(nav); relais.Stop(); }
    });

    [Fact]
    public void LesOutilsLaterauxAjoutentEtRetirentUnBouton() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            // The list is held by reference, so buttons that the menu adds or removes show up in
            // it.
            var boutons = Essai.Lire<List<Bouton>>(nav, "boutonsDePanneau");
            Menu(nav, "boutonOutilsLateraux");
            Essai.Cliquer("Tap tempo");
            // Exactly one panel button must carry the tool's tag; clicking it opens the panel
            // under that key, with the tool's name as its title.
            Essai.Clic(Assert.Single(boutons, x => (string)x.Tag == "outil:tap-tempo"));
            Assert.Equal("outil:tap-tempo", Essai.Lire<string>(nav, "panneauOuvert"));
            Assert.Equal("Tap tempo", Essai.Lire<Label>(nav, "titreDePanneau").Text);

            Menu(nav, "boutonOutilsLateraux");
            Essai.Cliquer("Tap tempo");
            // The second pick removes the button, closes its open panel and empties the saved tool
            // list.
            Assert.DoesNotContain(boutons, x => (string)x.Tag == "outil:tap-tempo");
            Assert.Null(Essai.Lire<string?>(nav, "panneauOuvert"));
            Assert.Empty(Parametres.Lire().OutilsLateraux);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LesExtensionsSontListeesEtLeStoreSOuvre() => Essai.Sur(() =>
    {
        // Essai.Page returns a file URI; the folder of its LocalPath is the extension's source,
        // holding the manifest.
        var source = Path.GetDirectoryName(new Uri(Essai.Page("ext-menus/manifest.json", "{\"manifest_version\":3,\"name\":\"Essai des menus\",\"version\":\"1\"}")).LocalPath);
        var nav = Essai.Ouvrir();
        var demandes = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var relais = Refuser(nav, demandes);
        try
        {
            // The extension is installed from that folder through the window's Installer before
            // the menu is read.
            Essai.Attendre(nav, "Installer", source, "essai-menus");
            Assert.Contains(Menu(nav, "boutonExtensions"), l => l.Titre == "Essai des menus" && l.Actif);
            Essai.Cliquer("Chrome Web Store");
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2 && nav.Onglets[1].Url == "https://chromewebstore.google.com/"));
            // The store tab also goes through the relay, so its CONNECT line is recorded and, once
            // refused, it stops loading.
            Assert.True(Essai.Attendre(() => demandes.Contains("CONNECT chromewebstore.google.com:443 HTTP/1.1") && !nav.Onglets[1].Charge));
        }
        finally
        {
            // Cleanup goes through the profile of the first tab's view and removes every extension
            // named "Essai des menus", so a later run does not find it installed.
            var liste = nav.Onglets[0].Vue!.CoreWebView2.Profile.GetBrowserExtensionsAsync();
            Fin(liste);
            foreach (var e in liste.Result.Where(e => e.Name == "Essai des menus")) Fin(e.RemoveAsync());
            Essai.Fermer(nav);
            relais.Stop();
        }
    });
}
