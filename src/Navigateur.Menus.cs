/*
 * Builds the main window's menus and volets and handles tab groups, bookmark import, Google
 * sign-in and downloads. It draws the frame around split-screen tabs, builds the tab, downloads
 * and VPN volets as lists of Ligne handed to Volet.Ouvrir, and turns groups and tab pairs into the
 * index-based records kept in Reglages. SauverGroupes and RestaurerGroupes share one format: each
 * tab points to its group by position in the saved group list, and a split pair is marked only on
 * its left tab. Bookmark import runs from Sources, which finds the bookmark files, through
 * LireFavoris, which reads the links, into ImporterFavoris, which merges them into the shortcut
 * bar; Cle keys are used for deduplication at both steps. VerifierGoogle sets googleConnecte, and
 * LireAvatar reads that flag before it loads a hidden page.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

internal sealed partial class Navigateur : Form
{
    // L'accent se pose sur l'onglet actif et son partenaire seulement.
    private void DessinerDivision(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // With no split partner, only the vertical layout gets a frame: a thin rounded outline one
        // pixel outside the visible active view.
        if (Actif?.Partenaire is not { } p)
        {
            if (Verticale && Actif?.Vue is { Visible: true } vue)
                using (GraphicsPath g = DA.Arrondi(Rectangle.Inflate(vue.Bounds, 1, 1), DA.S(this, 10) + 1))
                using (Pen filet = new(DA.Filet))
                    e.Graphics.DrawPath(filet, g);
            return;
        }
        // For a split pair, each visible view gets a rounded frame inflated by DA.S(this, 2). The
        // active tab gets Braise and its partner gets Filet, so the focused half stands out.
        foreach (Onglet o in (Onglet[])[Actif, p])
        {
            if (o.Vue is not { Visible: true } v) continue;
            using GraphicsPath g = DA.Arrondi(Rectangle.Inflate(v.Bounds, DA.S(this, 2), DA.S(this, 2)), DA.S(this, 8));
            using Pen cadre = new(ReferenceEquals(o, Actif) ? DA.Braise : DA.Filet, DA.S(this, 2));
            e.Graphics.DrawPath(cadre, g);
        }
    }

    // Un menu contextuel qui se libère tout seul quand il se ferme.
    private ContextMenuStrip NouveauMenu()
    {
        ContextMenuStrip m = new() { Renderer = new RenduMenu(), Font = Font, ShowImageMargin = true };
        // Dispose is posted with BeginInvoke rather than called inside Closed, so the strip is
        // released only after its own close handling has returned.
        m.Closed += (_, _) => BeginInvoke(m.Dispose);
        return m;
    }

    private static ToolStripMenuItem Element(string texte, Action faire, bool actif = true, Image? image = null)
    {
        ToolStripMenuItem i = new(texte) { Enabled = actif, Image = image };
        i.Click += (_, _) => faire();
        return i;
    }

    private Bitmap Pastille(Color c)
    {
        int t = DA.S(this, 14);
        Bitmap b = new(t, t);
        using Graphics g = Graphics.FromImage(b);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using SolidBrush pinceau = new(c);
        // The circle is inset by one pixel on every side: with t = 14 it is drawn at (1,1) with
        // size 12×12, which keeps the anti-aliased edge inside the bitmap. The caller owns the
        // returned bitmap.
        g.FillEllipse(pinceau, 1, 1, t - 2, t - 2);
        return b;
    }

    internal static string NomDe(Groupe gr) => gr.Nom.Length > 0 ? gr.Nom : "Groupe sans nom";

    // Le menu d'un onglet : épinglage, groupes, écran divisé et fermeture.
    internal void MenuOnglet(Onglet o, Point ecran)
    {
        // i is read once, when the menu opens, and the actions below reuse that value.
        int i = Onglets.IndexOf(o);
        string titre = o.Titre.Length > 0 ? o.Titre : "Nouvel onglet";
        // Titles longer than 34 characters keep their first 33 and gain an ellipsis, so a
        // 50-character title shows as 33 characters plus "…".
        Volet.Ouvrir(this, titre.Length > 34 ? titre[..33] + "…" : titre, () =>
        {
            List<Ligne> lignes = [];
            // Pinning is offered only in the vertical layout.
            if (Verticale)
                lignes.Add(new Ligne
                {
                    Titre = o.Epingle ? "Retirer des épinglés" : "Épingler en haut",
                    Glyphe = "\uE718",
                    Faire = () => { o.Epingle = !o.Epingle; Redessiner(); }
                });
            lignes.Add(new Ligne
            {
                Titre = "Nouvel onglet à droite",
                Glyphe = "\uE710",
                Faire = async () =>
                {
                    // The new tab opens on Accueil directly after o. It joins o's group, if o has
                    // one, and Animer runs only when that group changes.
                    Onglet nouveau = await Ouvrir(Accueil, i + 1);
                    if (o.Groupe is not null)
                    {
                        nouveau.Groupe = o.Groupe;
                        Animer();
                    }
                }
            });
            lignes.Add(new Ligne { Titre = "Groupes", Rubrique = true });
            lignes.Add(new Ligne { Titre = "Nouveau groupe", Glyphe = "\uE8F4", Faire = () => NouveauGroupe(o) });
            // o's current group is left out of this list because it gets its own "remove" line
            // below.
            foreach (Groupe g in Groupes.Where(e => !ReferenceEquals(e, o.Groupe)))
                lignes.Add(new Ligne
                {
                    Titre = NomDe(g),
                    Sous = "Ajouter à ce groupe",
                    Couleur = g.Couleur,
                    Faire = () => MettreDansGroupe(o, g)
                });
            if (o.Groupe is not null)
                lignes.Add(new Ligne
                {
                    Titre = "Retirer du groupe",
                    Sous = NomDe(o.Groupe),
                    Couleur = o.Groupe.Couleur,
                    Faire = () => { Ranger(o, null); Animer(); }
                });
            lignes.Add(new Ligne { Titre = "Écran divisé", Rubrique = true });
            if (o.Partenaire is not null)
                lignes.Add(new Ligne { Titre = "Quitter l'écran divisé", Glyphe = "\uE8A0", Faire = () => QuitterDivision(o) });
            else
            {
                lignes.Add(new Ligne { Titre = "Avec un nouvel onglet", Glyphe = "\uE8A0", Faire = () => DiviserAvecNouvelOnglet(o) });
                // The right-hand neighbour can be offered only when it exists and is not already
                // part of another split.
                Onglet? voisin = i + 1 < Onglets.Count ? Onglets[i + 1] : null;
                lignes.Add(new Ligne
                {
                    Titre = "Avec l'onglet de droite",
                    Glyphe = "\uE8A0",
                    Actif = voisin is not null && voisin.Partenaire is null,
                    Faire = () => Diviser(o, voisin!)
                });
            }
            lignes.Add(new Ligne { Filet = true });
            lignes.Add(new Ligne { Titre = "Fermer l'onglet", Glyphe = "\uE711", Faire = () => Fermer(o) });
            lignes.Add(new Ligne
            {
                Titre = "Fermer les autres onglets",
                Glyphe = "\uE8BB",
                Actif = Onglets.Count > 1,
                Faire = () =>
                {
                    // The list is copied first, so closing tabs cannot change the sequence being
                    // enumerated.
                    foreach (Onglet autre in Onglets.Where(x => !ReferenceEquals(x, o)).ToList()) Fermer(autre);
                }
            });
            return lignes;
        }, false, ecran);
    }

    // Les groupes sont enregistrés à part, les onglets les désignent par leur rang.
    private void SauverGroupes(List<Onglet> web)
    {
        // Groups are saved in order of first appearance among the given tabs. A group with no tab
        // in that list is not saved.
        List<Groupe> groupes = web.Select(o => o.Groupe).OfType<Groupe>().Distinct().ToList();
        Reglages.Groupes = groupes.Select(g => new GroupeSauve
        {
            Nom = g.Nom,
            Couleur = ColorTranslator.ToHtml(g.Couleur),
            Replie = g.Replie
        }).ToList();
        // Groupe stores the group's position in that list, or -1 when there is none. Divise is
        // true only on the left tab of a pair whose partner sits immediately to its right. With
        // split tabs A,B, A gets true and B gets false, and a pair that is not adjacent is not
        // recorded.
        Reglages.Session = web.Select((o, i) => new OngletSauve
        {
            Url = o.Url,
            Titre = o.Titre,
            Groupe = o.Groupe is null ? -1 : groupes.IndexOf(o.Groupe),
            Divise = o.Partenaire is not null && i + 1 < web.Count && ReferenceEquals(web[i + 1], o.Partenaire),
            Epingle = o.Epingle
        }).ToList();
    }

    private void RestaurerGroupes()
    {
        // A colour that ColorTranslator cannot parse is replaced by CouleurLibre instead of
        // failing the restore. Each saved group becomes one new Groupe object, so all tabs with
        // the same index share it.
        List<Groupe> groupes = Reglages.Groupes.Select(g =>
        {
            Color couleur;
            try { couleur = ColorTranslator.FromHtml(g.Couleur); }
            catch { couleur = CouleurLibre(); }
            return new Groupe { Nom = g.Nom, Couleur = couleur, Replie = g.Replie };
        }).ToList();
        // Session entries are matched to Onglets by position, and the loop stops at the shorter of
        // the two lists.
        for (int i = 0; i < Reglages.Session.Count && i < Onglets.Count; i++)
        {
            OngletSauve s = Reglages.Session[i];
            Onglets[i].Epingle = s.Epingle;
            // A group index outside the restored list leaves the tab ungrouped.
            if (s.Groupe >= 0 && s.Groupe < groupes.Count) Onglets[i].Groupe = groupes[s.Groupe];
            // A saved split pairs the tab with its right neighbour in both directions. It is
            // skipped when the current tab already has a partner.
            if (s.Divise && i + 1 < Onglets.Count && Onglets[i].Partenaire is null)
            {
                Onglets[i].Partenaire = Onglets[i + 1];
                Onglets[i + 1].Partenaire = Onglets[i];
            }
        }
    }

    // Les sources Chromium détectées à l'exécution.
    internal static List<Source> Sources()
    {
        List<Source> resultat = [];
        // Each entry in Navigateurs gives a display name, a folder that may contain environment
        // variables, and whether that folder holds several profiles.
        foreach ((string nom, string dossier, bool plusieursProfils) in Navigateurs)
        {
            string racine = Environment.ExpandEnvironmentVariables(dossier);
            if (!Directory.Exists(racine)) continue;
            if (!plusieursProfils)
            {
                // Single-profile browsers keep Bookmarks directly in the root folder.
                string fichier = Path.Combine(racine, "Bookmarks");
                if (File.Exists(fichier)) resultat.Add(new Source(nom, nom, fichier));
                continue;
            }
            // Les noms de profil vivent dans « Local State », pas à côté des données.
            JsonNode? noms = null;
            try
            {
                // info_cache is keyed by profile folder name. If reading or parsing fails, noms
                // stays null and the labels fall back to folder names.
                noms = JsonNode.Parse(File.ReadAllText(Path.Combine(racine, "Local State")))?["profile"]?["info_cache"];
            }
            catch { }
            // Only subfolders that contain a Bookmarks file count. "Default" is sorted on an empty
            // key so it always comes first, and the others follow alphabetically.
            List<string> dossiers = Directory.GetDirectories(racine)
                .Where(d => File.Exists(Path.Combine(d, "Bookmarks")))
                .OrderBy(d => Path.GetFileName(d) == "Default" ? "" : Path.GetFileName(d))
                .ToList();
            foreach (string d in dossiers)
            {
                string dir = Path.GetFileName(d);
                // With a single profile the label is just the browser name. Otherwise it becomes
                // "name — profile", using the display name from Local State or else the folder
                // name. The id is always "name/folder".
                string label = dossiers.Count == 1 ? nom : nom + " — " + ((string?)noms?[dir]?["name"] ?? dir);
                resultat.Add(new Source(nom + "/" + dir, label, Path.Combine(d, "Bookmarks")));
            }
        }
        return resultat;
    }

    // Le fichier de favoris est du JSON dont les feuilles sont les liens.
    internal static List<(string Nom, string Url)> LireFavoris(string fichier)
    {
        List<(string Nom, string Url)> resultat = [];
        HashSet<string> vues = [];
        try
        {
            JsonNode? racines = JsonNode.Parse(File.ReadAllText(fichier))?["roots"];
            void Parcourir(JsonNode? n)
            {
                if (n is not JsonObject o) return;
                // A link is kept only if its URL is non-empty, starts with "http" in any case, and
                // has a Cle key not seen before. The first occurrence wins, in root order
                // bookmark_bar, other, synced.
                if ((string?)o["type"] == "url"
                    && (string?)o["url"] is { Length: > 0 } u
                    && u.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    && vues.Add(Cle(u)))
                {
                    // A link without a name uses its URL as the title.
                    resultat.Add(((string?)o["name"] is { Length: > 0 } t ? t : u, u));
                    return;
                }
                if (o["children"] is JsonArray enfants) foreach (JsonNode? e in enfants) Parcourir(e);
            }
            foreach (string racine in (string[])["bookmark_bar", "other", "synced"]) Parcourir(racines?[racine]);
        }
        catch { }
        return resultat;
    }

    private int ImporterFavoris(Source s)
    {
        JsonArray barre = Raccourcis();
        // Shortcuts already on the bar are keyed with Cle, so a bookmark matching one of them is
        // not imported again.
        HashSet<string> deja = Sites(barre).Select(o => Cle((string?)o["url"] ?? "")).ToHashSet();
        List<(string Nom, string Url)> aAjouter = LireFavoris(s.Fichier)
            .Where(f => !deja.Contains(Cle(f.Url))).ToList();
        // Returning 0 here leaves the settings untouched.
        if (aAjouter.Count == 0) return 0;
        JsonArray enfants = new([.. aAjouter.Select(f => new JsonObject
        {
            ["type"] = "site",
            ["nom"] = f.Nom.Length > 40 ? f.Nom[..40] : f.Nom,
            ["url"] = f.Url
        })]);
        string nom = "Favoris " + s.Nom;
        // Un import repris plus tard fusionne dans le dossier existant.
        JsonArray? dossier = barre.OfType<JsonObject>().FirstOrDefault(o => (string?)o["type"] == "dossier" && (string?)o["nom"] == nom)?["elements"] as JsonArray;
        if (dossier is not null)
        {
            // Each node is removed from enfants before it is added to the folder, because a
            // System.Text.Json node can have only one parent.
            foreach (JsonNode? e in enfants.ToList())
            {
                enfants.Remove(e);
                dossier.Add(e);
            }
        }
        else barre.Add(aAjouter.Count == 1 ? enfants[0]!.DeepClone() : new JsonObject
        {
            ["type"] = "dossier",
            ["nom"] = nom,
            ["elements"] = enfants
        });
        // The bar is saved as JSON, then the star and profile state are refreshed. The return
        // value is the number of links added.
        Reglages.Raccourcis = barre.ToJsonString();
        Reglages.Enregistrer();
        MajEtoile();
        ProfilChange();
        return aAjouter.Count;
    }

    /// <summary>
    /// One {id, nom} object per source currently found by Sources.
    /// </summary>
    private JsonArray EtatImports() => new(Sources().Select(s => new JsonObject
    {
        ["id"] = s.Id,
        ["nom"] = s.Nom
    }).ToArray());

    private async Task VerifierGoogle(CoreWebView2 c)
    {
        try
        {
            IReadOnlyList<CoreWebView2Cookie> cookies = await c.CookieManager.GetCookiesAsync("https://www.google.com");
            // The user counts as signed in when any of these three session cookie names is present
            // on google.com. Any failure counts as signed out.
            googleConnecte = cookies.Any(k => k.Name is "SID" or "__Secure-1PSID" or "__Secure-3PSID");
        }
        catch
        {
            googleConnecte = false;
        }
    }

    private async Task LireAvatar()
    {
        if (!googleConnecte)
        {
            // Google déconnecté : on oublie l'avatar.
            if (Reglages.GoogleAvatar is not null) { Reglages.GoogleAvatar = null; Reglages.Enregistrer(); }
            return;
        }
        // The avatar is skipped if it is already stored, if a lookup is already running, or if no
        // WebView2 environment exists yet.
        if (Reglages.GoogleAvatar is not null || avatarEnCours || env is null) return;
        avatarEnCours = true;
        // Une vue cachée : Google affiche son avatar dans le coin de sa propre page.
        WebView2 vue = new() { Visible = false, Size = new Size(1, 1) };
        contenu.Controls.Add(vue);
        // Reading Handle forces the control's window to be created before the WebView2 core is
        // attached to it.
        _ = vue.Handle;
        try
        {
            await vue.EnsureCoreWebView2Async(env);
            TaskCompletionSource<bool> charge = new();
            vue.CoreWebView2.NavigationCompleted += (_, e) => charge.TrySetResult(e.IsSuccess);
            vue.CoreWebView2.Navigate("https://www.google.com/?hl=fr");
            // The lookup gives up after a 10-second timeout or a failed navigation; finally still
            // disposes the view.
            if (await Task.WhenAny(charge.Task, Task.Delay(10_000)) != charge.Task || !charge.Task.Result) return;
            // Laisser une image se poser : Google déclare parfois ses éléments
            // après la fin de la navigation.
            await Task.Delay(800);
            // ExecuteScriptAsync returns its result JSON-encoded, so it is decoded back to a plain
            // string, with an empty string when nothing is found.
            string s = JsonSerializer.Deserialize<string>(await vue.CoreWebView2.ExecuteScriptAsync(@"
                (document.querySelector('a[href*=""SignOutOptions""] img') || document.querySelector('img.gbii'))?.src || ''")) ?? "";
            // Only an https image address is stored and pushed to the internal pages.
            if (s.StartsWith("https://", StringComparison.Ordinal))
            {
                Reglages.GoogleAvatar = s;
                Reglages.Enregistrer();
                EnvoyerEtatAuxPagesInternes();
            }
        }
        catch { }
        finally
        {
            vue.Dispose();
            // Clearing the flag in finally lets a later call try again after a failure or timeout.
            avatarEnCours = false;
        }
    }

    // Une seule fois : après, reprendre ses favoris redevient un geste de l'utilisateur.
    private void ProposerImport()
    {
        if (Reglages.ImportPropose) return;
        // The flag is saved before any source is looked up, so the offer is made at most once even
        // when no browser is found.
        Reglages.ImportPropose = true;
        Reglages.Enregistrer();
        Source? premier = Sources().FirstOrDefault();
        if (premier is not null)
            bulle.Montrer($"Tu viens de {premier.Nom.Split(" — ")[0]} ? Reprends tes favoris et connecte ton compte Google.",
                "Voir", () => OuvrirInterne(PageParametres + "#general"));
    }

    internal async void Recevoir(string[] adresses)
    {
        // A minimized window is restored to the saved maximized or normal state before it is
        // activated.
        if (WindowState == FormWindowState.Minimized)
            WindowState = Reglages.Agrandie ? FormWindowState.Maximized : FormWindowState.Normal;
        Activate();
        if (adresses.Length == 0) { NouvelOnglet(); return; }
        // Addresses are opened one after another, each awaited, so the tabs appear in the order
        // they were given.
        foreach (string a in adresses) await Ouvrir(Resoudre(a));
    }

    // — Téléchargements —

    private static string Taille(long n) => n switch
    {
        <= 0 => "",
        < 1_048_576 => Math.Max(1, n / 1024) + " Ko",
        < 1_073_741_824 => (n / 1_048_576.0).ToString("0.0", Fr) + " Mo",
        _ => (n / 1_073_741_824.0).ToString("0.00", Fr) + " Go"
    };

    private static string Extension(string nom)
    {
        // "archive.tar.gz" gives "gz", "clip.mpeg4" is cut to "mpeg", and a name without an
        // extension gives "?".
        string x = Path.GetExtension(nom).TrimStart('.');
        return x is { Length: > 0 } ? (x.Length > 4 ? x[..4] : x) : "?";
    }

    // Un lien discret en pied de volet.
    private static Ligne Lien(string titre, Action faire) => new() { Titre = titre, Lien = true, Faire = faire };

    // Le récapitulatif : les six derniers téléchargements, avec leur barre
    // quand il y en a une.
    private void MenuTelechargements()
    {
        LireTelechargements();
        Volet.Ouvrir(boutonTelechargements, "Téléchargements", () =>
        {
            List<Ligne> lignes = [];
            // The list is reversed before Take(6), so the last six entries show with the last one
            // first.
            List<Telechargement> recents = [.. telechargements.AsEnumerable().Reverse().Take(6)];
            if (recents.Count == 0)
                lignes.Add(new Ligne { Titre = "Aucun téléchargement pour l'instant",
                    Sous = "Ce que tu télécharges apparaît ici.", Glyphe = "\uE896", Actif = false });
            foreach (Telechargement t in recents)
            {
                bool fini = t.Etat == "fini", dispo = fini && File.Exists(t.Chemin);
                string site = SiteDe(t.Url) ?? "";
                string sous = t.Etat switch
                {
                    "encours" => t.Total > 0 ? $"{t.Recu * 100 / t.Total} % · {Taille(t.Recu)} sur {Taille(t.Total)}" : Taille(t.Recu) + " reçus",
                    "pause" => "En pause · " + Taille(t.Recu) + (t.Total > 0 ? " sur " + Taille(t.Total) : ""),
                    "annule" => "Annulé",
                    "interrompu" => "Interrompu",
                    _ => string.Join(" · ", ((string[])
                        [dispo ? Taille(t.Total > 0 ? t.Total : t.Recu) : "Fichier supprimé ou déplacé", t.Groupe, site])
                        .Where(x => x.Length > 0))
                };
                lignes.Add(new Ligne
                {
                    Titre = t.Nom,
                    Sous = sous,
                    Badge = Extension(t.Nom),
                    Actif = fini ? dispo : t.Etat is "encours" or "pause",
                    Progres = t.Etat is "encours" or "pause"
                        ? (t.Total > 0 ? (double)t.Recu / t.Total : double.NaN) : null,
                    Faire = () => { if (fini) OuvrirFichier(t.Chemin); else OuvrirInterne(PageTelechargements); },
                    GlypheAction = dispo ? "\uE838" : null,
                    Action = dispo ? () =>
                    {
                        // explorer.exe with /select opens the folder with the file highlighted.
                        // Errors starting the process are ignored.
                        try { Process.Start("explorer.exe", "/select,\"" + t.Chemin + "\""); } catch { }
                    } : null
                });
            }
            lignes.Add(Trait);
            lignes.Add(Lien("Ouvrir le dossier Téléchargements",
                () => { try { Process.Start(new ProcessStartInfo(DossierTelechargements) { UseShellExecute = true }); } catch { } }));
            lignes.Add(Lien("Afficher plus", () => OuvrirInterne(PageTelechargements)));
            return lignes;
        }, true);
    }

    // Le VPN détaillé.
    private void MenuVpn()
        => Volet.Ouvrir(vpn, "VPN GARVADEX", () =>
        [
            new Ligne
            {
                // Any state other than "actif" or "connexion" is shown as off.
                Titre = vpnEtat switch { "actif" => "Connecté", "connexion" => "Connexion…", _ => "Éteint" },
                Sous = vpnEtat switch { "actif" => "Les sites te voient en Allemagne", "connexion" => "Un instant", _ => "Tu navigues avec ta propre connexion" },
                Glyphe = "\uE774",
                Actif = vpnEtat != "eteint"
            },
            new Ligne
            {
                Titre = "Activer le VPN",
                Glyphe = "\uE7E8",
                Interrupteur = vpnEtat != "eteint",
                Actif = vpnEtat != "connexion",
                Faire = () => BasculerVpn(vpnEtat == "eteint")
            },
            Trait,
            Lien("Afficher plus", () => OuvrirInterne(PageParametres + "#vpn"))
        ], true);

    private static string? SiteDe(string url)
        => !EstInterne(url) && Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && u.Scheme is "http" or "https"
            ? (u.Host.StartsWith("www.") ? u.Host[4..] : u.Host)
            : null;

    // Les publicités sont permises site par site, sous-domaines compris.
    private bool PubsPermises(string url)
    {
        string? h = SiteDe(url);
        // An allowed entry p matches its host exactly or any subdomain: "example.org" allows
        // "news.example.org" but not "badexample.org".
        return h is not null && Reglages.PubsPermises.Any(p => h == p || h.EndsWith("." + p));
    }
}
