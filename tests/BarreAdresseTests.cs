/*
 * Checks the browser window's address field, navigation buttons, suggestion list and favourites
 * bar from the outside, driving a real Navigateur through the Essai helpers. Each test starts a
 * Serveur on loopback and opens a window with Essai.Ouvrir. It then types, presses keys or clicks,
 * and polls with Essai.Attendre until the expected state shows. The window is closed in finally
 * whatever happens. Serveur counts requests per path, which lets a test prove that a reload or a
 * slow load really reached the network. Private fields and methods are reached by name through
 * Essai.Lire and Essai.Appeler, so renaming them in Navigateur, BarreFavoris or Suggestions breaks
 * these tests.
 */
using System.Net;
using System.Text.Json.Nodes;
using Garvadex;

namespace Garvadex.Tests;

public class BarreAdresseTests
{
    // Pages on loopback titled "Page <path>"; /lent answers after 5 s.
    sealed class Serveur : IDisposable
    {
        readonly HttpListener ecoute;
        public readonly string Adresse;
        readonly List<string> vus = [];
        /// <summary>
        /// Paths are appended straight onto Adresse, so s["a"] is Adresse + "a", and that page's
        /// title is "Page a".
        /// </summary>
        public Serveur() => ecoute = Essai.Servir(c =>
        {
            // Slashes are trimmed, so "/a/" counts as "a" and the bare root counts as the empty
            // path.
            string p = c.Request.Url!.AbsolutePath.Trim('/');
            lock (vus) vus.Add(p);
            // Sleeping inside the handler keeps that request open, which holds the tab in its
            // loading state long enough for the stop test.
            if (p == "lent") Thread.Sleep(5000);
            c.Response.StatusCode = p == "favicon.ico" ? 404 : 200;
            Essai.Ecrire(c, $"<title>Page {p}</title>");
        }, out Adresse);
        public string this[string p] => Adresse + p;
        /// <summary>
        /// vus is filled from the listener's callback, so it is read under the same lock.
        /// </summary>
        public int Fois(string p) { lock (vus) return vus.Count(v => v == p); }
        public void Dispose() => ecoute.Close();
    }

    static Champ Champ(Navigateur nav) => Essai.Lire<Champ>(nav, "champ");

    /// <summary>
    /// The tab's Url must equal the text exactly, so callers pass the full address from the
    /// server's indexer.
    /// </summary>
    static void Charger(Navigateur nav, string url)
    {
        Essai.Taper(nav, url);
        Assert.True(Essai.Attendre(() => nav.Actif!.Url == url && !nav.Actif.Charge), url);
    }

    // The open menu: Mono keeps every ToolStrip in ToolStripManager.toolstrips.
    static ContextMenuStrip? Menu() => Essai.Lire<List<WeakReference>>(typeof(ToolStripManager), "toolstrips")
        .Select(w => w.Target).OfType<ContextMenuStrip>().LastOrDefault(m => !m.IsDisposed && m.Visible);
    /// <summary>
    /// Articles throws when no menu is open, since Menu then gives null; Choisir clicks the first
    /// item whose text matches exactly.
    /// </summary>
    static ToolStripItem[] Articles() => Menu()!.Items.Cast<ToolStripItem>().ToArray();
    static void Choisir(string texte) => Articles().First(x => x.Text == texte).PerformClick();

    /// <summary>
    /// Only a button release is sent, at the rectangle's centre: a rectangle at (10, 0) sized 40 by
    /// 20 gets the point (30, 10).
    /// </summary>
    static void Souris(BarreFavoris barre, Rectangle r, MouseButtons b) => Essai.Souris(barre, "Up", new(r.X + r.Width / 2, r.Y + r.Height / 2), b);

