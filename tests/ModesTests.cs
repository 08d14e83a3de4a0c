/*
 * Checks window-level behaviour: the saved place, size and maximised state, F11 and page full
 * screen, page-opened windows and tabs, moving a tab to an engine without GPU, the
 * picture-in-picture refusal, side panels, keyboard shortcuts, and the installed copy's
 * self-update. Most tests open a window with Essai.Ouvrir, act through its keyboard, mouse or
 * private members, and close it in finally. Tests that need persistence close the window and
 * reopen it with garderReglages, so the saved settings are read back. The update test instead
 * copies the build under a data root in the test folder and runs it as a separate mono process
 * through Lancer, polling the file system for the result.
 */
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using Garvadex;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex.Tests;

/// <summary>The window's modes, pop-ups, side panels, shortcuts and updates.</summary>
public class ModesTests
{
    [Fact]
    public void LaFenetreGardeSaPlaceSaTailleEtSonEtatAgrandi() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        // Closing the window is what saves its bounds; reopening with the settings kept must give
        // back exactly (40, 30, 900, 600).
        nav.Bounds = new Rectangle(40, 30, 900, 600);
        Essai.Fermer(nav);
        nav = Essai.Ouvrir(garderReglages: true);
        Assert.Equal(new Rectangle(40, 30, 900, 600), nav.Bounds);
        Essai.Fermer(nav);
        // Without a window manager Xvfb never maximises a window, so the saved state is written by hand.
        var r = Parametres.Lire();
        r.Agrandie = true;
        r.Enregistrer();
        // A window built directly from the saved settings opens maximised. The using disposes it
        // without going through Essai.Fermer.
        using (var agrandie = new Navigateur([])) Assert.Equal(FormWindowState.Maximized, agrandie.WindowState);
        // A place off every screen is not restored: the window opens centred.
        r.Fenetre = [-9000, -9000, 900, 600];
        r.Agrandie = false;
        r.Enregistrer();
        nav = Essai.Ouvrir(garderReglages: true);
        try { Assert.Equal(FormStartPosition.CenterScreen, nav.StartPosition); }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void PleinEcranParF11EtParLaPage() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            // Essai.Clavier returns whether the key was handled. F11 removes the border and Escape
            // brings back the sizable one.
            Assert.True(Essai.Clavier(nav, Keys.F11));
            Assert.Equal(FormBorderStyle.None, nav.FormBorderStyle);
            Assert.True(Essai.Clavier(nav, Keys.Escape));
            Assert.Equal(FormBorderStyle.Sizable, nav.FormBorderStyle);
            var c = nav.Actif!.Vue!.CoreWebView2;
            // Page full screen is entered and left through the view, so the border change arrives
            // asynchronously and is polled for.
            c.PleinEcran(true);
            Assert.True(Essai.Attendre(() => nav.FormBorderStyle == FormBorderStyle.None));
            // Escape leaves only F11's full screen, not the page's.
            Essai.Clavier(nav, Keys.Escape);
            Assert.Equal(FormBorderStyle.None, nav.FormBorderStyle);
            c.PleinEcran(false);
            Assert.True(Essai.Attendre(() => nav.FormBorderStyle == FormBorderStyle.Sizable));
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void UnePageOuvreUneFenetreOuUnOngletEtSeFerme() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            var page = Essai.Page("surgie.html", "<title>Surgie</title>");
            var o = nav.Actif!;
            o.Groupe = new Groupe { Nom = "g" };
            // With a 400 × 300 size, the request becomes a window owned by the main one, and the
            // tab count stays at one.
            o.Vue!.CoreWebView2.OuvrirFenetre(page, new CoreWebView2WindowFeatures(400, 300));
            Assert.True(Essai.Attendre(() => nav.OwnedForms.Any(f => f.Text == "Surgie")));
            Assert.Single(nav.Onglets);
            // Closing is requested from the page's own view; the window must end up gone or
            // hidden.
            nav.OwnedForms.First(f => f.Text == "Surgie").Controls.OfType<WebView2>().Single().CoreWebView2.DemanderFermeture();
            Assert.True(Essai.Attendre(() => !nav.OwnedForms.Any(f => f.Text == "Surgie" && f.Visible)));
            // Without a size, a tab right after, in the same group.
            o.Vue.CoreWebView2.OuvrirFenetre(page, new CoreWebView2WindowFeatures());
            // The new tab comes right after its opener, at index 1.
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2 && nav.Onglets[1].Titre == "Surgie"));
            Assert.Same(o.Groupe, nav.Onglets[1].Groupe);
            nav.Onglets[1].Vue!.CoreWebView2.DemanderFermeture();
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 1));
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void SansAccelerationUnOngletPasseSurSonMoteurAvecSesCookies() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            var o = nav.Actif!;
            // The cookie is built by reflection through its constructor, public or not, with name,
            // value, domain and path.
            var cookie = (CoreWebView2Cookie)Activator.CreateInstance(typeof(CoreWebView2Cookie), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, ["session", "42", "gpu.test", "/"], null)!;
            o.Vue!.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
            o.Vue.CoreWebView2.Navigate("https://gpu.test/");
            Assert.True(Essai.Attendre(() => o.Url == "https://gpu.test/" && !o.Charge));
            // BasculerGpu rebuilds the tab's view, so o.Vue is read again only after it has a new
            // CoreWebView2.
            Essai.Attendre(nav, "BasculerGpu", o);
            Assert.True(Essai.Attendre(() => o.Vue?.CoreWebView2 != null));
            var c = o.Vue!.CoreWebView2;
            Assert.True(o.SansGpu);
            // The view without GPU gets its own environment: its user data folder ends in
            // "SansGPU" and --disable-gpu is among its browser arguments.
            Assert.EndsWith("SansGPU", c.Environment.UserDataFolder);
            Assert.Contains("--disable-gpu", c.Environment.Options.AdditionalBrowserArguments);
            // The session cookie set on the first engine must be readable from the second one for
            // the same address.
            Assert.True(Essai.Attendre(() => c.CookieManager.GetCookiesAsync("https://gpu.test/").Result.Any(k => k.Name == "session")));
            Essai.Attendre(nav, "BasculerGpu", o);
            Assert.True(Essai.Attendre(() => o.Vue?.CoreWebView2 != null));
            Assert.False(o.SansGpu);
            // Switching back must reuse the environment held in the window's env field.
            Assert.Same(Essai.Lire<CoreWebView2Environment>(nav, "env"), o.Vue!.CoreWebView2.Environment);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LImageDansLImageEstRefuseeSansMoteurDeScript() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            // Alt+P counts as handled even though it fails: the bubble gives the refusal and the
            // button's indicator stays off.
            Assert.True(Essai.Clavier(nav, Keys.Alt | Keys.P));
            Assert.True(Essai.Attendre(() => Essai.Bulle(nav) == "Cette vidéo refuse l'image dans l'image."));
            Assert.False(Essai.Lire<Bouton>(nav, "boutonPip").Temoin);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LesPanneauxLaterauxSOuvrentSeChangentSElargissentEtPassentEnOnglet() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            var boutons = Essai.Lire<List<Bouton>>(nav, "boutonsDePanneau");
            var panneau = Essai.Lire<Panel>(nav, "panneau");
            Essai.Clic(boutons[0]);
            Assert.True(Essai.Attendre(() => panneau.Width == DA.S(nav, 460)));
            Assert.Equal("cloud", Essai.Lire<string>(nav, "panneauOuvert"));
            Essai.Clic(boutons[1]);
            var vues = Essai.Lire<Dictionary<string, WebView2>>(nav, "vuesDePanneau");
            // Changing panels keeps one view per key in vuesDePanneau and shows only the chosen
            // one.
            Assert.True(Essai.Attendre(() => vues.TryGetValue("messages", out var v) && v.Visible && !vues["cloud"].Visible));
            // Dragging the edge widens the panel by the distance dragged and keeps the width.
            var poignet = panneau.Controls.OfType<Panel>().Single(p => p.Cursor == Cursors.SizeWE);
            Essai.Souris(poignet, "Down", new(2, 5));
            // Moving from x = 2 to 83 in three steps drags 81 px, and 460 + 81 = 541, stored both
            // in the live settings and in the saved file.
            foreach (int x in new[] { 23, 53, 83 }) Essai.Souris(poignet, "Move", new(x, 5));
            Essai.Souris(poignet, "Up", new(83, 5));
            Assert.Equal(541, nav.Reglages.PanneauLargeur);
            Assert.Equal(541, Parametres.Lire().PanneauLargeur);
            // The panel's page goes to the tab once its address is known (here, when its fetch fails).
            Assert.True(Essai.Attendre(() => vues["messages"].CoreWebView2?.Source.StartsWith("https://studio.example/messages") == true, 15000));
            Essai.Clic(Essai.Lire<Bouton>(nav, "ouvrirEnOnglet"));
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2 && nav.Onglets[1].Url.StartsWith("https://studio.example/messages")));
            // Moving the page to a tab closes the panel, which drops to width 0.
            Assert.True(Essai.Attendre(() => panneau.Width == 0));
            Essai.Clic(boutons[0]);
            // Reopening "cloud" and then pressing the close button leaves no panel open.
            Essai.Clic(Essai.Lire<Bouton>(nav, "fermerPanneau"));
            Assert.Null(Essai.Lire<string>(nav, "panneauOuvert"));
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LesRaccourcisAgissentDansLaFenetreEtDansLaPage() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            var vue = nav.Actif!.Vue!;
            // Ctrl+T opens and activates a second tab; Ctrl+1 goes to the first tab and
            // Ctrl+Shift+PageDown to the next.
            Assert.True(Essai.Clavier(nav, Keys.Control | Keys.T));
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2 && nav.Actif == nav.Onglets[1]));
            Assert.True(Essai.Clavier(nav, Keys.Control | Keys.D1));
            Assert.Same(nav.Onglets[0], nav.Actif);
            Assert.True(Essai.Clavier(nav, Keys.Control | Keys.Shift | Keys.PageDown));
            Assert.Same(nav.Onglets[1], nav.Actif);
            Assert.True(Essai.Clavier(nav, Keys.Control | Keys.J));
            Assert.True(Essai.Attendre(() => nav.Actif!.Url.StartsWith("https://accueil.garvadex/telechargements.html")));
            Assert.True(Essai.Clavier(nav, Keys.Control | Keys.W));
            Assert.Equal(2, nav.Onglets.Count);
            // Inside the page's view: F11 through the view's accelerator, Ctrl+H up to the window.
            Assert.True(Essai.Clavier(nav.Actif!.Vue!, Keys.F11));
            Assert.Equal(FormBorderStyle.None, nav.FormBorderStyle);
            // The second F11 leaves full screen before Ctrl+H is tried.
            Assert.True(Essai.Clavier(nav.Actif!.Vue!, Keys.F11));
            Assert.True(Essai.Clavier(nav.Actif!.Vue!, Keys.Control | Keys.H));
            Assert.True(Essai.Attendre(() => nav.Actif!.Url.StartsWith("https://accueil.garvadex/historique.html")));
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void UneCopieInstalleeSeMetAJourEtLaNouvelleVersionSOuvre()
    {
        // A copy runs installed when it runs from LocalApplicationData/Programs/GARVADEX (XDG_DATA_HOME under Mono).
        var xdg = Path.Combine(Essai.Dossier, "xdg");
        var programme = Path.Combine(xdg, "Programs", "GARVADEX");
        var source = Path.GetDirectoryName(typeof(Navigateur).Assembly.Location)!;
        // Every file of the build, subfolders included, is copied under the install folder with
        // its relative path; Substring(source.Length + 1) drops the folder and its separator.
        foreach (var f in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var cible = Path.Combine(programme, f.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            File.Copy(f, cible, true);
        }
        // The package: a zip of a build one version up (see the tests' project).
        var nouvelle = Path.GetFullPath(Path.Combine(source, "..", "..", "paquet"));
        var zip = Path.Combine(Essai.Dossier, "paquet.zip");
        // The zipped build is what the update server offers as version 99.0.0.
        System.IO.Compression.ZipFile.CreateFromDirectory(nouvelle, zip);
        using var serveur = Compte.Serveur.Demarrer(Essai.PortLibre(), "99.0.0", zip);
        Directory.CreateDirectory(Path.Combine(xdg, "GARVADEX"));
        // The settings point the copy at that server before its first start.
        File.WriteAllText(Path.Combine(xdg, "GARVADEX", "parametres.json"), new JsonObject { ["Serveur"] = serveur.Adresse }.ToJsonString());
        var exe = Path.Combine(programme, "Garvadex.exe");
        var telecharge = Path.Combine(xdg, "GARVADEX", "mise-a-jour", "paquet.zip");
        // Pose holds once every file of the new build exists under the install folder, at the same
        // relative path and with the same bytes.
        bool Pose() => Directory.GetFiles(nouvelle, "*", SearchOption.AllDirectories).Select(f => (f, c: programme + f.Substring(nouvelle.Length)))
            .All(x => File.Exists(x.c) && File.ReadAllBytes(x.c).SequenceEqual(File.ReadAllBytes(x.f)));
        // The first run must download and lay down the package, keeping the old executable beside
        // it as ".ancien".
        Lancer(exe, xdg, () => Pose());
        Assert.Equal(new Version(99, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);
        Assert.True(File.Exists(exe + ".ancien"));
        // Started again, the new version clears what was moved aside and, still running 2 s later, has downloaded nothing newer.
        File.Delete(telecharge);
        // This run waits until no ".ancien" file remains, then keeps going for 2000 ms more.
        Lancer(exe, xdg, () => !Directory.GetFiles(programme, "*.ancien", SearchOption.AllDirectories).Any(), 2000);
        Assert.False(File.Exists(telecharge));
        Assert.True(Pose());
    }

    /// <summary>Starts the program at exe with its data under xdg, until fait holds (20 s at most), then encore ms more.</summary>
    static void Lancer(string exe, string xdg, Func<bool> fait, int encore = 0)
    {
        // The executable runs under mono with XDG_DATA_HOME pointing at the test's data root.
        var infos = new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        infos.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
        // The process is killed and waited for in finally, even when the assertion fails, so no
        // copy stays running.
        using var p = System.Diagnostics.Process.Start(infos)!;
        try
        {
            // fait is polled every 100 ms for up to 20 s, then asserted once more, so a timeout
            // fails the test.
            var fin = DateTime.Now.AddSeconds(20);
            while (!fait() && DateTime.Now < fin) Thread.Sleep(100);
            Assert.True(fait());
            Thread.Sleep(encore);
        }
        finally { p.Kill(); p.WaitForExit(); }
    }
}
