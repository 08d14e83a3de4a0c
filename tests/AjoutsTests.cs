using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using Garvadex;
using Microsoft.Web.WebView2.Core;

namespace Garvadex.Tests;

/// <summary>The ad blocker, downloads and page-side shortcuts, through the WebView2 stand-in.</summary>
public class AjoutsTests
{
    [Fact]
    public void LeBloqueurRefuseEtCompteLesPubs() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            var c = nav.Actif!.Vue!.CoreWebView2;
            // Runs after the program's handler, so it sees the answer the blocker gave.
            var vus = new List<(string uri, int? statut)>();
            c.WebResourceRequested += (_, e) => vus.Add((e.Request.Uri, e.Response?.StatusCode));
            string page = Essai.Page("pubs.html", """<title>Pubs</title><img src="https://pagead2.googlesyndication.com/a.gif"><img src='https://ads.doubleclick.net/b.gif'><img src="https://exemple.org/c.png">""");
            int Pubs() => (int)((JsonObject)Essai.Appeler(nav, "Etat")!)["ajouts"]!["pubs"]!;
            c.Navigate(page);
            Assert.True(Essai.Attendre(() => vus.Count == 2));
            Assert.All(vus, v => Assert.Equal(403, v.statut));
            Assert.Equal(["https://ads.doubleclick.net/b.gif", "https://pagead2.googlesyndication.com/a.gif"], vus.Select(v => v.uri).OrderBy(u => u));
            Assert.Equal(2, Pubs());
            Assert.Equal(2, Essai.Lire<int>(nav, "pubsBloquees"));

            Essai.Attendre(nav, "Changer", "Bloqueur", JsonValue.Create(false));
            vus.Clear();
            c.Navigate(page);
            Assert.True(Essai.Attendre(() => vus.Count == 2));
            Assert.All(vus, v => Assert.Null(v.statut));
            Assert.Equal(2, Pubs());
        }
        finally { Essai.Fermer(nav); }
    });

    // A loopback server: /paquet.zip whole; /lent.zip sends 64 KB of its 1 MB, then waits for lacher.
    static readonly byte[] Paquet = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    static readonly ManualResetEventSlim lacher = new();

    static void Repondre(HttpListenerContext x)
    {
        var r = x.Response;
        r.ContentType = "application/zip";
        bool lent = x.Request.Url.AbsolutePath == "/lent.zip";
        r.ContentLength64 = lent ? 1 << 20 : Paquet.Length;
        r.OutputStream.Write(Paquet, 0, lent ? 65536 : Paquet.Length);
        r.OutputStream.Flush();
        if (lent) { lacher.Wait(10000); r.OutputStream.Write(new byte[(1 << 20) - 65536], 0, (1 << 20) - 65536); }
    }

    static JsonObject? Liste(Navigateur nav, string nom)
        => ((JsonObject)Essai.Appeler(nav, "ListeTelechargements")!)["liste"]!.AsArray().OfType<JsonObject>().FirstOrDefault(d => (string?)d["nom"] == nom);

    [Fact]
    public void UnTelechargementArriveSeGardeEtSAnnule() => Essai.Sur(() =>
    {
        // Navigateur keeps the list statically: each start begins with none, and reads the file.
        void Demarrage() { Essai.Telechargements.Clear(); typeof(Navigateur).GetField("telechargementsLus", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false); }
        string fichier = Path.Combine(Essai.Dossier, "telechargements.json");
        File.Delete(fichier);
        Demarrage();
        using var l = Essai.Servir(Repondre, out var adresse);
        lacher.Reset();
        string dossier = Directory.CreateDirectory(Path.Combine(Essai.Dossier, "dl-" + Guid.NewGuid().ToString("N"))).FullName;
        var nav = Essai.Ouvrir();
        try
        {
            nav.Reglages.DossierTelechargements = dossier;
            Essai.Appeler(nav, "AppliquerDossierTelechargements");
            var c = nav.Actif!.Vue!.CoreWebView2;
            c.Navigate(adresse + "paquet.zip");
            Assert.True(Essai.Attendre(() => Essai.Bulle(nav) == "Téléchargé : paquet.zip"), Essai.Bulle(nav));
            Assert.Equal(Paquet, File.ReadAllBytes(Path.Combine(dossier, "paquet.zip")));
            var d = Liste(nav, "paquet.zip")!;
            Assert.Equal(("fini", true, (long)Paquet.Length), ((string?)d["etat"], (bool)d["existe"]!, (long)d["recu"]!));

            // The next start reads telechargements.json: the menu shows it finished and there.
            Demarrage();
            Essai.Appeler(nav, "MenuTelechargements");
            var ligne = Essai.LignesDuVolet()!.First();
            Assert.Equal(("paquet.zip", true), (ligne.Titre, ligne.Actif));
            Assert.DoesNotContain("supprimé", ligne.Sous);

            c.Navigate(adresse + "lent.zip");
            Assert.True(Essai.Attendre(() => Liste(nav, "lent.zip") is { } e && (string?)e["etat"] == "encours" && (long)e["recu"]! > 0));
            Essai.Appeler(nav, "CommandeTelechargement", c, new JsonObject { ["type"] = "dlAnnuler", ["id"] = Liste(nav, "lent.zip")!["id"]!.DeepClone() });
            lacher.Set();
            Assert.True(Essai.Attendre(() => (string?)Liste(nav, "lent.zip")!["etat"] == "annule"));
            Assert.False(File.Exists(Path.Combine(dossier, "lent.zip")));
            Assert.Contains(JsonNode.Parse(File.ReadAllText(fichier))!.AsArray(), n => (string?)n!["nom"] == "lent.zip" && (string?)n["etat"] == "annule");
        }
        finally { lacher.Set(); l.Stop(); Essai.Fermer(nav); File.Delete(fichier); Demarrage(); }
    });

    [Fact]
    public void CtrlTDansLaPageOuvreUnSeulOnglet() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            // The key goes to the view as the keyboard would send it: its ProcessCmdKey raises the
            // accelerator first. The program's accelerator handler adds Control.ModifierKeys (None
            // under Xvfb, as no real key is held), so there it sees a bare T and lets it go on to
            // the window's ProcessCmdKey; on Windows it would take Ctrl+T itself. Either way the
            // key must open exactly one tab.
            var vue = nav.Actif!.Vue!;
            int avant = nav.Onglets.Count, accelerateur = 0;
            Essai.Lire<CoreWebView2Controller>(vue, "_coreWebView2Controller").AcceleratorKeyPressed += (_, _) => accelerateur++;
            Assert.True(Essai.Clavier(vue, Keys.Control | Keys.T, Message.Create(vue.Handle, 0x100, (IntPtr)(int)Keys.T, IntPtr.Zero)));
            Essai.Pomper(300);
            Assert.Equal((1, avant + 1), (accelerateur, nav.Onglets.Count));
        }
        finally { Essai.Fermer(nav); }
    });
}