    [Fact]
    public void EntreeResoutLaSaisie() => Essai.Sur(() =>
    {
        using var s = new Serveur();
        var nav = Essai.Ouvrir();
        try
        {
            List<string> partis = [];
            // Only loopback pages load: others are noted and cancelled.
            nav.Actif!.Vue!.CoreWebView2!.NavigationStarting += (_, e) =>
            { partis.Add(e.Uri); e.Cancel = !e.Uri.StartsWith(s.Adresse); };
            // Mene waits only until NavigationStarting has seen the expected address; the handler
            // cancels it, so the tab stays on the loopback page between steps.
            void Mene(string texte, string attendu, Keys touche = Keys.Enter)
            {
                Essai.Taper(nav, texte, touche);
                Assert.True(Essai.Attendre(() => partis.Contains(attendu)), attendu);
            }
            Charger(nav, s["plein"]);
            Mene("exemple.org/chemin", "https://exemple.org/chemin");
            Mene("localhost:8080/x", "http://localhost:8080/x");
            nav.Reglages.Moteur = "duckduckgo";
            Mene("chat noir", "https://duckduckgo.com/?q=chat%20noir");
            Mene("exemple", "https://www.exemple.com/", Keys.Control | Keys.Enter);

            Champ(nav).Saisie.Focus();
            Assert.True(Essai.Attendre(() => Champ(nav).Saisie.Focused));
            // Escape in the field gives the focus back to the page view.
            Essai.Touche(Champ(nav).Saisie, Keys.Escape);
            Assert.True(Essai.Attendre(() => nav.Actif.Vue.ContainsFocus));
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void RetourAvanceRechargerEtArret() => Essai.Sur(() =>
    {
        using var s = new Serveur();
        var nav = Essai.Ouvrir();
        try
        {
            Charger(nav, s["a"]);
            Charger(nav, s["b"]);
            Essai.Clic(Essai.Lire<Bouton>(nav, "retour"));
            Assert.True(Essai.Attendre(() => nav.Actif!.Url == s["a"]));
            Essai.Clic(Essai.Lire<Bouton>(nav, "avance"));
            Assert.True(Essai.Attendre(() => nav.Actif!.Url == s["b"] && !nav.Actif.Charge));
            var recharger = Essai.Lire<Bouton>(nav, "recharger");
            // Counting hits before the click proves the reload made exactly one new request to the
            // server.
            int avant = s.Fois("b");
            Essai.Clic(recharger);
            Assert.True(Essai.Attendre(() => s.Fois("b") == avant + 1 && !nav.Actif!.Charge));

            // While /lent loads, the same button stops it, well before 5 s.
            Essai.Taper(nav, s["lent"]);
            // Waiting until the slow request has reached the server makes sure the button is in
            // its stop state when clicked.
            Assert.True(Essai.Attendre(() => nav.Actif!.Charge && s.Fois("lent") == 1));
            Essai.Clic(recharger);
            Assert.True(Essai.Attendre(() => !nav.Actif!.Charge, 1500));
            // The stopped load never commits, so the tab keeps the address of the last finished
            // page.
            Assert.Equal(s["b"], nav.Actif!.Url);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void SuggestionsDesRaccourcisEtDeLHistorique() => Essai.Sur(() =>
    {
        using var s = new Serveur();
        // History is emptied first so Chercher sees only this test's visits; the finally empties
        // it again.
        Historique.Effacer();
        var prive = Essai.Ouvrir(prive: true);
        // The private window loads a page and waits two seconds before closing, so the Single
        // check below shows its visit was never recorded.
        try { Charger(prive, s["cachee"]); Essai.Pomper(2000); }
        finally { Essai.Fermer(prive); }
        var nav = Essai.Ouvrir();
        try
        {
            nav.Reglages.Raccourcis = $$"""[{"nom":"Zèbre","url":"{{s.Adresse}}zebre"}]""";
            Charger(nav, s["girafe"]);
            Assert.True(Essai.Attendre(() => Historique.Chercher(s.Adresse).Count > 0, 4000));
            // Not the home page nor the private window's page.
            Assert.Equal("Page girafe", (string?)Assert.Single(Historique.Chercher(s.Adresse))!["ti"]);

            var liste = Essai.Lire<Suggestions>(nav, "suggestions");
            var saisie = Champ(nav).Saisie;
            // ProposerSuggestions is called by name right after setting the text, so the list is
            // filled at once.
            void Proposer(string texte) { saisie.Text = texte; Essai.Appeler(nav, "ProposerSuggestions"); Assert.True(liste.Visible); }

            // The first line is the search, the second the shortcut.
            Proposer("zèbre");
            foreach (var k in new[] { Keys.Down, Keys.Down, Keys.Up, Keys.Down }) Essai.Touche(saisie, k);
            Assert.Equal(s["zebre"], liste.Selection);
            Essai.Touche(saisie, Keys.Enter);
            Assert.True(Essai.Attendre(() => nav.Actif!.Titre == "Page zebre"));

            Proposer("girafe");
            var lignes = Essai.Lire<List<Suggestions.Ligne>>(liste, "lignes");
            int i = lignes.FindIndex(l => l.Titre == "Page girafe" && l.Url == s["girafe"]);
            Assert.True(i > 0);
            Assert.Null(liste.Selection);
            // The click lands mid-row when rows share the height evenly: with a height of 100,
            // five lines and i = 2, y is 100 × 5 / 10 = 50, the centre of the band from 40 to 60.
            Essai.Souris(liste, "Click", new(20, liste.Height * (2 * i + 1) / (2 * lignes.Count)));
            Assert.False(liste.Visible);
            Assert.True(Essai.Attendre(() => nav.Actif!.Url == s["girafe"]));
            // Escape hides the list: Enter then takes the typed text, not the old highlight.
            Proposer("girafe");
            Essai.Touche(saisie, Keys.Down);
            Essai.Touche(saisie, Keys.Escape);
            Assert.Null(liste.Selection);
        }
        finally { Essai.Fermer(nav); Historique.Effacer(); }
    });

    [Fact]
    public void EtoileEtBarreDesFavoris() => Essai.Sur(() =>
    {
        using var s = new Serveur();
        var nav = Essai.Ouvrir();
        try
        {
            nav.Reglages.Raccourcis = "[]";
            var barre = Essai.Lire<BarreFavoris>(nav, "favoris");
            // places is read once; the checks after each Refresh hold only if the bar refills this
            // same list rather than replacing it.
            var places = Essai.Lire<List<(JsonObject X, Rectangle R)>>(barre, "places");
            Charger(nav, s["etoile"]);
            var etoile = Champ(nav).Etoile;
            Assert.True(etoile.Visible);
            Essai.Clic(etoile);
            Assert.Equal("\uE735", etoile.Glyphe);
            barre.Refresh();
            Assert.Equal("Page etoile", (string?)Assert.Single(places).X["nom"]);
            // Ctrl+D on a page already in favourites removes it, so the list is empty again and
            // the star shows its first glyph.
            Essai.Appeler(nav, "Raccourci", Keys.Control | Keys.D);
            Assert.Equal("[]", nav.Reglages.Raccourcis);
            Assert.Equal("\uE734", etoile.Glyphe);

            // A folder, then more sites than the bar holds: the rest go under ».
            var sites = string.Join(",", Enumerable.Range(1, 30).Select(n => $$"""{"nom":"Site {{n}}","url":"{{s.Adresse}}{{n}}"}"""));
            nav.Reglages.Raccourcis = $$"""[{"type":"dossier","nom":"Dossier","elements":[{"nom":"Dedans","url":"{{s.Adresse}}dedans"},{"nom":"Aussi","url":"{{s.Adresse}}aussi"}]},{{sites}}]""";
            barre.Refresh();
            // The folder plus 30 sites make 31 entries; more than one but fewer than all fit on
            // the bar.
            Assert.True(places.Count is > 1 and < 31);
            Souris(barre, places[0].R, MouseButtons.Left);
            Assert.Equal(["Dedans", "Aussi"], Articles().Select(x => x.Text));
            Menu()!.Close();
            // suite is the rectangle of the » button; its menu holds the entries that did not fit,
            // ending with the last site.
            Souris(barre, Essai.Lire<Rectangle>(barre, "suite"), MouseButtons.Left);
            Assert.Equal("Site 30", Articles().Last().Text);
            Menu()!.Close();

            // places[1] is Site 1, since places[0] is the folder.
            Souris(barre, places[1].R, MouseButtons.Right);
            Choisir("Ouvrir dans un nouvel onglet");
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2 && nav.Onglets[1].Url == s["1"]));
            Essai.Pomper(100);
            Souris(barre, places[1].R, MouseButtons.Right);
            Choisir("Retirer des favoris");
            // The closing quote keeps "Site 1" from matching inside "Site 10" to "Site 19".
            Assert.DoesNotContain("Site 1\"", nav.Reglages.Raccourcis);
            Assert.Contains("Site 2\"", nav.Reglages.Raccourcis);

            // Each press flips both the bar's visibility and the saved BarreFavoris setting.
            Essai.Appeler(nav, "Raccourci", Keys.Control | Keys.Shift | Keys.B);
            Assert.False(barre.Visible || nav.Reglages.BarreFavoris);
            Essai.Pomper(50);
            Essai.Appeler(nav, "Raccourci", Keys.Control | Keys.Shift | Keys.B);
            Assert.True(barre.Visible && nav.Reglages.BarreFavoris);
        }
        finally { Menu()?.Close(); Essai.Fermer(nav); }
    });
}
