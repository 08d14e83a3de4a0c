/*
 * Builds the rows of two menus, one for a tab group and one for the ad blocker, and adds small
 * holder classes that carry the state their event handlers and lookups need. It also switches one
 * tab between having and not having hardware acceleration by replacing its web view. Group rows
 * change `Groupe` values and tab membership, then call `Animer` or `Redessiner` so the tab column
 * catches up. Blocker rows change `Reglages`, save it, refresh the blocker display and reload the
 * page.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

/// <summary>
/// Le navigateur : une fenêtre sans bordure, une colonne d'onglets à gauche,
/// une barre d'adresse en haut, et le site entre les deux.
/// </summary>
internal sealed partial class Navigateur : Form
{
    /// <summary>
    /// Le champ posé sur un groupe pour le renommer : Entrée ou la perte du
    /// focus gardent le nom, Échap l'abandonne.
    /// </summary>
    private sealed class RenommageGroupe
    {
        /// <summary>
        /// Enter and `Quitter` can both reach `Finir` for the same box. Once set, this flag makes
        /// any later call return at once, so the name is applied and the box removed only once.
        /// </summary>
        public bool fini;
        public Groupe gr = null!;
        public TextBox t = null!;
        public Control hote = null!;
        public Navigateur nav = null!;

        internal void Finir(bool garder)
        {
            if (fini)
            {
                return;
            }
            fini = true;
            if (garder)
            {
                // The text is trimmed, so an entry of only spaces leaves the group with an empty
                // name.
                gr.Nom = t.Text.Trim();
            }
            hote.Controls.Remove(t);
            // Disposal is posted with `BeginInvoke` so it runs after the current event has
            // returned, not while the box's own handler is still on the stack.
            nav.BeginInvoke(new Action(t.Dispose));
            nav.Animer();
        }

        internal void Touche(object? a, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press keeps Enter and Escape from reaching the text box as
                // input.
                e.SuppressKeyPress = true;
                Finir(true);
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Finir(false);
            }
        }

        internal void Quitter(object? a, EventArgs b)
        {
            Finir(true);
        }
    }

    /// <summary>Le menu d'un groupe d'onglets.</summary>
    private List<Ligne> LignesGroupe(Groupe gr)
    {
        // `Choisir` indexes into this same array, so swatch index k always maps to the colour that
        // was shown at that position.
        var couleurs = DA.Accents.Select(CouleurAccent).ToArray();
        var g = new List<Ligne>
        {
            new Ligne
            {
                Titre = "Couleur",
                Nuancier = couleurs,
                Choisie = Array.FindIndex(couleurs, c => c.ToArgb() == gr.Couleur.ToArgb()),
                Choisir = k =>
                {
                    gr.Couleur = couleurs[k];
                    Redessiner();
                },
            },
        };
        g.Add(new Ligne { Titre = "Renommer le groupe", Glyphe = "\uE8AC", Faire = () => Renommer(gr) });
        g.Add(new Ligne { Titre = gr.Replie ? "Déplier" : "Replier", Glyphe = gr.Replie ? "\uE70D" : "\uE70E", Faire = () => BasculerGroupe(gr) });
        g.Add(new Ligne { Titre = "Nouvel onglet dans le groupe", Glyphe = "\uE710", Faire = async () =>
        {
            // The group is unfolded first so the new tab shows. It goes just after the group's
            // last tab: if that tab is at index 3, the new one goes at index 4. If no tab matches,
            // `FindLastIndex` returns -1 and the index is 0.
            gr.Replie = false;
            var onglet = await Ouvrir(Accueil, Onglets.FindLastIndex(x => x.Groupe == gr) + 1);
            onglet.Groupe = gr;
            Animer();
        } });
        g.Add(new Ligne { Filet = true });
        g.Add(new Ligne { Titre = "Dégrouper", Glyphe = "\uE8C6", Faire = () =>
        {
            foreach (var onglet in Onglets.Where(x => x.Groupe == gr))
            {
                onglet.Groupe = null;
            }
            Animer();
        } });
        g.Add(new Ligne { Titre = "Fermer le groupe", Glyphe = "\uE711", Faire = () =>
        {
            // The matching tabs are copied to a list first, because the loop body calls `Fermer`
            // on the same tabs it is walking.
            foreach (var onglet in Onglets.Where(x => x.Groupe == gr).ToList())
            {
                Fermer(onglet);
            }
        } });
        return g;
    }

    /// <summary>Le menu du bloqueur, pour le site de cet onglet puis partout.</summary>
    private List<Ligne> LignesBloqueur(Onglet? o)
    {
        // This is null when there is no tab or no view yet. The later calls to `Reload` then do
        // nothing.
        var c = o?.Vue?.CoreWebView2;
        var site = SiteDe(o?.Url ?? "");
        var lignes = new List<Ligne>();
        if (site != null)
        {
            // `permis` is read once, when the menu is built. The switch acts on that reading.
            var permis = PubsPermises(o!.Url);
            lignes.Add(new Ligne
            {
                Titre = site,
                Sous = !Reglages.Bloqueur ? "Le bloqueur est éteint partout" : permis ? "Pubs autorisées sur ce site" : "Pubs bloquées sur ce site",
                Glyphe = "\uE774",
                Interrupteur = !permis && Reglages.Bloqueur,
                Actif = Reglages.Bloqueur,
                Faire = () =>
                {
                    if (permis)
                    {
                        // The removal drops the exact site and any entry that is a parent domain
                        // of it. For site "a.b.org", the entries "a.b.org" and "b.org" both go.
                        // Adding stores only the exact site.
                        Reglages.PubsPermises.RemoveAll(p => site == p || site.EndsWith("." + p));
                    }
                    else
                    {
                        Reglages.PubsPermises.Add(site);
                    }
                    Reglages.Enregistrer();
                    MontrerBloqueur();
                    // The page is reloaded so it loads again under the new rule.
                    c?.Reload();
                },
            });
        }
        else
        {
            lignes.Add(new Ligne { Titre = "Aucun site ouvert", Sous = "Ouvre un site pour régler le bloqueur sur lui.", Glyphe = "\uE774", Actif = false });
        }
        lignes.Add(new Ligne
        {
            Titre = "Partout",
            Sous = "Régies publicitaires et traqueurs",
            Glyphe = "\uE733",
            Interrupteur = Reglages.Bloqueur,
            Faire = () =>
            {
                // This flips the global setting. The per-site row above goes inactive whenever
                // this setting is off.
                Reglages.Bloqueur = !Reglages.Bloqueur;
                Reglages.Enregistrer();
                MontrerBloqueur();
                c?.Reload();
            },
        });
        // The count is formatted with "N0" in the `Fr` culture, which adds group separators and no
        // decimals.
        lignes.Add(new Ligne { Titre = pubsBloquees.ToString("N0", Fr), Sous = "pubs et traqueurs bloqués depuis l'ouverture", Glyphe = "\uE9D2" });
        lignes.Add(Trait);
        lignes.Add(Lien("Afficher plus", () => OuvrirInterne(PageParametres + "#confidentialite")));
        return lignes;
    }

    /// <summary>Le message d'une page qui désigne une rubrique par son id.</summary>
    private sealed class MessageSource
    {
        public JsonObject m = null!;
        public Navigateur nav = null!;

        /// <summary>
        /// If the message has no "id", the cast gives null, and only a source whose `Id` is null
        /// matches.
        /// </summary>
        internal bool EstLaSource(Source x) => x.Id == (string?)m["id"];
    }

    /// <summary>Complète la barre d'adresse et pose le curseur au bout.</summary>
    private sealed class SuiteSaisie
    {
        public string suite = "";
        public Navigateur nav = null!;

        internal void Completer()
        {
            nav.champ.Saisie.Text = suite;
            // The caret is placed after the last character, so the user can keep typing after the
            // completion.
            nav.champ.Saisie.SelectionStart = suite.Length;
        }
    }

    /// <summary>La valeur d'un réglage reçue d'une page.</summary>
    private sealed class ValeurReglage
    {
        public JsonNode? valeur;

        /// <summary>
        /// A missing value counts as false.
        /// </summary>
        internal bool Vraie() => valeur?.GetValue<bool>() ?? false;

        internal bool MemeCle((string nom, string libelle, string adresse) x) => x.nom == (string?)valeur;
    }

    /// <summary>Le message d'une page qui désigne un téléchargement par son id.</summary>
    private sealed class MessageTelechargement
    {
        public JsonObject m = null!;

        /// <summary>
        /// A message without an id is treated as id 0.
        /// </summary>
        internal bool EstLeTelechargement(Telechargement x) => x.Id == ((int?)m["id"] ?? 0);
    }

    /// <summary>Une fenêtre à part qui charge une adresse dans sa propre vue.</summary>
    private sealed class FenetreSurgissante
    {
        public string id = "";
        public Form f = null!;
        public WebView2 v = null!;
        public Navigateur nav = null!;
        public string url = "";

        internal bool MemeId(JsonObject x) => (string?)x["id"] == id;

        internal void Fermer(object? a, EventArgs b)
        {
            f.Close();
        }

        /// <summary>
        /// Any failure while creating the view or navigating closes the popup window, so no error
        /// leaves this async void handler.
        /// </summary>
        internal async void Charger(object? a, EventArgs b)
        {
            try
            {
                // The popup uses the navigator's shared `env`.
                await v.EnsureCoreWebView2Async(nav.env);
                v.CoreWebView2.Navigate(url);
            }
            catch
            {
                f.Close();
            }
        }
    }

    /// <summary>
    /// Passe l'onglet avec ou sans accélération matérielle : sa vue est jetée et
    /// rebâtie, seuls les cookies du site suivent.
    /// </summary>
    private async Task BasculerGpu(Onglet o)
    {
        var c = o.Vue?.CoreWebView2;
        if (c != null && Uri.TryCreate(o.Url, UriKind.Absolute, out var d) && d.Scheme == "https")
        {
            try
            {
                o.CookiesAPorter = await c.CookieManager.GetCookiesAsync(d.GetLeftPart(UriPartial.Authority));
            }
            catch
            {
            }
        }
        o.SansGpu = !o.SansGpu;
        var vue = o.Vue;
        // The view is detached from the tab before it is disposed. `Decharge` then marks the tab
        // as needing a new view.
        o.Vue = null;
        o.ScriptGoogle = null;
        vue?.Dispose();
        o.Decharge = true;
        if (Actif == o)
        {
            // Clearing `Actif` means `Activer` starts from no active tab rather than from `o`
            // itself.
            Actif = null;
            Activer(o);
        }
        bulle.Montrer(o.SansGpu
            ? "Cet onglet tourne sans accélération matérielle (utile pour partager Netflix en stream). Il a son propre moteur : seuls les cookies de ce site ont suivi."
            : "Accélération matérielle rétablie pour cet onglet.", "", null);
    }
}
