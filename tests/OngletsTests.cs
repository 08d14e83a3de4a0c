/*
 * Checks the tab strip and the vertical column: opening, switching, dragging, closing and
 * reopening tabs, the group menus, split screen, pinning and the saved session. The helpers read
 * where each item is drawn from the control's private Disposer and send mouse events at those
 * places, so clicks hit items by identity rather than at fixed coordinates. Right-click menus are
 * reached the same way, and their lines are then chosen by title. Pages makes numbered local
 * pages, and Charge is the usual wait: the expected tab count, with every view created and done
 * loading.
 */
using System.Text.Json.Nodes;
using Garvadex;

namespace Garvadex.Tests;

public class OngletsTests
{
    /// <summary>
    /// Each entry pairs a drawn item with its rectangle; tabs, groups and Bandeau.Plus are looked
    /// up in it by equality.
    /// </summary>
    static List<(object Quoi, Rectangle R)> Places(Control c) => (List<(object Quoi, Rectangle R)>)Essai.Appeler(c, "Disposer")!;
    /// <summary>
    /// The centre of the first matching rectangle uses integer halves: (10, 0, 101, 30) gives (60,
    /// 15).
    /// </summary>
    static Point Centre(Control c, object quoi) { var r = Places(c).First(p => Equals(p.Quoi, quoi)).R; return new(r.X + r.Width / 2, r.Y + r.Height / 2); }
    static void Clic(Control c, object quoi, MouseButtons b = MouseButtons.Left, Point? ou = null)
    {
        var p = ou ?? Centre(c, quoi);
        // Down then Up at the same point, followed by 20 ms of pumping, so the click is handled
        // before the next assertion.
        Essai.Souris(c, "Down", p, b); Essai.Souris(c, "Up", p, b);
        Essai.Pomper(20);
    }
    /// <summary>Right-clicks the item, then clicks that line of the menu it opens.</summary>
    static void Menu(Control c, object quoi, string ligne) { Clic(c, quoi, MouseButtons.Right); Essai.Cliquer(ligne); Essai.Pomper(50); }
    /// <summary>
    /// Every tab must have a view and not be loading, so a tab without a view fails the check.
    /// </summary>
    static bool Charge(Navigateur nav, int n) => nav.Onglets.Count == n && nav.Onglets.All(o => o.Vue?.CoreWebView2 != null && !o.Charge);
    /// <summary>
    /// Page i is titled "Page i" and written as o{i}.html.
    /// </summary>
    static string[] Pages(int n) => Enumerable.Range(0, n).Select(i => Essai.Page($"o{i}.html", $"<title>Page {i}</title>")).ToArray();

