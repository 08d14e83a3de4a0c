/*
 * Adds the browser's extras to the main form: a favourites bar, a resizable side panel with
 * service buttons, an audio player panel, request blocking on ad hosts, and the home-page shortcut
 * list kept as JSON in Reglages. InitAjouts builds and stacks the controls. EchelleAjouts and
 * PlacerAjouts size and place them through DA.S scaling. BrancherAjouts hooks each new WebView2.
 * AnimerAjouts moves the panel width one step and says whether another step is needed, and
 * EntretienAjouts handles studio checks, idle panel views and profile sync. Shortcut edits start
 * from a fresh parse in Raccourcis and are written back to Reglages before the star, the internal
 * pages and the profile are refreshed.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

/// <summary>
/// Les ajouts du navigateur : barre des favoris, volet latéral, lecteur audio,
/// bloqueur de pubs et raccourcis de l'accueil.
/// </summary>
sealed partial class Navigateur : Form
{
    /// <summary>
    /// Virtual host mapped to DossierFichiers in BrancherAjouts; EtatAjouts also uses it to build
    /// the background image URL.
    /// </summary>
    private const string HoteFichiers = "fichiers.garvadex";
    private BarreFavoris favoris = null!;
    private Lecteur panneauLecteur = null!;
    /// <summary>
    /// Key of the open side panel, or null when it is closed; AnimerAjouts aims for width 0 when
    /// null, and EntretienAjouts never suspends this panel's view.
    /// </summary>
    private string? panneauOuvert;
    /// <summary>
    /// Current panel width as a float, so the fractional easing steps in AnimerAjouts add up;
    /// dragging the handle also sets it, so the animation starts from the dragged width.
    /// </summary>
    private float panneauLargeur;
    /// <summary>
    /// Exact saved value that InitAjouts clears from Reglages.Raccourcis, so Raccourcis then falls
    /// back to the raccourcis.json file.
    /// </summary>
    private const string AncienneListe = "[{\"type\":\"site\",\"nom\":\"GARVADEX\",\"url\":\"https://magasin.example/\"},{\"type\":\"site\",\"nom\":\"CLOUD\",\"url\":\"https://magasin.example/cloud\"},{\"type\":\"site\",\"nom\":\"Boutique\",\"url\":\"https://magasin.example/boutique\"},{\"type\":\"dossier\",\"nom\":\"Musique\",\"elements\":[{\"type\":\"site\",\"nom\":\"YouTube\",\"url\":\"https://www.youtube.com/\"},{\"type\":\"site\",\"nom\":\"Spotify\",\"url\":\"https://open.spotify.com/\"},{\"type\":\"site\",\"nom\":\"SoundCloud\",\"url\":\"https://soundcloud.com/\"}]},{\"type\":\"site\",\"nom\":\"Outils\",\"url\":\"https://magasin.example/outils\"}]";
    /// <summary>
    /// Pass counter for EntretienAjouts; SurveillerStudio runs only on even values, i.e. every
    /// second pass.
    /// </summary>
    private int tour;
    private string? dawOuvert;
    private int memoireMo;
    private double cpuPct;
    private TimeSpan cpuAvant;
    private DateTime cpuMesure;
    /// <summary>
    /// Number of requests answered with 403 across all views, reported to internal pages as "pubs".
    /// </summary>
    private int pubsBloquees;
    /// <summary>
    /// View that most recently started playing audio; EntretienAjouts clears it once that view is
    /// gone or suspended.
    /// </summary>
    internal SourceAudio? source;
    private string? jetonCompte;
    private DateTime synchroVue;
    /// <summary>
    /// Deadline after which EntretienAjouts sends the profile once; null means no send is pending.
    /// </summary>
    private DateTime? synchroAEnvoyer;
    private string ApiProfil => Reglages.Serveur + "/api/navigateur/profil";
    private Colonne? colonne;
    private Fantome? fantome;
    private bool googleConnecte;
    private bool avatarEnCours;

    /// <summary>
    /// Internal pages are served under this host name and compared against tab URLs elsewhere in
    /// the class.
    /// </summary>
    private const string Hote = "accueil.garvadex";
    private const string Accueil = $"https://{Hote}/index.html";
    private const string PageParametres = $"https://{Hote}/parametres.html";
    private const string PageHistorique = $"https://{Hote}/historique.html";
    private const string PageTelechargements = $"https://{Hote}/telechargements.html";
    private const string HoteVideo = "video.garvadex";

    internal Onglet? Actif;
    private readonly Bandeau bandeau;
    private readonly Bulle bulle;
    private readonly string[] adressesDeDepart;
    private readonly string scriptGoogle;
    private CoreWebView2Environment? env;
    private string? vpnRelais;
    private DateTime vpnAnnonce;
    private DateTime misesAJourVues;
    private string? majPrete;
    private bool extensionsActives;
    private string? relaisMoteur;
    private Keys dernierRaccourci;
    private long dernierRaccourciA;
    private CoreWebView2Environment? envSansGpu;

    /// <summary>
    /// Toggles picture-in-picture. It leaves it if a video is already floating. Otherwise it sorts
    /// videos with loaded metadata (readyState &gt; 0) by on-screen area and prefers the largest
    /// one that is playing. It returns "sorti", "aucune", "entre" or "erreur".
    /// </summary>
    private const string ScriptPip = """
        (async () => {
          if (document.pictureInPictureElement) { await document.exitPictureInPicture(); return "sorti"; }
          const vs = [...document.querySelectorAll("video")].filter(v => v.readyState > 0)
            .sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight);
          if (!vs.length) return "aucune";
          const v = vs.find(v => !v.paused) || vs[0];
          v.disablePictureInPicture = false;
          try { await v.requestPictureInPicture(); return "entre"; } catch { return "erreur"; }
        })()
        """;

    internal bool Prive;
    internal bool Secondaire;
    private bool PleinEcranFenetre;
    private bool pleinEcranPage;
    private bool pleinEcranActif;
    private FormWindowState etatAvantPleinEcran;
    private Rectangle cadreAvantPleinEcran;
    private static bool telechargementsLus;
    private DateTime derniereProgression;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint apres, int x, int y, int l, int ht, uint options);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int indice, uint dpi);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint h);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint h);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Point p);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint h, uint quoi);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out int processus);

    /// <summary>Pose la barre des favoris, le lecteur, le volet latéral et ses boutons.</summary>
    private void InitAjouts()
    {
        Controls.Add(suggestions);
        favoris = new BarreFavoris(this) { Dock = DockStyle.Top };
        panneauLecteur = new Lecteur(this);
        Controls.Add(panneauLecteur);

        // les outils dans la barre
        barre.Controls.Add(lecteur);
        barre.Controls.Add(studio);
        Volet.Ouvert += () => panneauLecteur.Visible = false;
        // The player button toggles: it hides the panel if it is visible, otherwise MontrerLecteur
        // shows it.
        lecteur.Click += (_, _) => { if (panneauLecteur.Visible) panneauLecteur.Visible = false; else MontrerLecteur(); };
        studio.Click += (_, _) => bulle.Montrer(
            $"Mode Studio : {dawOuvert} est ouvert, les onglets cachés s'endorment tout de suite pour lui laisser la machine.", "");

        // adresse : suggestions et étoile
        champ.Etoile.Click += (_, _) => BasculerFavori();
        // Suggestions react only while the field has focus, so setting the address text from code
        // does not open the list.
        champ.Saisie.TextChanged += (_, _) => { if (champ.Saisie.Focused) ProposerSuggestions(); };
        champ.Saisie.KeyDown += (_, e) =>
        {
            // Keys are only taken over while the list is shown; Up and Down move the selection by
            // -1 or +1 and are suppressed so the caret in the field does not move.
            if (!suggestions.Visible) return;
            if (e.KeyCode is Keys.Down or Keys.Up)
            { suggestions.Deplacer(e.KeyCode == Keys.Down ? 1 : -1); e.SuppressKeyPress = e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) suggestions.Visible = false;
        };
        champ.Saisie.LostFocus += (_, _) => suggestions.Visible = false;
        // Picking a suggestion loads it in the active tab's view and gives focus back to the page;
        // with no active view the list is only hidden.
        suggestions.Choisie += url =>
        {
            suggestions.Visible = false;
            var vue = Actif?.Vue?.CoreWebView2;
            if (vue != null) { vue.Navigate(url); Actif.Vue.Focus(); }
        };

        // le volet latéral : sa poignée (tirez sur le bord) et son en-tête
        teteDePanneau.Controls.AddRange([titreDePanneau, ouvrirEnOnglet, fermerPanneau]);
        teteDePanneau.Paint += (_, e) =>
        {
            using var filet = new Pen(DA.Filet);
            e.Graphics.DrawLine(filet, 0, teteDePanneau.Height - 1, teteDePanneau.Width, teteDePanneau.Height - 1);
        };
        panneau.Controls.Add(teteDePanneau);
        // Drag handle docked on the panel's right edge, 6 scaled pixels wide.
        var poignee = new Panel { Dock = DockStyle.Right, Width = DA.S(this, 6), Cursor = Cursors.SizeWE, BackColor = DA.Filet };
        // Holds the X offset where the left button grabbed the handle, or -1 when no drag is in
        // progress, and the panel's width at that press.
        int tirage = -1, largeurAuDepart = 0;
        poignee.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { tirage = e.X; largeurAuDepart = panneau.Width; } };
        poignee.MouseMove += (_, e) =>
        {
            if (tirage < 0 || e.Button != MouseButtons.Left) return;
            // New width is the start width plus the mouse shift. It is clamped between 320 and the
            // client width minus 420 (all scaled), and the upper bound is never below 320. Example
            // at 96 DPI with a 1200 px client: start 460, grabbed at X=3, now X=103 gives 560,
            // within [320, 780].
            int l = Math.Clamp(largeurAuDepart + e.X - tirage,
                DA.S(this, 320), Math.Max(DA.S(this, 320), ClientSize.Width - DA.S(this, 420)));
            panneau.Width = l; panneauLargeur = l;
        };
        poignee.MouseUp += (_, _) =>
        {
            if (tirage < 0) return;
            tirage = -1;
            // Stored in 96-DPI units so it rescales on another screen; 690 px at 144 DPI is saved
            // as 460.
            Reglages.PanneauLargeur = (int)Math.Round(panneau.Width * 96d / DA.Dpi);
            Reglages.Enregistrer();
        };
        panneau.Controls.Add(poignee);
        teteDePanneau.Resize += (_, _) => PlacerAjouts();
        panneau.Paint += (_, e) =>
        {
            using var filet = new Pen(DA.Filet);
            e.Graphics.DrawLine(filet, panneau.Width - 1, 0, panneau.Width - 1, panneau.Height);
        };
        laterale.Paint += (_, e) => // un filet entre les deux, sans changer leur couleur
        {
            using var filet = new Pen(DA.Filet);
            e.Graphics.DrawLine(filet, laterale.Width - 1, 0, laterale.Width - 1, laterale.Height);
        };
        fermerPanneau.Click += (_, _) => BasculerPanneau(null);
        ouvrirEnOnglet.Click += (_, _) =>
        {
            // Uses the panel view's current address, or the panel's default URL from Panneaux when
            // the view has no source. The panel closes in every case.
            if (panneauOuvert != null && vuesDePanneau.TryGetValue(panneauOuvert, out var vue))
            {
                string? url = vue.CoreWebView2?.Source;
                Ouvrir(url ?? Panneaux().First(s => s.cle == panneauOuvert).url);
            }
            BasculerPanneau(null);
        };

        // la barre des services
        foreach (var s in Services)
        {
            // Tag keeps the service key on the button.
            var b = new Bouton(s.glyphe, s.titre) { BackColor = DA.Nuit, Tag = s.cle };
            b.Click += (_, _) => BasculerPanneau(s.cle);
            boutonsDePanneau.Add(b);
            laterale.Controls.Add(b);
        }

        InitOutilsLateraux();

        base.Controls.Add(panneau);
        base.Controls.Add(laterale);
        base.Controls.Add(favoris);
        // WinForms docks controls from the highest child index down. So laterale (5), bandeau,
        // barre, favoris and panneau take their edges first, and contenu (0) fills what is left.
        Controls.SetChildIndex(contenu, 0);
        Controls.SetChildIndex(panneau, 1);
        Controls.SetChildIndex(favoris, 2);
        Controls.SetChildIndex(barre, 3);
        Controls.SetChildIndex(bandeau, 4);
        Controls.SetChildIndex(laterale, 5);

        laterale.Visible = Reglages.BarreLaterale;
        favoris.Visible = Reglages.BarreFavoris;
        // A saved list equal to AncienneListe is dropped and saved, so the shortcut file is used
        // instead.
        if (Reglages.Raccourcis == AncienneListe) { Reglages.Raccourcis = null; Reglages.Enregistrer(); }
        // Records the current profile JSON as the starting point for later comparisons.
        derniereEmpreinte = ProfilSynchro().ToJsonString();
    }

    private void EchelleAjouts()
    {
        // Every size is set through DA.S, and new Font objects are built on each call.
        favoris.Height = DA.S(this, 32);
        favoris.Font = Font;
        favoris.Glyphes = new Font("Segoe Fluent Icons", DA.S(this, 13), GraphicsUnit.Pixel);
        laterale.Width = DA.S(this, 48);
        teteDePanneau.Height = DA.S(this, 38);
        titreDePanneau.Font = new Font("Segoe UI Variable Text", DA.S(this, 13), FontStyle.Bold, GraphicsUnit.Pixel);
        var ic = new Font("Segoe Fluent Icons", DA.S(this, 14), GraphicsUnit.Pixel);
        foreach (var b in boutonsDePanneau.Append(ouvrirEnOnglet).Append(fermerPanneau).Append(boutonOutilsLateraux))
            b.Font = ic;
        champ.Etoile.Font = new Font("Segoe Fluent Icons", DA.S(this, 13), GraphicsUnit.Pixel);
        suggestions.Font = Font;
        panneauLecteur.Font = new Font("Segoe UI Variable Text", DA.S(this, 13), GraphicsUnit.Pixel);
    }

    private void PlacerAjouts()
    {
        int y = DA.S(this, 10);
        // Service buttons are 36-unit squares stacked every 42 units from y=10, with the tools
        // button right after them. For three services: y = 10, 52, 94, then tools at 136.
        foreach (var b in boutonsDePanneau) { b.SetBounds(DA.S(this, 6), y, DA.S(this, 36), DA.S(this, 36)); y += DA.S(this, 42); }
        boutonOutilsLateraux.SetBounds(DA.S(this, 6), y, DA.S(this, 36), DA.S(this, 36));
        // hb centres the 30-unit header buttons vertically. Close sits 40 units from the right
        // edge and open-in-tab 74, and the title keeps the rest minus 92.
        int cote = DA.S(this, 30), hb = (teteDePanneau.Height - cote) / 2;
        fermerPanneau.SetBounds(teteDePanneau.Width - DA.S(this, 40), hb, DA.S(this, 32), cote);
        ouvrirEnOnglet.SetBounds(teteDePanneau.Width - DA.S(this, 74), hb, DA.S(this, 32), cote);
        titreDePanneau.SetBounds(DA.S(this, 14), 0, Math.Max(0, teteDePanneau.Width - DA.S(this, 92)), teteDePanneau.Height);
        // Re-runs MontrerLecteur so a visible player stays anchored to its button after layout
        // changes.
        if (panneauLecteur is { Visible: true }) MontrerLecteur(); // ancré au bouton
    }

    private async Task DemarrerAjouts()
    {
        // Waits three seconds after start before the first sync.
        await Task.Delay(3000);
        await Synchroniser();
    }

    /// <summary>Le blocage de pubs, le site local et le lecteur audio s'accrochent à chaque vue.</summary>
    private void BrancherAjouts(Onglet o, CoreWebView2 c)
    {
        // WebResourceRequested fires only for filtered URLs, so each ad host gets two filters: the
        // host itself and any of its subdomains.
        foreach (string h in Pubs.Value)
        {
            c.AddWebResourceRequestedFilter($"*://{h}/*", CoreWebView2WebResourceContext.All);
            c.AddWebResourceRequestedFilter($"*://*.{h}/*", CoreWebView2WebResourceContext.All);
        }
        c.WebResourceRequested += (_, e) =>
        {
            // The check uses the page's current address for each request, so a site where
            // BloqueurSur is false lets all its requests through. Blocked ones get an empty 403
            // response.
            if (!BloqueurSur(c.Source)) return;
            e.Response = c.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            pubsBloquees++;
        };
        // le site local
        try
        {
            // The folder is created before it is mapped; any exception is swallowed so the view
            // still works without the local host.
            System.IO.Directory.CreateDirectory(DossierFichiers);
            c.SetVirtualHostNameToFolderMapping(HoteFichiers, DossierFichiers,
                CoreWebView2HostResourceAccessKind.DenyCors);
        }
        catch { }
        c.IsDocumentPlayingAudioChanged += (_, _) =>
        {
            // A view that starts playing becomes the source. Its title falls back to the document
            // title, and activating it selects the tab or, for a panel view (o null), opens that
            // panel when no panel is open. When playback stops, only MajLecteur runs.
            if (c.IsDocumentPlayingAudio) source = new SourceAudio(c, () => o?.Titre ?? c.DocumentTitle,
                () => { if (o != null) Activer(o); else { if (panneauOuvert == null) BasculerPanneau(PanneauDe(c)); } });
            MajLecteur();
        };
    }

    private bool AnimerAjouts()
    {
        // Target is 0 when closed, otherwise the saved width scaled, or 460 if none is saved.
        float cible = panneauOuvert == null ? 0 : DA.S(this, Reglages.PanneauLargeur > 0 ? Reglages.PanneauLargeur : 460);
        if (Math.Abs(panneauLargeur - cible) < 0.5f) return false;
        // With animations, each step covers 30% of the gap: from 0 towards 460 it goes 138, 234.6,
        // 302.2, and snaps to the target once within 1. It returns true while the target is not
        // reached.
        panneauLargeur = Reglages.Animations ? panneauLargeur + (cible - panneauLargeur) * 0.3f : cible;
        if (Math.Abs(panneauLargeur - cible) < 1) panneauLargeur = cible;
        panneau.Width = (int)panneauLargeur;
        return panneauLargeur != cible;
    }

    private void EntretienAjouts()
    {
        if (++tour % 2 == 0) SurveillerStudio();

        Limiter();
        // The audio source is dropped once its view is neither a tab view nor a panel view, or is
        // suspended.
        if (source != null &&
            (!Vues().Concat(vuesDePanneau.Values.Select(v => v.CoreWebView2)).Contains(source.Vue) || source.Vue.IsSuspended))
        { source = null; MajLecteur(); }
        // un panneau oublié finirait par garder sa page éveillée
        foreach (var (cle, vue) in vuesDePanneau)
        {
            var v = vue.CoreWebView2;
            // Panel views that are closed, silent and not in picture-in-picture are suspended.
            if (cle != panneauOuvert && v != null && !v.IsDocumentPlayingAudio && !enPip.Contains(v) && !v.IsSuspended)
                Suspendre(v);
        }
        // A pending profile send fires once its time has passed; apart from that, a full sync runs
        // after 10 minutes without one.
        if (synchroAEnvoyer is DateTime a && DateTime.Now > a) { synchroAEnvoyer = null; EnvoyerProfil(); }
        if (DateTime.Now - synchroVue > TimeSpan.FromMinutes(10)) _ = Synchroniser();
    }

    internal void Decharger(Onglet o)
    {
        // A tab without a view returns at once, so a repeat call does nothing.
        var vue = o.Vue;
        if (vue == null) return;
        o.Vue = null; o.ScriptGoogle = null; o.Decharge = true;
        vue.Dispose();
        Redessiner();
    }

    // --------------------------------------------------------------

    private async Task<bool> ChangerAjout(string cle, JsonNode? valeur)
    {
        // Applies a setting sent by an internal page. It returns true for handled keys that end
        // with break. It returns false for unknown keys and for Extensions and Synchro-on, which
        // save and broadcast on their own.
        switch (cle)
        {
            case "ModeStudio": Reglages.ModeStudio = (bool?)valeur == true; MajStudio(); break;
            case "Bloqueur": Reglages.Bloqueur = (bool?)valeur == true; MontrerBloqueur(); break;
            // A null or non-numeric value becomes 0; memory is capped at 65536 and CPU at 100.
            case "PlafondMemoire": Reglages.PlafondMemoire = Math.Clamp((int?)valeur ?? 0, 0, 65536); break;
            case "PlafondCpu": Reglages.PlafondCpu = Math.Clamp((int?)valeur ?? 0, 0, 100); break;
            case "Extensions":
                Reglages.Extensions = extensionsActives = (bool?)valeur == true;
                Reglages.Enregistrer();
                // un nouvel environnement pour charger ou retirer les extensions
                await Relancer(relaisMoteur);
                await MajExtensions();
                EnvoyerEtatAuxPagesInternes();
                return false;
            case "BarreFavoris": Reglages.BarreFavoris = (bool?)valeur == true; favoris.Visible = Reglages.BarreFavoris; break;
            case "OngletsVerticaux": Reglages.OngletsVerticaux = (bool?)valeur == true; AppliquerDisposition(); break;
            case "BarreLaterale":
                Reglages.BarreLaterale = (bool?)valeur == true; laterale.Visible = Reglages.BarreLaterale;
                if ((bool?)valeur != true) BasculerPanneau(null); break;
            case "Fond":
                // Only "nuit", "anime", or "image" with a chosen file are kept. Any other value
                // leaves Fond as it was, but it is still saved and broadcast.
                if ((string?)valeur is "nuit" or "image" or "anime" && ((string?)valeur != "image" || Reglages.FondFichier != null))
                    Reglages.Fond = (string?)valeur;
                Reglages.Enregistrer(); EnvoyerEtatAuxPagesInternes(); break;
            case "Synchro":
                Reglages.Synchro = (bool?)valeur == true;
                // Turning sync on saves first, then syncs at once; turning it off only sets the
                // flag.
                if ((bool?)valeur == true) { Reglages.Enregistrer(); await Synchroniser(); EnvoyerEtatAuxPagesInternes(); return false; }
                break;
            default: return false;
        }
        return true;
    }

    /// <summary>
    /// The ?v= version changes the image URL when the file is replaced under the same name.
    /// </summary>
    private JsonObject EtatAjouts() => new()
    {
        ["pubs"] = pubsBloquees, ["memoire"] = memoireMo, ["cpu"] = Math.Round(cpuPct),
        ["studio"] = StudioActif ? dawOuvert : null,
        ["fond"] = Reglages.Fond == "image" && Reglages.FondFichier != null
            ? $"https://{HoteFichiers}/{Reglages.FondFichier}?v={Reglages.FondVersion}" : null,
        ["synchro"] = synchroEtat,
    };

    internal JsonArray Raccourcis()
    {
        // Order: the saved JSON if it parses to an array, then accueil/raccourcis.json in the app
        // folder, then an empty array. Parse or read errors fall through to the next step. Each
        // call parses anew, so callers may change the result freely.
        try { if (Reglages.Raccourcis != null && JsonNode.Parse(Reglages.Raccourcis) is JsonArray a) return a; }
        catch { }
        try
        { if (JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "accueil", "raccourcis.json"))) is JsonArray a) return a; }
        catch { }
        return [];
    }

    private static string Cle(string url) => url.Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>Tous les raccourcis, ceux des dossiers compris.</summary>
    private static IEnumerable<JsonObject> Sites(JsonArray liste) =>
        liste.OfType<JsonObject>().SelectMany(x => (string?)x["type"] == "dossier"
            ? (x["elements"] as JsonArray ?? []).OfType<JsonObject>() : [x]);

    private void MajEtoile()
    {
        var o = Actif;
        // The star shows only for http or https pages that are not internal.
        bool affichee = o != null && !EstInterne(o.Url) && o.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        bool enfavoris = affichee && Sites(Raccourcis()).Any(s => Cle((string?)s["url"] ?? "") == Cle(o.Url));
        champ.Etoile.Visible = affichee;
        // plein pour signaler que la page est déjà un favori : on voit « ajouté » AVANT de cliquer
        champ.Etoile.Glyphe = enfavoris ? "\uE735" : "\uE734";
        champ.Etoile.Teinte = enfavoris ? DA.BraiseClaire : DA.Cendre;
        champ.Etoile.Aide = enfavoris ? "Retirer de l'accueil" : "Ajouter à l'accueil";
        champ.PerformLayout();
        favoris.Invalidate();
    }

    private void BasculerFavori()
    {
        if (Actif is { } o) BasculerFavori(o.Url, o.Titre);
    }

    private void BasculerFavori(string url, string titre)
    {
        // Removes every matching entry, both at the top level and inside folders; only when
        // nothing matched is the page added.
        var liste = Raccourcis();
        string cle = Cle(url);
        bool retire = false;

        // les éléments d'un dossier ne sont pas au niveau de la liste : ne retirer que ceux-là
        // faisait disparaître le raccourci de la rangée d'accueil sans qu'on sache pourquoi
        for (int i = liste.Count - 1; i >= 0; i--)
        {
            if (liste[i] is not JsonObject o) continue;
            if ((string?)o["type"] == "dossier" && o["elements"] is JsonArray elements)
            {
                for (int j = elements.Count - 1; j >= 0; j--)
                    if (Cle((string?)elements[j]?["url"] ?? "") == cle) { elements.RemoveAt(j); retire = true; }
                // un dossier à un seul raccourci ne vaut rien : on le rend à la liste principale
                if (elements.Count == 1) { var seul = elements[0]; elements.RemoveAt(0); liste[i] = seul; continue; }
                if (elements.Count == 0) liste.RemoveAt(i);
            }
            else if (Cle((string?)o["url"] ?? "") == cle) { liste.RemoveAt(i); retire = true; }
        }

        if (!retire)
        {
            string t = titre.Trim();
            if (t.Length == 0 || t.Length > 28)
                t = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : url;
            liste.Add(new JsonObject { ["type"] = "site", ["nom"] = t, ["url"] = url });
        }
        // The edited list is saved, then the star, the internal pages and the profile sync are
        // told about the change.
        Reglages.Raccourcis = liste.ToJsonString();
        Reglages.Enregistrer();
        MajEtoile();
        EnvoyerEtatAuxPagesInternes();
        ProfilChange();
        bulle.Montrer(retire ? "Retiré de ton accueil." : "Ajouté à ton accueil.", "");
    }
}
