/*
 * Tests the player button and what happens to hidden tabs: sleeping, unloading, the memory ceiling
 * and studio mode. Each test opens the window with its maintenance timer stopped and calls
 * Entretien or EntretienAjouts itself. Instead of waiting, it backdates each tab's CacheDepuis, so
 * thresholds are crossed on a known tick. JouerSon and the enPip set make a tab count as playing
 * sound or floating in picture-in-picture.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Garvadex;
using Microsoft.Web.WebView2.Core;

namespace Garvadex.Tests;

public class LecteurTests
{
    /// <summary>Opens a page in a new tab (it becomes the active one) and waits for its title.</summary>
    static Onglet Onglet(Navigateur nav, string titre)
    {
        var page = Essai.Page(titre + ".html", $"<html><head><title>{titre}</title></head><body></body></html>");
        var t = (Task<Onglet>)Essai.Appeler(nav, "Ouvrir", page, -1)!;
        // The wait also requires that the new tab is active and visible, so a later Montrer really
        // hides it.
        Assert.True(Essai.Attendre(() => t.IsCompleted && t.Result.Titre == titre && nav.Actif == t.Result && t.Result.Vue!.Visible));
        return t.Result;
    }

    /// <summary>Shows that tab and waits until the others are hidden.</summary>
    static void Montrer(Navigateur nav, Onglet o)
    {
        nav.Activer(o);
        // Tabs with no Vue are unloaded and count as hidden.
        Assert.True(Essai.Attendre(() => nav.Onglets.All(x => x.Vue == null || x.Vue.Visible == (x == o))));
    }

    /// <summary>The window without its 5 s timer: the test runs the maintenance ticks itself.</summary>
    static Navigateur Ouvrir()
    {
        var nav = Essai.Ouvrir();
        Essai.Lire<System.Windows.Forms.Timer>(nav, "minuteur").Stop();
        return nav;
    }

    /// <summary>
    /// Maintenance ticks in pairs, since the studio check runs on every second one, until the
    /// condition holds. A second pair is needed only when some process ended during the scan:
    /// Mono reads process names from /proc when asked and throws for it, which loses that check.
    /// </summary>
    static bool Tours(Navigateur nav, Func<bool> condition)
    {
        // At most five pairs, that is ten ticks, before giving up.
        for (int i = 0; i < 5; i++)
        {
            Essai.Appeler(nav, "Entretien");
            Essai.Appeler(nav, "Entretien");
            if (condition()) return true;
        }
        return false;
    }

    static CoreWebView2 Coeur(Onglet o) => o.Vue!.CoreWebView2;

    [Fact]
    public void LeLecteurSuitLaPageQuiJoue() => Essai.Sur(() =>
    {
        var nav = Ouvrir();
        try
        {
            var accueil = nav.Actif!;
            var musique = Onglet(nav, "Musique");
            // The playing tab is hidden first, so the button must appear for a tab that is not in
            // view.
            Montrer(nav, accueil);
            var bouton = Essai.Lire<Bouton>(nav, "lecteur");
            Assert.False(bouton.Visible);
            Coeur(musique).JouerSon(true);
            Assert.True(Essai.Attendre(() => bouton.Visible && bouton.Temoin));
            Essai.Clic(bouton);
            var panneau = Essai.Lire<Lecteur>(nav, "panneauLecteur");
            Assert.True(panneau.Visible);
            Assert.Equal("Musique", Essai.Lire<string>(panneau, "Titre"));
            // aller must switch to the playing tab and close the panel.
            Essai.Clic(Essai.Lire<Bouton>(panneau, "aller"));
            Assert.True(Essai.Attendre(() => nav.Actif == musique && musique.Vue!.Visible));
            Assert.False(panneau.Visible);
            // The page stops: the mark goes out, the button stays until its tab is closed.
            Coeur(musique).JouerSon(false);
            Assert.True(Essai.Attendre(() => !bouton.Temoin));
            Assert.True(bouton.Visible);
            nav.Fermer(musique);
            // The button goes only once the closed tab is forgotten, which EntretienAjouts does.
            Essai.Appeler(nav, "EntretienAjouts");
            Assert.False(bouton.Visible);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void UnDawOuvertEndortLesOngletsCachesApresUneSeconde() => Essai.Sur(() =>
    {
        // A copy of sleep named like a DAW: its process name comes from /proc.
        var daw = Path.Combine(Directory.CreateDirectory(Essai.Dossier).FullName, "reaper");
        // A copy of sleep named reaper shows a process by that name; chmod keeps it runnable if
        // the copy lost its execute bit.
        File.Copy("/bin/sleep", daw, true);
        Process.Start("chmod", "+x " + daw)!.WaitForExit();
        var nav = Ouvrir();
        Process? p = null;
        try
        {
            var accueil = nav.Actif!;
            var cache = Onglet(nav, "Cache");
            Essai.Attendre(nav, "Changer", "ModeStudio", JsonValue.Create(true));
            // Sixty seconds outlasts the test; finally kills the process if it is still running.
            p = Process.Start(daw, "60");
            Assert.True(Essai.Attendre(() => Process.GetProcessesByName("reaper").Any()));
            var studio = Essai.Lire<Bouton>(nav, "studio");
            Assert.True(Tours(nav, () => studio.Visible));
            Assert.True(Essai.Lire<Control>(nav, "bulle").Visible);
            Assert.Contains("REAPER", Essai.Bulle(nav));
            Montrer(nav, accueil);
            // Two seconds hidden is past the one-second studio threshold, so a single tick
            // suspends the tab.
            cache.CacheDepuis = DateTime.Now.AddSeconds(-2);
            Essai.Appeler(nav, "Entretien");
            Assert.True(Essai.Attendre(() => Coeur(cache).IsSuspended));

            // The DAW gone, two seconds hidden is far from the usual 30.
            p.Kill(); p.WaitForExit(); p = null;
            Assert.True(Tours(nav, () => !studio.Visible));
            var autre = Onglet(nav, "Autre");
            Montrer(nav, accueil);
            // With the DAW gone, the same two seconds must leave the new hidden tab awake.
            autre.CacheDepuis = DateTime.Now.AddSeconds(-2);
            Essai.Appeler(nav, "Entretien");
            Essai.Pomper(100);
            Assert.False(Coeur(autre).IsSuspended);
        }
        finally { p?.Kill(); Essai.Fermer(nav); }
    });

    [Fact]
    public void LesOngletsCachesDormentPuisSeDechargentSaufCeuxQuiJouentOuFlottent() => Essai.Sur(() =>
    {
        var nav = Ouvrir();
        try
        {
            var accueil = nav.Actif!;
            var dort = Onglet(nav, "Dort");
            var decharge = Onglet(nav, "Decharge");
            var joue = Onglet(nav, "Joue");
            var pip = Onglet(nav, "Pip");
            Montrer(nav, accueil);
            // The tab sleeps after 5 s hidden and unloads after 1 minute.
            Essai.Attendre(nav, "Changer", "VeilleSecondes", JsonValue.Create(5));
            Essai.Attendre(nav, "Changer", "DechargementMinutes", JsonValue.Create(1));
            Coeur(joue).JouerSon(true);
            Assert.True(Essai.Attendre(() => joue.Son));
            Essai.Lire<HashSet<CoreWebView2>>(nav, "enPip").Add(Coeur(pip));
            var maintenant = DateTime.Now;
            dort.CacheDepuis = maintenant.AddSeconds(-3);
            // Sixty-one seconds is past the one-minute unload, so decharge unloads. joue and pip
            // are hidden just as long and must stay loaded and awake, while dort, at 3 s, is under
            // the 5 s sleep.
            decharge.CacheDepuis = joue.CacheDepuis = pip.CacheDepuis = maintenant.AddSeconds(-61);
            Essai.Appeler(nav, "Entretien");
            Essai.Pomper(100);
            Assert.False(Coeur(dort).IsSuspended);
            Assert.Null(decharge.Vue);
            Assert.True(decharge.Decharge);
            Assert.False(Coeur(joue).IsSuspended);
            Assert.False(Coeur(pip).IsSuspended);

            // At 6 s, dort is past the 5 s threshold and sleeps, and joue still has its view.
            dort.CacheDepuis = maintenant.AddSeconds(-6);
            Essai.Appeler(nav, "Entretien");
            Assert.True(Essai.Attendre(() => Coeur(dort).IsSuspended));
            Assert.NotNull(joue.Vue);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void UnPlafondDeMemoireDechargeLePlusAncienOngletCache() => Essai.Sur(() =>
    {
        var nav = Ouvrir();
        try
        {
            var accueil = nav.Actif!;
            var vieux = Onglet(nav, "Vieux");
            var recent = Onglet(nav, "Recent");
            Montrer(nav, accueil);
            // Backdating only vieux makes it the oldest hidden tab. With a ceiling of 1, one tick
            // unloads vieux, leaves recent loaded and shows the figure in Mo.
            vieux.CacheDepuis = DateTime.Now.AddSeconds(-2);
            var memoire = Essai.Lire<Label>(nav, "memoire");
            Assert.False(memoire.Visible);
            Essai.Attendre(nav, "Changer", "Memoire", JsonValue.Create(true));
            Essai.Attendre(nav, "Changer", "PlafondMemoire", JsonValue.Create(1));
            Essai.Appeler(nav, "Entretien");
            Assert.Null(vieux.Vue);
            Assert.NotNull(recent.Vue);
            Assert.True(memoire.Visible);
            Assert.Matches(@"^\d+ Mo$", memoire.Text);
        }
        finally { Essai.Fermer(nav); }
    });
}