    [Fact]
    public void LeBandeauOuvreChangeDeplaceFermeEtRouvre() => Essai.Sur(() =>
    {
        var a = Pages(1)[0];
        var nav = Essai.Ouvrir([a]);
        try
        {
            var b = Essai.Lire<Bandeau>(nav, "bandeau");
            var pa = nav.Onglets[0];
            // The plus item opens a second tab and makes it active.
            Clic(b, Bandeau.Plus);
            Assert.True(Essai.Attendre(() => Charge(nav, 2) && nav.Actif == nav.Onglets[1]));
            Clic(b, pa);
            Assert.Same(pa, nav.Actif);
            // Dragged past the middle of its neighbour, the tab takes its place.
            var r = Places(b).First(p => p.Quoi == nav.Onglets[1]).R;
            Essai.Souris(b, "Down", Centre(b, pa));
            Essai.Souris(b, "Move", new(r.Right - 5, r.Y + 5));
            Assert.Same(pa, nav.Onglets[1]);
            // Out of the strip it becomes the ghost; dropped inside the window, it stays.
            Essai.Souris(b, "Move", new(r.X, 300));
            var f = Essai.Lire<Fantome>(nav, "fantome");
            Assert.True(f.Visible && f.Onglet == pa);
            Essai.Souris(b, "Up", new(r.X, 300));
            Assert.False(f.Visible);
            Assert.Equal(2, nav.Onglets.Count);
            // Its close button closes it; Ctrl+Shift+T brings it back at its place.
            var croix = (Rectangle)Essai.Appeler(typeof(Bandeau), "Croix", b, nav, pa, Places(b).First(p => p.Quoi == pa).R)!;
            Clic(b, pa, ou: new(croix.X + 5, croix.Y + 5));
            Assert.Single(nav.Onglets);
            // Raccourci is called directly with Ctrl+Shift+T; the tab comes back as the second
            // one, with address a.
            Essai.Appeler(nav, "Raccourci", Keys.Control | Keys.Shift | Keys.T);
            Assert.True(Essai.Attendre(() => Charge(nav, 2) && nav.Onglets[1].Url == a));
            // A middle click closes too.
            Clic(b, nav.Onglets[0], MouseButtons.Middle);
            Assert.Single(nav.Onglets);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LesMenusRangentLesOngletsEnGroupes() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir(Pages(2));
        try
        {
            var b = Essai.Lire<Bandeau>(nav, "bandeau");
            Assert.True(Essai.Attendre(() => Charge(nav, 2)));
            var (pa, pb) = (nav.Onglets[0], nav.Onglets[1]);
            // "Nouveau groupe" puts pa in a new group and opens a text box on the strip for its
            // name; Enter commits "Travail" and removes the box.
            Menu(b, pa, "Nouveau groupe");
            var g = pa.Groupe!;
            Assert.True(Essai.Attendre(() => b.Controls.OfType<TextBox>().Any()));
            var t = b.Controls.OfType<TextBox>().Single();
            t.Text = "Travail";
            Essai.Touche(t, Keys.Enter);
            Assert.True(Essai.Attendre(() => g.Nom == "Travail" && !b.Controls.OfType<TextBox>().Any()));
            // Escape abandons a rename.
            Menu(b, g, "Renommer le groupe");
            Assert.True(Essai.Attendre(() => b.Controls.OfType<TextBox>().Any()));
            t = b.Controls.OfType<TextBox>().Single();
            t.Text = "Zut";
            Essai.Touche(t, Keys.Escape);
            Assert.True(Essai.Attendre(() => !b.Controls.OfType<TextBox>().Any()));
            Assert.Equal("Travail", g.Nom);
            // The tab menu lists existing groups by name, so the line "Travail" moves pb into g.
            Menu(b, pb, "Travail");
            Assert.Same(g, pb.Groupe);
            // Group menu, from the chip: colour, fold and unfold, a new tab inside.
            Clic(b, g, MouseButtons.Right);
            Essai.LignesDuVolet()!.Single(l => l.Nuancier != null).Choisir!(3);
            Assert.Equal(ColorTranslator.FromHtml(DA.Accents[3].hex).ToArgb(), g.Couleur.ToArgb());
            // Folding the active tab's group moves to another tab, here a new one.
            Essai.Cliquer("Replier");
            Assert.True(g.Replie);
            // Once the group is folded, neither of its tabs has a place on the strip.
            Assert.DoesNotContain(Places(b), p => p.Quoi == pa || p.Quoi == pb);
            Menu(b, g, "Déplier");
            Assert.False(g.Replie);
            Menu(b, g, "Nouvel onglet dans le groupe");
            // The new grouped tab is at index 2; the tab made by the fold is at index 3 and has no
            // group.
            Assert.True(Essai.Attendre(() => Charge(nav, 4) && nav.Onglets[2].Groupe == g && nav.Onglets[3].Groupe == null));
            Menu(b, pb, "Retirer du groupe");
            Assert.Null(pb.Groupe);
            // Removing pb moves it out of the group's run, so the group's tabs in order are pa and
            // then the tab at index 1.
            Assert.Equal([pa, nav.Onglets[1]], nav.Onglets.Where(o => o.Groupe == g));
            Menu(b, g, "Dégrouper");
            Assert.All(nav.Onglets, o => Assert.Null(o.Groupe));
            Menu(b, pb, "Nouveau groupe");
            // Closing a fresh group that holds only pb closes pb, so four tabs become three.
            Menu(b, pb.Groupe!, "Fermer le groupe");
            Assert.DoesNotContain(pb, nav.Onglets);
            Assert.Equal(3, nav.Onglets.Count);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LEcranDiviseMontreDeuxVuesCoteACote() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir(Pages(2));
        try
        {
            var b = Essai.Lire<Bandeau>(nav, "bandeau");
            Assert.True(Essai.Attendre(() => Charge(nav, 2)));
            var (pa, pb) = (nav.Onglets[0], nav.Onglets[1]);
            // Both views must be visible, the left one ending before the right one begins, on the
            // same top, with widths differing by at most 1 px, as when an odd width is split.
            void CoteACote(Onglet g, Onglet d)
            {
                Assert.True(Essai.Attendre(() => g.Vue is { Visible: true } && d.Vue is { Visible: true } && g.Vue.Right < d.Vue.Left));
                Assert.Equal(g.Vue!.Top, d.Vue!.Top);
                Assert.InRange(d.Vue.Width - g.Vue.Width, 0, 1);
            }
            Menu(b, pa, "Avec l'onglet de droite");
            Assert.Same(pb, pa.Partenaire);
            CoteACote(pa, pb);
            Menu(b, pa, "Quitter l'écran divisé");
            Assert.Null(pa.Partenaire);
            // After leaving split mode, only the active tab's view is visible.
            Assert.True(Essai.Attendre(() => nav.Actif!.Vue!.Visible && nav.Onglets.Count(o => o.Vue!.Visible) == 1));
            // "Avec un nouvel onglet" pairs pb with a third tab created for it.
            Menu(b, pb, "Avec un nouvel onglet");
            Assert.True(Essai.Attendre(() => Charge(nav, 3) && pb.Partenaire == nav.Onglets[2]));
            CoteACote(pb, nav.Onglets[2]);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LaColonneTientLaBarreEtLesEpinglesDAbord() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir(Pages(2));
        try
        {
            Assert.True(Essai.Attendre(() => Charge(nav, 2)));
            // Changer is called with OngletsVerticaux and a JSON true; afterwards the column
            // shows, the strip hides and the bar is moved into the column.
            Essai.Attendre(nav, "Changer", "OngletsVerticaux", JsonValue.Create(true));
            var c = Essai.Lire<Colonne>(nav, "colonne");
            var barre = Essai.Lire<Panel>(nav, "barre");
            Assert.True(c.Visible);
            Assert.False(Essai.Lire<Bandeau>(nav, "bandeau").Visible);
            Assert.Same(c, barre.Parent);
            // The bar starts no higher than the column's top padding and spans the column's width.
            Assert.True(barre.Visible && barre.Top >= c.Padding.Top && barre.Width == c.Width);
            var pb = nav.Onglets[1];
            Menu(c, pb, "Épingler en haut");
            Assert.True(pb.Epingle);
            // Pinning puts pb first among the column's tab items, still below the bar.
            Assert.Same(pb, Places(c).First(p => p.Quoi is Onglet).Quoi);
            Assert.True(Places(c).First(p => p.Quoi == pb).R.Top > barre.Bottom);
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void LaSessionRevientDechargee() => Essai.Sur(() =>
    {
        var pages = Pages(4);
        var nav = Essai.Ouvrir(pages);
        Color bleu = Color.FromArgb(59, 130, 246);
        try
        {
            Assert.True(Essai.Attendre(() => Charge(nav, 4)));
            var o = nav.Onglets;
            // Tabs 2 and 3 share one folded group; tab 0 is pinned and split with tab 1 through
            // the private Diviser.
            o[2].Groupe = o[3].Groupe = new Groupe { Nom = "Lu", Couleur = bleu, Replie = true };
            o[0].Epingle = true;
            Essai.Appeler(nav, "Diviser", o[0], o[1]);
            Assert.True(Essai.Attendre(() => nav.Actif == o[0] && o[1].Vue!.Visible));
        }
        finally { Essai.Fermer(nav); }
        // Reopened with the saved settings, the window must restore the addresses, the active tab,
        // the split partner, the pin and the group.
        nav = Essai.Ouvrir(garderReglages: true);
        try
        {
            var o = nav.Onglets;
            Assert.Equal(pages, o.Select(x => x.Url));
            Assert.Same(o[0], nav.Actif);
            Assert.Same(o[1], o[0].Partenaire);
            Assert.True(o[0].Epingle && !o[1].Epingle);
            var g = o[2].Groupe!;
            Assert.Same(g, o[3].Groupe);
            Assert.True(g is { Nom: "Lu", Replie: true } && g.Couleur.ToArgb() == bleu.ToArgb());
            // Tabs in a folded group come back unloaded, without a view.
            Assert.True(o[2] is { Decharge: true, Vue: null } && o[3].Decharge);
            // Shown from the strip, an unloaded tab loads.
            var b = Essai.Lire<Bandeau>(nav, "bandeau");
            // Clicking the chip unfolds the group; clicking tab 3 then loads only that tab, and
            // tab 2 stays unloaded.
            Clic(b, g);
            Assert.False(g.Replie);
            Clic(b, o[3]);
            Assert.True(Essai.Attendre(() => o[3] is { Decharge: false, Vue.CoreWebView2: not null, Charge: false } && o[3].Vue!.Visible));
            Assert.True(o[2].Decharge);
        }
        finally { Essai.Fermer(nav); }
    });
}
