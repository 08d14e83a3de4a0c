/*
 * Checks that a fresh window opens a single tab on the built-in home page. An address typed there
 * loads the page and puts its title in the tab and the window caption. After the window closes,
 * the saved session still holds that tab.
 */
using Garvadex;

namespace Garvadex.Tests;

public class DemarrageTests
{
    [Fact]
    public void UneAdresseTapeeMeneLOngletALaPage() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            Assert.Single(nav.Onglets);
            Assert.StartsWith("https://accueil.garvadex/index.html", nav.Onglets[0].Url);
            var page = Essai.Page("bonjour.html", "<html><head><title>Bonjour Garvadex</title></head><body>Salut</body></html>");
            Essai.Taper(nav, page);
            Assert.True(Essai.Attendre(() => nav.Actif!.Titre == "Bonjour Garvadex"));
            Assert.Equal(page, nav.Actif!.Url);
            Assert.Equal("Bonjour Garvadex — GARVADEX", nav.Text);
        }
        finally { Essai.Fermer(nav); }
        // Closing the window keeps the session.
        var reglages = Parametres.Lire();
        Assert.Contains(reglages.Session, s => s.Titre == "Bonjour Garvadex");
    });
}
