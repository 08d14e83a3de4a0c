/*
 * Handles browser extensions, bookmark menus, tab groups and split view for the main browser
 * window. Extensions come from a Web Store link, which is downloaded and unpacked to a temporary
 * folder, or are copied from other Chromium browsers' profile folders. Either way they are handed
 * to Installer. Web messages are routed through CommandeExtension, which always refreshes the
 * extension list and sends the state back to the page. Group and split operations reorder the
 * shared Onglets list, keep a split pair next to each other in the same group, and finish with
 * PlacerVues and/or Animer so the views and the tab strip follow the new order.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

internal sealed partial class Navigateur : Form
{
    private async Task<string> DepuisLeStore(string lien)
    {
        // The id is the first run of exactly 32 letters from a to p that has no such letter on
        // either side, so a longer run of those letters is not taken. A null link is treated as
        // empty, which returns the help message before anything is downloaded.
        var id = Regex.Match(lien ?? "", "(?<![a-p])([a-p]{32})(?![a-p])").Groups[1].Value;
        if (id.Length == 0)
            return "Colle le lien d'une extension du Chrome Web Store (chromewebstore.google.com/detail/…).";
        // The temporary folder is named after the id, so two downloads of the same extension would
        // share it.
        var provisoire = Path.Combine(Path.GetTempPath(), "garvadex-ext-" + id);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            var url = "https://clients2.google.com/service/update2/crx?response=redirect"
                + "&prodversion=131.0&acceptformat=crx2,crx3&x=id%3D" + id + "%26uc";
            var paquet = await http.GetByteArrayAsync(url);
            // The package must be at least 16 bytes long and start with a fixed four-byte
            // signature; anything else, such as an HTML page, is rejected before any offset is
            // read.
            if (paquet.Length < 16 || paquet[0] != 67 || paquet[1] != 114 || paquet[2] != 50 || paquet[3] != 52)
                return "Cette extension n'a pas pu être téléchargée.";
            // The zip data starts after the package header. When the integer at offset 4 is 3, the
            // header is 12 bytes plus the length stored at offset 8. Otherwise it is 16 bytes plus
            // the two lengths at offsets 8 and 12. For example, lengths 550 and 256 give
            // 16+550+256 = 822.
            var entete = BitConverter.ToInt32(paquet, 4) == 3
                ? 12 + BitConverter.ToInt32(paquet, 8)
                : 16 + BitConverter.ToInt32(paquet, 8) + BitConverter.ToInt32(paquet, 12);
            // Leftovers from an earlier attempt are removed, because ExtractToDirectory would fail
            // on files that already exist.
            if (Directory.Exists(provisoire)) Directory.Delete(provisoire, recursive: true);
            using (var archive = new ZipArchive(new MemoryStream(paquet, entete, paquet.Length - entete)))
                archive.ExtractToDirectory(provisoire);
            // Installation reads from the temporary folder, so it must finish before the finally
            // block deletes that folder.
            var nom = await Installer(provisoire, id);
            return nom == null
                ? "Le navigateur n'a pas pu charger cette extension."
                : "Extension ajoutée : " + nom + ".";
        }
        catch
        {
            // Network, timeout, bad-offset and extraction errors all end here with the same
            // message.
            return "Cette extension n'a pas pu être téléchargée.";
        }
        finally
        {
            // Cleanup runs after both success and failure; errors while deleting are ignored.
            try { Directory.Delete(provisoire, recursive: true); } catch { }
        }
    }

    // Les extensions déjà installées dans les navigateurs de la machine, une
    // par nom (la plus récente de chaque) : Chrome, Brave ou n'importe quel
    // Chromium.
    private static List<(string id, string nom, string dossier)> ExtensionsAilleurs()
    {
        var vues = new HashSet<string>();
        var installees = new List<(string id, string nom, string dossier)>();
        // Duplicates are detected by the extension folder name (the id), so when the same id
        // exists in several browsers, the browser that Sources() returns first wins.
        foreach (var navigateur in Sources())
        {
            var racine = Path.Combine(
                Path.GetDirectoryName(navigateur.Fichier)!, "Extensions");
            if (!Directory.Exists(racine)) continue;
            foreach (var dossierId in Directory.GetDirectories(racine))
            {
                var id = Path.GetFileName(dossierId);
                // Sorting is by folder name, descending, with each number in it compared as a number.
                // The first folder that holds a manifest.json is kept.
                var versions = Directory.GetDirectories(dossierId)
                    .OrderByDescending(d => Regex.Replace(d, @"\d+", n => n.Value.PadLeft(10, '0')));
                // Le répertoire « _metadata » (qualité, indexation Chrome) n'est
                // pas une version : le plus récent, c'est le dernier numéroté.
                var dossier = versions.FirstOrDefault(d =>
                    File.Exists(Path.Combine(d, "manifest.json")));
                // The id is recorded only once a version with a manifest is found, so a folder
                // without any usable version does not block the same id in a later browser.
                if (dossier == null || !vues.Add(id)) continue;
                installees.Add((id, NomExtension(dossier), dossier));
            }
        }
        return installees;
    }

    private async Task<string> ReprendreExtensions()
    {
        // Installed extensions are matched by name only, so one that has the same name but a
        // different id is skipped.
        var dejaLa = (await ListeExtensions()).Select(e => e.Name).ToHashSet();
        var ajoutees = 0;
        foreach (var (id, nom, dossier) in ExtensionsAilleurs())
        {
            // Déjà chez nous sous le même nom ? On ne duplique pas, quel que
            // soit l'identifiant de leur version.
            if (dejaLa.Contains(nom)) continue;
            // Only installations that return a name are counted.
            if (await Installer(dossier, id) != null) ajoutees++;
        }
        // The count drives the plural endings: 1 gives "1 extension reprise.", 3 gives "3
        // extensions reprises."
        return ajoutees == 0
            ? "Aucune nouvelle extension à reprendre."
            : $"{ajoutees} extension{(ajoutees > 1 ? "s" : "")} reprise{(ajoutees > 1 ? "s" : "")}.";
    }

    private async Task CommandeExtension(CoreWebView2 source, JsonObject m)
    {
        var message = "";
        // Unknown message types fall through without acting, but the list is still refreshed and
        // the state is still sent back.
        switch ((string)m["type"]!)
        {
            case "extStore":
                message = await DepuisLeStore((string)m["lien"] ?? "");
                break;
            case "extReprendre":
                message = await ReprendreExtensions();
                break;
            case "extActiver":
                // If the id is not found, nothing happens; a missing "active" value disables the
                // extension.
                if ((await ListeExtensions()).FirstOrDefault(e => e.Id == (string)m["id"]!) is { } la)
                    await la.EnableAsync(m["active"]?.GetValue<bool>() ?? false);
                break;
            case "extRetirer":
                if ((await ListeExtensions()).FirstOrDefault(e => e.Id == (string)m["id"]!) is { } l)
                    await l.RemoveAsync();
                break;
        }
        // The refresh runs after every command so that Etat() reflects any installation, toggle or
        // removal.
        await MajExtensions();
        if (message.Length > 0)
            bulle.Montrer(message);
        Envoyer(source, Etat());
    }

    private async void MenuExtensions()
    {
        // The extension list is refreshed before it is read, so the panel built below uses the
        // current state.
        await MajExtensions();
        var liste = await ListeExtensions();
        Volet.Ouvrir(boutonExtensions, "Extensions", () =>
        {
            var lignes = new List<Ligne>();
            if (liste.Count == 0)
                lignes.Add(new Ligne
                {
                    Titre = "Aucune extension pour l'instant",
                    Sous = "Ajoute-en depuis le Chrome Web Store.",
                    Glyphe = "\uEA86", Actif = false,
                });
            // Chaque extension s'ouvre d'un clic.
            foreach (var ext in liste)
                lignes.Add(new Ligne
                {
                    Titre = ext.Name,
                    Sous = ext.IsEnabled ? "Active · cliquer pour l'ouvrir" : "Désactivée",
                    Glyphe = "\uEA86", Actif = ext.IsEnabled,
                    Faire = () => OuvrirExtension(ext.Id),
                });
            // A separator always divides the extension rows from the two links, even when the list
            // is empty.
            lignes.Add(new Ligne() { Filet = true });
            lignes.Add(new Ligne
            {
                Titre = "Chrome Web Store", Lien = true,
                Faire = () => Ouvrir("https://chromewebstore.google.com/",
                    Actif == null ? -1 : Onglets.IndexOf(Actif) + 1),
            });
            lignes.Add(new Ligne
            {
                Titre = "Afficher plus", Lien = true,
                Faire = () => OuvrirInterne(PageParametres + "#extensions"),
            });
            return lignes;
        }, false);
    }

    // Une extension se lit comme un site : sa fenêtre (page d'action) dans un
    // volet, d'un clic.
    private void OuvrirExtension(string id)
    {
        // The manifest is found by comparing each folder's extension name with the name stored for
        // this id, not by folder id.
        string page = null;
        var nom = (string)extensions.OfType<JsonObject>()
            .FirstOrDefault(x => (string)x["id"] == id)?["nom"];
        foreach (var dossier in Directory.Exists(DossierExtensions)
            ? Directory.GetDirectories(DossierExtensions) : [])
        {
            try
            {
                // A missing or unreadable manifest throws and is skipped by the empty catch, so
                // the search moves on to the next folder.
                var m = JsonNode.Parse(File.ReadAllText(Path.Combine(dossier, "manifest.json")));
                if (NomExtension(dossier) != nom) continue;
                // Tout ce qui s'ouvre depuis la barre d'outils : sa fenêtre
                // d'action ; sans fenêtre d'action, les réglages.
                var action = m!["action"] ?? m!["browser_action"];
                // The action popup is preferred over options_page, which is preferred over
                // options_ui.page; the first one that is present wins.
                page = (string)action?["default_popup"]
                    ?? (string)m!["options_page"]
                    ?? (string)m!["options_ui"]?["page"];
            }
            catch { }
            if (page != null) break;
        }
        if (page == null)
        {
            bulle.Montrer("Cette extension n'a pas de fenêtre : elle agit directement sur les pages.");
            return;
        }
        // A leading slash is removed so that the page path joins the id with exactly one slash.
        var url = "chrome-extension://" + id + "/" + page.TrimStart('/');
        // Volet : s'éteint quand on clique ailleurs
        var v = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Size = new(DA.S(this, 400), DA.S(this, 560)),
            BackColor = DA.Nuit, Text = "Extension", Owner = this,
        };
        // The panel is aligned to the bottom-right corner of the extensions button, so its right
        // edge lines up with the button's right edge, 4 scaled pixels below it.
        var sous = boutonExtensions.PointToScreen(new(boutonExtensions.Width, boutonExtensions.Height));
        v.Location = new(sous.X - v.Width, sous.Y + DA.S(this, 4));
        var vue = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = DA.Nuit };
        v.Controls.Add(vue);
        // Closing on Deactivate makes the panel disappear as soon as focus moves to another
        // window.
        v.Deactivate += (_, _) => v.Close();
        v.Shown += async (_, _) =>
        {
            // The WebView is initialised only after the form is shown, using the shared
            // environment; any failure closes the panel instead of leaving it empty.
            try { await vue.EnsureCoreWebView2Async(env); vue.CoreWebView2.Navigate(url); }
            catch { v.Close(); }
        };
        v.Show(this);
    }

    // La fenêtre Garvadex en dessous du curseur, ou 0 si il n'y en a pas : on
    // ignore les info-bulles et menus de notre propre processus.
    private static int FenetreGarvadexSous(System.Drawing.Point ecran)
    {
        // Takes the top-level window under the point, so a child control maps to its main window.
        var h = GetAncestor(WindowFromPoint(ecran), 2); // GA_ROOT
        GetWindowThreadProcessId(h, out var pid);
        // A process id of 0, or our own process id, both count as "none", so dragging over this
        // same window never targets it.
        if (pid == 0 || pid == Environment.ProcessId) return 0;
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // Only a process with the same name as ours counts as another Garvadex window; the id
            // is returned so the drop can target it.
            return p.ProcessName == System.Diagnostics.Process.GetCurrentProcess().ProcessName ? pid : 0;
        }
        catch { return 0; }
    }

    internal async void MontrerFantome(Onglet o, System.Drawing.Point? ecran)
    {
        // A null point means the drag has ended, so the ghost is hidden.
        if (ecran is not { } p) { fantome?.Cacher(); return; }
        fantome ??= new() { Font = Font };
        // Checked in this order: private browsing first, then another window under the cursor,
        // then a single tab, and a new window otherwise.
        fantome.Consigne = Prive ? "Pas de fenêtre détachée en navigation privée"
            : FenetreGarvadexSous(p) != 0 ? "Lâcher pour l'ajouter à cette fenêtre"
            : Onglets.Count < 2 ? "Seul onglet de la fenêtre"
            : "Lâcher pour l'ouvrir dans une nouvelle fenêtre";
        fantome.Placer(p);
        // The position and hint are updated on every move, but the title and preview are captured
        // only when the dragged tab changes.
        if (ReferenceEquals(fantome.Onglet, o)) return;
        fantome.Onglet = o;
        fantome.Titre = o.Titre.Length > 0 ? o.Titre : o.Url;
        fantome.Apercu?.Dispose(); fantome.Apercu = null;
        var c = o.Vue?.CoreWebView2;
        if (c == null) return;
        try
        {
            using var flux = new MemoryStream();
            await c.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, flux);
            flux.Position = 0;
            using var img = System.Drawing.Image.FromStream(flux);
            // Another drag may have replaced the tab during the await; if so, the stale capture is
            // dropped.
            if (!ReferenceEquals(fantome?.Onglet, o)) return;
            // The preview is 300 scaled pixels wide with its height kept in proportion: at 100%
            // scaling, a 1200×800 capture gives 300×200. Math.Max stops a zero width or height.
            fantome.Apercu = new(img, new System.Drawing.Size(DA.S(this, 300),
                Math.Max(1, DA.S(this, 300) * img.Height / Math.Max(1, img.Width))));
            fantome.Invalidate();
        }
        catch { }
    }
    internal void OuvrirFavori(string url, bool nouvelOnglet)
    {
        // Navigates in place unless a new tab is requested or there is no active view; otherwise
        // the new tab opens right after the active one.
        if (!nouvelOnglet && Actif?.Vue?.CoreWebView2 is { } actuel)
        { actuel.Navigate(url); Actif.Vue.Focus(); return; }
        _ = Ouvrir(url, Actif == null ? -1 : Onglets.IndexOf(Actif) + 1);
    }
    internal void MenuFavoris(List<JsonObject> liste, System.Drawing.Point ecran)
    {
        void Remplir(ToolStripItemCollection items, IEnumerable<JsonObject> elements)
        {
            foreach (var el in elements)
            {
                var nom = (string)el["nom"] ?? "";
                // Folders become submenus filled recursively; a missing "elements" list gives an
                // empty submenu.
                if ((string)el["type"] == "dossier")
                {
                    var d = new ToolStripMenuItem(nom);
                    Remplir(d.DropDownItems, ((el["elements"] as JsonArray)
                    ?? []).OfType<JsonObject>());
                    items.Add(d);
                }
                else
                {
                    var url = (string)el["url"] ?? "";
                    var element = Element(nom.Length > 0 ? nom : url, () =>
                        OuvrirFavori(url,
                            System.Windows.Forms.Control.ModifierKeys.HasFlag(Keys.Control)), true);
                    element.ToolTipText = url;
                    items.Add(element);
                }
            }
        }
        var m = NouveauMenu();
        Remplir(m.Items, liste);
        m.Show(ecran);
    }
    internal void MenuFavori(JsonObject el, System.Drawing.Point ecran)
    {
        var m = NouveauMenu();
        var url = (string)el["url"] ?? "";
        if ((string)el["type"] == "dossier")
            m.Items.Add(Element("Tout ouvrir dans de nouveaux onglets", () =>
            {
                foreach (var f in ((el["elements"] as JsonArray) ?? [])
                    .OfType<JsonObject>())
                    Ouvrir((string)f["url"] ?? Accueil, -1);
            }));
        else
        {
            m.Items.Add(Element("Ouvrir dans un nouvel onglet", () => OuvrirFavori(url, true)));
            m.Items.Add(Element("Retirer des favoris", () => BasculerFavori(url, "")));
        }
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(Element("Modifier sur l'accueil", () => OuvrirInterne(Accueil)));
        m.Show(ecran);
    }
    /// <summary>
    /// A tab is displayed when it is the active tab or the active tab's split partner.
    /// </summary>
    internal bool EstAffiche(Onglet o) => ReferenceEquals(o, Actif) || ReferenceEquals(o, Actif?.Partenaire);
    /// <summary>
    /// Groups are listed in tab order, each only once, and only while at least one tab uses them.
    /// </summary>
    private IEnumerable<Groupe> Groupes => Onglets.Select(o => o.Groupe).OfType<Groupe>().Distinct();
    private System.Drawing.Color CouleurLibre()
    {
        var lesCouleurs = DA.Accents.Select(a => System.Drawing.ColorTranslator.FromHtml(a.hex)).ToList();
        // Returns the first accent colour not used by any group, compared by ARGB value; when
        // every accent is taken, it reuses the first one.
        return lesCouleurs.FirstOrDefault(c => !Groupes.Any(g => g.Couleur.ToArgb() == c.ToArgb()), lesCouleurs[0]);
    }
    private void Ranger(Onglet o, Groupe gr)
    {
        if (ReferenceEquals(o.Groupe, gr)) return;
        var rang = Onglets.IndexOf(o);
        Onglets.RemoveAt(rang);
        // When the tab joins a group, it goes right after that group's last tab. When it is
        // removed from a group, it goes after its old group's last tab, so it leaves the group
        // block. If no such tab is left, it returns to its old position.
        var apres = Onglets.FindLastIndex(x => ReferenceEquals(x.Groupe, gr ?? o.Groupe));
        Onglets.Insert(apres >= 0 ? apres + 1 : rang, o);
        o.Groupe = gr;
    }
    private void MettreDansGroupe(Onglet o, Groupe gr)
    {
        var frere = o.Partenaire;
        Ranger(o, gr);
        if (frere != null && !ReferenceEquals(frere.Groupe, gr))
        { Onglets.Remove(frere); Onglets.Insert(Onglets.IndexOf(o) + 1, frere); frere.Groupe = gr; }
        Animer();
    }
    private void NouveauGroupe(Onglet o)
    {
        var gr = new Groupe { Couleur = CouleurLibre() };
        // The tab leaves its current group before joining the new one, so it is moved out of the
        // old group's block first.
        if (o.Groupe != null) Ranger(o, null);
        MettreDansGroupe(o, gr);
        Renommer(gr);
    }
    internal void BasculerGroupe(Groupe gr)
    {
        if (gr.Replie)
            gr.Replie = !gr.Replie;
        else if (Actif?.Groupe == gr)
        {
            var i = Onglets.IndexOf(Actif);
            // Looks for the first tab outside the group from the active tab onward; failing that,
            // the last such tab before it. If none is found, a new tab is opened.
            var sortie = Onglets.Skip(i).FirstOrDefault(x => !ReferenceEquals(x.Groupe, gr))
                ?? Onglets.Take(i).LastOrDefault(x => !ReferenceEquals(x.Groupe, gr));
            gr.Replie = true;   // avant d'activer : la vue se range toute seule
            if (sortie != null) Activer(sortie);
            else NouvelOnglet();
        }
        else gr.Replie = !gr.Replie;
        Animer();
    }
    private async void Renommer(Groupe gr)
    {
        // On attend la fermeture du menu d'où c'est appelé : sinon la zone
        // d'édition s'y pose, reçoit la touche d'échappement et annule tout.
        await Task.Delay(Reglages.Animations ? 280 : 0);
        var hote = Verticale ? (Control)colonne : bandeau;
        var le = Verticale ? colonne.Entete(gr) : bandeau.Pastille(gr);
        var t = new TextBox
        {
            Text = gr.Nom, BorderStyle = BorderStyle.FixedSingle,
            BackColor = DA.Fond, ForeColor = DA.Brume, Font = bandeau.Font,
            MaxLength = 40,
            AccessibleName = "Nom du groupe",
        };
        t.SetBounds(le.X, le.Y, Math.Max(le.Width, DA.S(this, 160)), le.Height);
        var fini = false;
        t.KeyDown += (_, e) =>
        {
            // Escape puts the old name back before focus leaves, so the LostFocus handler saves
            // the same name again.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; fini = true; t.Parent?.Focus(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; fini = true; t.Text = gr.Nom; t.Parent?.Focus(); }
        };
        t.LostFocus += (_, _) =>
        {
            if (!fini) fini = true;
            // Empty or whitespace-only text keeps the previous name; any other text is trimmed and
            // saved.
            if (!string.IsNullOrWhiteSpace(t.Text)) gr.Nom = t.Text.Trim();
            hote.Controls.Remove(t); t.Dispose();
            Animer();
        };
        // The box is placed over the group's label with a minimum width of 160 scaled pixels and
        // takes focus with all its text selected.
        hote.Controls.Add(t); t.BringToFront(); t.Focus(); t.SelectAll();
    }
    // Place l'élément à la position droppée et l'attache au groupe qui y est.
    internal void Deplacer(Onglet o, int rang) =>
        Deplacer(o, rang, null, false);

    internal void Deplacer(Onglet o, int rang, Groupe? cible, bool impose)
    {
        // On déplace toujours l'onglet et son jumeau s'il y en a un, dans l'ordre où ils étaient.
        var paire = Onglets.Where(x => ReferenceEquals(x, o) || ReferenceEquals(x, o.Partenaire)).ToList();
        var restants = Onglets.Except(paire).ToList();
        // The position is counted among the remaining tabs, not the full list.
        rang = Math.Clamp(rang, 0, restants.Count);
        if (impose && cible != null)
        {
            // With a forced target group, the position is kept between that group's first tab and
            // one past its last tab.
            var debut = restants.FindIndex(x => ReferenceEquals(x.Groupe, cible));
            if (debut >= 0)
                rang = Math.Clamp(rang, debut,
                    restants.FindLastIndex(x => ReferenceEquals(x.Groupe, cible)) + 1);
        }
        if (impose && rang > 0 && rang < restants.Count)
        {
            var dessus = restants[rang - 1].Groupe;
            // Dropping between two tabs of a collapsed group that is not the target moves the drop
            // just past that group, because its tabs are hidden.
            if (dessus is { Replie: true }
                && ReferenceEquals(restants[rang].Groupe, dessus)
                && !ReferenceEquals(cible, dessus))
                rang = restants.FindLastIndex(x => ReferenceEquals(x.Groupe, dessus)) + 1;
        }
        var ongletDessus = rang > 0 ? restants[rang - 1] : null;
        var dessous = rang < restants.Count ? restants[rang] : null;
        // A position counts as inside a group only when the tabs on both sides belong to it. For
        // example, with A(g) B(g) C, position 1 is inside g, but position 2 is not.
        var dans = ongletDessus?.Groupe != null && ReferenceEquals(ongletDessus.Groupe, dessous?.Groupe)
            ? ongletDessus.Groupe : null;
        // Without a forced target, the pair keeps its own group if it stays next to a tab of that
        // group; otherwise it is ungrouped.
        var gr = impose
            ? (cible ?? dans)
            : (dans ?? (o.Groupe != null
                && (ReferenceEquals(ongletDessus?.Groupe, o.Groupe) || ReferenceEquals(dessous?.Groupe, o.Groupe))
                ? o.Groupe : null));
        restants.InsertRange(rang, paire);
        // Nothing is rebuilt when both the order and the group are unchanged.
        if (restants.SequenceEqual(Onglets)
            && paire.All(x => ReferenceEquals(x.Groupe, gr))) return;   // aucun changement, rien à reconstruire
        Onglets.Clear(); Onglets.AddRange(restants);
        foreach (var x in paire) x.Groupe = gr;
        PlacerVues();
        Animer();
    }
    private async void Diviser(Onglet o, Onglet autre)
    {
        // Any existing split on either tab is ended first, so each tab has at most one partner.
        if (o.Partenaire != null) QuitterDivision(o);
        if (autre.Partenaire != null) QuitterDivision(autre);
        o.Partenaire = autre; autre.Partenaire = o;
        // The second tab is moved right after the first and joins its group.
        Onglets.Remove(autre); Onglets.Insert(Onglets.IndexOf(o) + 1, autre);
        autre.Groupe = o.Groupe;
        if (ReferenceEquals(Actif, o) || ReferenceEquals(Actif, autre))
        { await Montrer(Actif.Partenaire); PlacerVues(); }
        else Activer(o);
        Animer();
    }
    private async void DiviserAvecNouvelOnglet(Onglet o)
    {
        // The new tab opens on the home page, right after the tab being split.
        var n = await Ouvrir(Accueil, Onglets.IndexOf(o) + 1);
        Diviser(o, n);
    }
    private void QuitterDivision(Onglet o)
    {
        var p = o.Partenaire;
        if (p == null) return;
        o.Partenaire = null; p.Partenaire = null;
        // Only the tab that is no longer displayed is hidden; the active tab stays visible.
        if (ReferenceEquals(Actif, o)) Cacher(p); else if (ReferenceEquals(Actif, p)) Cacher(o);
        PlacerVues();
        Animer();
    }
    private void PlacerVues()
    {
        var actif = Actif;
        if (actif == null) return;
        var aire = contenu.ClientRectangle;
        // In vertical layout, the area is inset by 8 scaled pixels at the top and bottom and 8 on
        // the right.
        if (Verticale) aire = new(0, DA.S(this, 8), aire.Width - DA.S(this, 8), aire.Height - DA.S(this, 16));
        var part = actif.Partenaire;
        if (part == null)
        {
            actif.Vue?.SetBounds(aire.X, aire.Y, aire.Width, aire.Height);
            Arrondir(actif.Vue);
            contenu.Invalidate();
            return;
        }
        // The tab that comes first in the tab order takes the left half.
        var (lg, dr) = Onglets.IndexOf(actif) < Onglets.IndexOf(part) ? (actif, part) : (part, actif);
        var marge = DA.S(this, 6);
        // Three margins are subtracted and the rest is split in two, with the right side taking
        // any odd pixel. At width 1001 with margin 6: left is 491 wide at x=6, right is 492 wide
        // at x=503.
        var moitie = (aire.Width - 3 * marge) / 2;
        lg.Vue?.SetBounds(aire.X + marge, aire.Y + marge, moitie, aire.Height - 2 * marge);
        dr.Vue?.SetBounds(aire.X + 2 * marge + moitie, aire.Y + marge, aire.Width - 3 * marge - moitie, aire.Height - 2 * marge);
        Arrondir(lg.Vue);
        Arrondir(dr.Vue);
        contenu.Invalidate();
    }
}
