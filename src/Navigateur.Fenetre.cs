/*
 * Builds the main browser window: a top bar of icon buttons and an address field, a content area
 * for tabs and side panels, and a custom frame drawn over the standard title bar. The constructor
 * creates the controls, wires their events and restores the saved window position. OnLoad then
 * creates the shared WebView2 engine before any tab exists, and only after that opens tabs from
 * start addresses, the saved session or the home page. Ouvrir inserts a tab, builds its view
 * through Creer and activates it. OnFormClosing writes the session, the window bounds and the
 * settings back through Reglages.
 */
namespace Garvadex;

using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed partial class Navigateur : Form
{
    /// <summary>
    /// Ordered list of tabs. Ouvrir inserts into it, the session restore appends unloaded tabs to
    /// it, and the saved active index refers to it after internal pages are filtered out.
    /// </summary>
    internal readonly List<Onglet> Onglets = [];
    /// <summary>
    /// Settings are read once when the window is built, and written back only in OnFormClosing.
    /// </summary>
    internal readonly Parametres Reglages = Parametres.Lire();

    // --- Les panneaux latéraux, qui s'ouvrent à côté des onglets ---
    readonly Panel contenu = new() { Dock = DockStyle.Fill, BackColor = DA.Nuit };   // zone des onglets + panneau
    readonly Panel barre = new() { Dock = DockStyle.Top, BackColor = DA.Fond };
    readonly Panel laterale = new() { Dock = DockStyle.Right, BackColor = DA.Nuit };
    /// <summary>
    /// The side panel starts with a width of zero, so it takes no space until a panel is opened.
    /// </summary>
    readonly Panel panneau = new() { Dock = DockStyle.Right, BackColor = DA.Fond, Width = 0 };
    readonly Panel teteDePanneau = new() { Dock = DockStyle.Top, BackColor = DA.Fond };
    readonly Label titreDePanneau = new() { ForeColor = DA.Brume, BackColor = DA.Fond, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    readonly Bouton ouvrirEnOnglet = new("\uE8A7", "Ouvrir dans un onglet");
    readonly Bouton fermerPanneau = new("\uE8BB", "Fermer le panneau");
    readonly Dictionary<string, WebView2> vuesDePanneau = [];
    readonly List<Bouton> boutonsDePanneau = [];
    string derniereEmpreinte = "";
    string synchroEtat = "";

    readonly Bouton retour = new("\uE72B", "Page précédente (Alt+Gauche)");
    readonly Bouton avance = new("\uE72A", "Page suivante (Alt+Droite)");
    readonly Bouton recharger = new("\uE72C", "Actualiser (F5)");
    readonly Champ champ = new();
    readonly Suggestions suggestions = new();
    readonly Bouton vpn = new("\uEA18", "VPN GARVADEX : éteint");
    readonly Bouton historique = new("\uE81C", "Historique (Ctrl+H)");
    readonly Bouton boutonTelechargements = new("\uE896", "Téléchargements (Ctrl+J)");
    readonly Bouton reglages = new("\uE713", "Paramètres");
    readonly Label memoire = new() { ForeColor = DA.Cendre, BackColor = DA.Fond, TextAlign = ContentAlignment.MiddleRight, AccessibleName = "Mémoire utilisée" };
    /// <summary>
    /// Every five seconds this timer runs Entretien. It is started in OnLoad only once the engine
    /// exists.
    /// </summary>
    readonly System.Windows.Forms.Timer minuteur = new() { Interval = 5000 };
    /// <summary>
    /// A 15 ms animation tick. It stops itself when nothing is moving, and Animer restarts it.
    /// </summary>
    readonly System.Windows.Forms.Timer animation = new() { Interval = 15 };

    string vpnEtat = "eteint";
    JsonArray extensions = [];
    readonly Bouton boutonExtensions = new("\uEA86", "Extensions");
    readonly Bouton boutonBloqueur = new("\uE733", "Bloqueur de pubs");
    readonly Bouton boutonOutils = new("\uE90F", "Outils GARVADEX");
    readonly Bouton boutonOutilsLateraux = new("\uE90F", "Outils GARVADEX : choisir ceux de la barre latérale") { BackColor = DA.Nuit };
    readonly Bouton boutonPip = new("\uEE49", "Image dans l'image (Alt+P)");
    readonly HashSet<CoreWebView2> enPip = [];
    /// <summary>
    /// Closed tabs, kept with their URL, title and group. The most recently closed one is on top.
    /// </summary>
    readonly Stack<(string Url, string Titre, int Groupe)> fermes = new();
    readonly Bouton lecteur = new("\uE8D6", "Ce qui joue") { Visible = false };
    readonly Bouton studio = new("\uE7F6", "Mode Studio") { Visible = false, Temoin = true };

    /// <summary>
    /// The blocker applies to a URL only when it is switched on globally and the URL's site is not
    /// in the allowed list.
    /// </summary>
    bool BloqueurSur(string url) => Reglages.Bloqueur && !PubsPermises(url);

    void MontrerBloqueur()
    {
        var url = Actif?.Url ?? "";
        // The indicator lights only when the blocker applies and SiteDe finds a site. For example,
        // an empty URL from a missing tab leaves it off.
        boutonBloqueur.Temoin = BloqueurSur(url) && SiteDe(url) != null;
        boutonBloqueur.Aide = Reglages.Bloqueur ? (PubsPermises(url) ? "Bloqueur de pubs : coupé sur ce site" : "Bloqueur de pubs : actif") : "Bloqueur de pubs : éteint";
    }

    void MenuBloqueur()
    {
        // The tab is captured when the menu opens, so its toggles still reload that tab after the
        // active tab changes.
        var o = Actif;
        Volet.Ouvrir(boutonBloqueur, "Bloqueur de pubs", () =>
        {
            // The rows are rebuilt by this lambda, and the indicator is refreshed first so it
            // matches the values the rows show.
            MontrerBloqueur();
            List<Ligne> lignes =
            [
                Ligne.Commutateur("", "Bloqueur de pubs", Reglages.Bloqueur, () => Modifier(() => Reglages.Bloqueur = !Reglages.Bloqueur), "Le bloqueur est partagé par les sites : composants au grand format, bandeaux, liens publicitaires, visualisation de pub YouTube coupée, fenêtres-pubs, popunders"),
                Ligne.Commutateur("", "Retirer les pubs de YouTube", Reglages.BloqueurYoutube, () => Modifier(() => Reglages.BloqueurYoutube = !Reglages.BloqueurYoutube), "Publicités des vidéos, bannières d'accueil, pubs de la recherche et des playlists"),
                Ligne.Commutateur("", "Bloqueur de traqueurs (CNAMTS)", Reglages.BloqueurTraqueurs, () => Modifier(() => Reglages.BloqueurTraqueurs = !Reglages.BloqueurTraqueurs), "Classification CNAMTS de la CNIL : pixels espions, scripts de suivi, sites privés, mouchards Microsoft. Complète le niveau de protection"),
                Ligne.Bascule(PubsPermises(o?.Url ?? "") ? "" : "", "Autoriser les pubs sur ce site", !PubsPermises(o?.Url ?? ""), () =>
                {
                    // Nothing happens when the tab has no recognisable site.
                    if (SiteDe(o?.Url ?? "") is var s && s != null)
                    {
                        var url = o!.Url;   // l'onglet est capturé : la confirmation perd Actif
                        // Removing a site from the allowed list takes effect at once. Allowing ads
                        // first asks for confirmation, and both paths reload the captured tab.
                        if (PubsPermises(url))
                            Modifier(() => Reglages.PubsPermises.Remove(RetirerWww(s)), () => o.Vue?.Reload());
                        else ConfirmerBascule("Les annonces publicitaires et les traceurs de ce site peuvent revenir.",
                                              () => Modifier(() => { if (!Reglages.PubsPermises.Contains(s)) Reglages.PubsPermises.Add(s); }, () => o.Vue?.Reload()));
                    }
                }, "Coupe le bloqueur sur le site en cours", AlignementTexte.Gauche),
                Ligne.Intertitre("Listes de filtres"),
                Ligne.Commutateur("", "Liste GARVADEX", !Reglages.ListeBloqueurGarvadexDesactivee, () => { var coupee = !Reglages.ListeBloqueurGarvadexDesactivee; Modifier(() => Reglages.ListeBloqueurGarvadexDesactivee = coupee, () => o?.Vue?.Reload()); }, "Listes maison, relevées par GARVADEX chaque nuit. Décocher coupe les deux listes d'un coup"),
                ..ListesBloqueur.Catalogue.Select(l => Ligne.Commutateur("", l.Nom, ListesBloqueur.Active(Reglages, l.Cle),
                    () => Modifier(() => { if (ListesBloqueur.Active(Reglages, l.Cle)) Reglages.ListesPubsDesactivees.Add(l.Cle); else Reglages.ListesPubsDesactivees.Remove(l.Cle); }, () => o?.Vue?.Reload()), l.Proprietaire + " · " + l.Schema)),
                new PiedVolet("Les listes se rafraîchissent chaque nuit et à l'ouverture du navigateur. Chacune libre et gratuite : EasyList, EasyPrivacy, Fanboy et OISD franchissent GARVADEX sans compte."),
            ];
            return lignes;
        }, false, null);
    }

    /// <summary>
    /// Safe to call on every change: the timer is started only if it is not already running.
    /// </summary>
    internal void Animer() { if (!animation.Enabled) animation.Start(); }

    public Navigateur(string[] adresses)
    {
        // Stored for OnLoad. Pages cannot open yet because the engine does not exist until then.
        adressesDeDepart = adresses;
        extensionsActives = Reglages.Extensions;
        boutonExtensions.Visible = extensionsActives;
        DA.Accent(Reglages.Accent);
        Text = "GARVADEX";
        Icon = Installation.Icone(32);
        BackColor = DA.Nuit;
        MinimumSize = new Size(560, 360);
        Size = new Size(1280, 820);
        StartPosition = FormStartPosition.CenterScreen;
        // The saved bounds are used only if they hold exactly four values, meet the minimum size,
        // and overlap some screen's work area by more than 150×100 pixels. For example, a window
        // saved on a monitor that is now unplugged intersects no screen, so it opens centred at
        // 1280×820.
        if (Reglages.Fenetre is [var fx, var fy, var fl, var fh] && fl >= MinimumSize.Width && fh >= MinimumSize.Height
            && Screen.AllScreens.Any(e => { var c = Rectangle.Intersect(e.WorkingArea, new Rectangle(fx, fy, fl, fh)); return c.Width > 150 && c.Height > 100; }))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(fx, fy, fl, fh);
        }
        if (Reglages.Agrandie)
            WindowState = FormWindowState.Maximized;

        // A missing or unreadable script leaves scriptGoogle empty rather than stopping the window
        // from opening.
        try { scriptGoogle = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accueil", "google.js")); }
        catch { scriptGoogle = ""; }
        bandeau = new Bandeau(this) { Dock = DockStyle.Top };
        bulle = new Bulle(this);

        barre.Controls.AddRange([retour, avance, recharger, champ, vpn, boutonOutils, boutonPip, boutonExtensions, boutonBloqueur, historique, boutonTelechargements, reglages, memoire]);
        barre.Paint += (_, e) => { using var crayon = new Pen(DA.Filet); e.Graphics.DrawLine(crayon, 0, barre.Height - 1, barre.Width, barre.Height - 1); };
        // Any bar resize, including a height change from Echelle, lays the buttons out again.
        barre.Resize += (_, _) => Disposer();
        contenu.Controls.Add(bulle);
        contenu.Resize += (_, _) => PlacerVues();
        contenu.Paint += (_, e) => DessinerDivision(e);

        Controls.Add(contenu);
        // Docked controls are laid out in reverse order of adding. So the bandeau ends up on top,
        // the bar below it, and the content fills the rest.
        Controls.Add(barre);
        Controls.Add(bandeau);

        new ToolTip().SetToolTip(memoire, "Mémoire utilisée par le navigateur et ses onglets");
        memoire.Visible = Reglages.Memoire;
        retour.Click += (_, _) => Actif?.Vue?.CoreWebView2?.GoBack();
        avance.Click += (_, _) => Actif?.Vue?.CoreWebView2?.GoForward();
        recharger.Click += (_, _) =>
        {
            var c = Actif?.Vue?.CoreWebView2;
            if (c is null) return;
            // While the page is loading, the reload button stops it.
            if (Actif!.Charge) c.Stop(); else c.Reload();
        };
        vpn.Click += (_, _) => MenuVpn();
        boutonBloqueur.Click += (_, _) => MenuBloqueur();
        reglages.Click += (_, _) => OuvrirInterne(PageParametres);
        historique.Click += (_, _) => OuvrirInterne(PageHistorique);
        boutonTelechargements.Click += (_, _) => MenuTelechargements();
        boutonExtensions.Click += (_, _) => MenuExtensions();
        boutonPip.Click += (_, _) => BasculerPip(Actif?.Vue?.CoreWebView2);
        boutonOutils.Click += (_, _) => MenuOutils();
        champ.Saisie.KeyDown += (_, e) =>
        {
            // Ctrl + Entrée : un simple mot devient https://www.<mot>.com
            if (e.KeyCode == Keys.Enter && e.Control && !champ.Saisie.Text.Contains('.') && !champ.Saisie.Text.Trim().Contains(' ') && champ.Saisie.Text.Trim().Length > 0)
            {
                e.SuppressKeyPress = true;
                Aller("https://www." + champ.Saisie.Text.Trim() + ".com");
            }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Aller(suggestions.Selection ?? champ.Saisie.Text); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Actif?.Vue?.Focus(); Afficher(); }
        };
        champ.Saisie.LostFocus += (_, _) => Afficher();

        minuteur.Tick += (_, _) => Entretien();
        animation.Tick += (_, _) =>
        {
            // A non-short-circuit | is used so that both the bandeau and the bubble advance on
            // every tick, even when the first reports it is still running.
            var enCours = bandeau.Animer(Reglages.Animations) | bulle.Animer(Reglages.Animations);
            if (colonne.Visible) colonne.Invalidate();
            if (vpn.Clignote) { vpn.Invalidate(); enCours = true; }
            enCours |= AnimerAjouts();
            // The timer runs on only while at least one element reports it is moving, or while the
            // VPN button blinks.
            if (!enCours) animation.Stop();
        };
        InitAjouts();
        InitColonne();
        AppliquerDisposition();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        DA.BarreSombre(Handle);
        Installation.IconeDeBarreDesTaches(Handle);
        // Force un nouveau calcul du cadre, sans bouger ni retailler la fenêtre
        SetWindowPos(Handle, 0, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
    }

    // Agrandie, la fenêtre déborde de l'écran de l'épaisseur de son cadre, mesurée au DPI du moniteur.
    int EpaisseurCadre() => GetSystemMetricsForDpi(33, (uint)DA.Dpi) + GetSystemMetricsForDpi(92, (uint)DA.Dpi);

    protected override void WndProc(ref Message m)
    {
        // With a non-zero wParam, LParam holds the proposed rectangle. The default calculation is
        // kept for the other edges, but the H field is set back to the proposed value, plus the
        // frame thickness when maximized. This way the client area covers the standard title
        // strip.
        if (m.Msg == 0x83 && m.WParam != IntPtr.Zero && FormBorderStyle != FormBorderStyle.None) // NCCALCSIZE
        {
            var demande = Marshal.PtrToStructure<Cadre>(m.LParam);
            base.WndProc(ref m);
            var retenu = Marshal.PtrToStructure<Cadre>(m.LParam);
            retenu.H = demande.H + (IsZoomed(Handle) ? EpaisseurCadre() : 0);
            Marshal.StructureToPtr(retenu, m.LParam, false);
            m.Result = IntPtr.Zero;
            return;
        }
        // While the window is maximized, every move or resize is redirected to the work area of
        // the monitor under the target's centre. The window is grown by the frame thickness on
        // each side.
        if (m.Msg == 0x0046 && FormBorderStyle != FormBorderStyle.None && IsZoomed(Handle) && !IsIconic(Handle))
        {
            var pos = Marshal.PtrToStructure<PositionFenetre>(m.LParam);
            // Bit 2 keeps the current position and bit 1 the current size. When both are set,
            // nothing is moved or resized, so the message is left alone.
            if ((pos.Options & 3) != 3)
            {
                var c = Bounds;
                var cible = new Rectangle((pos.Options & 2) != 0 ? c.X : pos.X, (pos.Options & 2) != 0 ? c.Y : pos.Y,
                                          (pos.Options & 1) != 0 ? c.Width : pos.L, (pos.Options & 1) != 0 ? c.Height : pos.H);
                var zone = Screen.FromPoint(new Point(cible.X + cible.Width / 2, cible.Y + cible.Height / 2)).WorkingArea;
                int cadre = EpaisseurCadre();
                (pos.X, pos.Y, pos.L, pos.H) = (zone.X - cadre, zone.Y - cadre, zone.Width + 2 * cadre, zone.Height + 2 * cadre);
                // Both bits are cleared so Windows applies the forced position and size.
                pos.Options &= ~3u;
                Marshal.StructureToPtr(pos, m.LParam, false);
            }
        }
        if (m.Msg == 0x0084) // NCHITTEST
        {
            base.WndProc(ref m);
            // Only points that the default handler classifies as client area are remapped. Real
            // frame edges keep their default result.
            if ((int)m.Result != 1) return;
            var ecran = m.LParam.ToInt64();
            // The coordinates are cast to short so that negative screen positions, on monitors
            // left of or above the primary one, keep their sign.
            var point = PointToClient(new Point((short)(ecran & 0xFFFF), (short)((ecran >> 16) & 0xFFFF)));
            // Bord haut, barre, colonne latérale : les trois rendent la fenêtre redimensionnable et déplaçable
            if (WindowState == FormWindowState.Normal && point.Y < DA.S(this, 5))
                m.Result = point.X < DA.S(this, 10) ? (IntPtr)13 : point.X > ClientSize.Width - DA.S(this, 10) ? (IntPtr)14 : (IntPtr)12;
            else if ((point.Y < bandeau.Bottom && bandeau.Visible) || (colonne.Visible && colonne.Bounds.Contains(point) && point.Y < colonne.Top + colonne.Padding.Top))
                m.Result = (IntPtr)2;   // barre : déplacer la fenêtre
            return;
        }
        base.WndProc(ref m);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Le moteur est créé avant la première page, pour que tous les onglets l'utilisent.
        try
        {
            // When the VPN setting is on, the engine is built with its relay from the start, so
            // every tab uses it.
            env = await Moteur(Reglages.Vpn ? Reglages.VpnRelais : null);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this,
                "Le moteur Microsoft Edge WebView2 n'est pas installé sur ce PC.\nInstallez-le depuis https://go.microsoft.com/fwlink/p/?LinkId=2124703 puis relancez GARVADEX.",
                "GARVADEX", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Without the WebView2 runtime, no tab can be created, so the window closes after the
            // message.
            Close();
            return;
        }
        minuteur.Start();
        if (Reglages.Vpn)
            await AllumerVpn(false);
        if (Prive)
        {
            Text = "GARVADEX — navigation privée";
            bulle.Montrer("Navigation privée : ni historique, ni cookies, ni mots de passe ne sont gardés après la fermeture.", "", null);
        }
        if (adressesDeDepart.Length > 0)
        {
            foreach (var adresse in adressesDeDepart)
                await Ouvrir(Resoudre(adresse));
        }
        else if (Secondaire)
            await Ouvrir(Accueil);   // nouvelle fenêtre, nouvelle fenêtre privée : la page d'accueil suffit
        else if (Reglages.ReprendreSession && Reglages.Session.Count > 0)
        {
            // Restored tabs are marked as unloaded, so only their URL and title exist until they
            // are used.
            foreach (var o in Reglages.Session)
                Onglets.Add(new Onglet { Url = o.Url, Titre = o.Titre, Decharge = true });
            RestaurerGroupes();
            // The saved index is clamped to the restored tabs. For example, an index of 7 with
            // three tabs activates the third.
            Activer(Onglets[Math.Clamp(Reglages.SessionActif, 0, Onglets.Count - 1)]);
        }
        else await Ouvrir(Accueil);
        if (Installation.EstInstallee && Reglages.MisesAJour) ChercherMiseAJour(true);
        DemarrerAjouts();
        ProposerImport();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Secondary windows leave the saved session, bounds and settings untouched.
        if (Secondaire) { base.OnFormClosing(e); return; }   // une fenêtre de plus : rien à retenir de sa session
        // Internal pages and empty URLs are left out of the saved session.
        var sauvegardes = Onglets.Where(o => !EstInterne(o.Url) && o.Url.Length > 0).ToList();
        SauverGroupes(sauvegardes);
        // Hors plein écran, on retient la taille normale de la fenêtre et son état agrandi
        if (!PleinEcranFenetre && FormBorderStyle != FormBorderStyle.None)
        {
            // When the window is maximized or minimized, RestoreBounds gives its normal size, so
            // the next start can restore it.
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Reglages.Fenetre = [r.X, r.Y, r.Width, r.Height];
            Reglages.Agrandie = WindowState == FormWindowState.Maximized;
        }
        // If the active tab was filtered out, IndexOf returns -1 and the index falls back to 0.
        Reglages.SessionActif = Actif is null ? 0 : Math.Max(0, sauvegardes.IndexOf(Actif));
        Reglages.Enregistrer();
        base.OnFormClosing(e);
    }

    /// Crée le moteur GARVADEX, avec ou sans relais VPN selon le mode demandé
    async Task<CoreWebView2Environment> Moteur(string? relais, bool sansGpu = false)
    {
        // relaisMoteur records the relay of the main engine only. A GPU-less engine leaves it
        // unchanged.
        if (!sansGpu) relaisMoteur = relais;
        var options = new CoreWebView2EnvironmentOptions { Language = "fr-FR", AreBrowserExtensionsEnabled = extensionsActives };
        // The present arguments are joined with spaces. With a relay and sansGpu set, this gives
        // the VPN arguments followed by --disable-gpu. With neither set, the string is empty and
        // no extra arguments are passed.
        var arguments = string.Join(" ", new[] { relais is not null ? Vpn.Arguments(relais) : null, sansGpu ? "--disable-gpu" : null }.OfType<string>());
        if (arguments.Length > 0) options.AdditionalBrowserArguments = arguments;
        // The GPU-less engine keeps its own data folder under Parametres.Dossier, separate from
        // the main one.
        return await CoreWebView2Environment.CreateAsync(null, sansGpu ? Path.Combine(Parametres.Dossier, "SansGPU") : Parametres.Dossier, options);
    }

    /// <summary>
    /// Sizes and fonts are recomputed through DA.S, then the bar is laid out again with the new
    /// sizes.
    /// </summary>
    void Echelle()
    {
        bandeau.Height = DA.S(this, 44);
        barre.Height = DA.S(this, Verticale ? 80 : 46);
        colonne.Echelle();
        Font = new Font("Segoe UI Variable Text", DA.S(this, 12), GraphicsUnit.Pixel);
        champ.Saisie.Font = new Font("Segoe UI Variable Text", DA.S(this, 14), GraphicsUnit.Pixel);
        bandeau.Icones = new Font("Segoe Fluent Icons", DA.S(this, 10), GraphicsUnit.Pixel);
        var icones = new Font("Segoe Fluent Icons", DA.S(this, 14), GraphicsUnit.Pixel);
        foreach (var b in new[] { retour, avance, recharger, vpn, boutonOutils, boutonPip, historique, boutonTelechargements, reglages, lecteur, studio, boutonExtensions, boutonBloqueur })
            b.Font = icones;
        EchelleAjouts();
        memoire.Font = new Font("Cascadia Mono", DA.S(this, 11), GraphicsUnit.Pixel);
        bulle.Font = new Font("Segoe UI Variable Text", DA.S(this, 13), GraphicsUnit.Pixel);
        Disposer();
    }

    void Disposer()
    {
        // At scale 1, a 46-pixel bar with 32-pixel buttons gives y = 7. The three left buttons
        // start at x = 8 and step by 38, leaving x at 122.
        int taille = DA.S(this, 32), y = (barre.Height - taille) / 2, x = DA.S(this, 8), pas = DA.S(this, 38);
        // In the vertical layout, the bar is arranged by DisposerEnColonne instead.
        if (Verticale) { DisposerEnColonne(taille, x); return; }
        foreach (var b in new Control[] { retour, avance, recharger })
        {
            b.SetBounds(x, y, DA.S(this, 36), taille);
            x += pas;
        }
        // The right-hand controls are placed from the right edge inwards. Hidden buttons take no
        // space.
        int droite = barre.Width - DA.S(this, 10);
        if (memoire.Visible) { int l = DA.S(this, 76); droite -= l; memoire.SetBounds(droite, y, l, taille); droite -= DA.S(this, 4); }
        foreach (var b in new Control[] { reglages, historique, boutonTelechargements, boutonExtensions, boutonBloqueur, boutonPip, boutonOutils, vpn, lecteur, studio })
            if (b.Visible) { droite -= DA.S(this, 36); b.SetBounds(droite, y, DA.S(this, 36), taille); droite -= DA.S(this, 2); }
        // The address field fills whatever is left between the left buttons and the right-hand
        // group. Its width is kept at zero or more when the window is narrow.
        champ.SetBounds(x + DA.S(this, 6), y, Math.Max(0, droite - x - DA.S(this, 14)), taille);
        bulle.Placer();
        PlacerAjouts();
    }

    /// <summary>
    /// Pages under this host are treated as internal. They are kept out of the saved session.
    /// </summary>
    static bool EstInterne(string url) => url.StartsWith("https://accueil.garvadex/", StringComparison.OrdinalIgnoreCase);

    internal void NouvelOnglet() => Ouvrir(Accueil);

    void OuvrirInterne(string page)
    {
        // An internal page that is already open in a tab is activated instead of being opened a
        // second time.
        var deja = Onglets.FirstOrDefault(o => o.Url.StartsWith(page, StringComparison.OrdinalIgnoreCase));
        if (deja is not null) Activer(deja);
        else Ouvrir(page, Actif is null ? -1 : Onglets.IndexOf(Actif) + 1);
    }

    async Task<Onglet> Ouvrir(string? url, int position = -1)
    {
        var onglet = new Onglet { Url = url ?? "" };
        // A negative or out-of-range position appends the tab. For example, position 3 in a list
        // of five tabs inserts it as the fourth.
        Onglets.Insert(position < 0 || position > Onglets.Count ? Onglets.Count : position, onglet);
        Redessiner();
        Animer();
        await Creer(onglet);
        // The view is created first so Navigate has a CoreWebView2 to act on. A null URL leaves
        // the new tab without a page.
        if (url is not null) onglet.Vue?.CoreWebView2?.Navigate(url);
        Activer(onglet);
        return onglet;
    }

    /// <summary>
    /// Applies the per-view profile settings: relay authentication, download folder, autofill,
    /// tracking prevention and colour scheme.
    /// </summary>
    void AppliquerProfil(CoreWebView2 c)
    {
        // Authentification des relais VPN
        c.BasicAuthenticationRequested += Vpn.Repondre;
        // Si le profil refuse le dossier de téléchargement, il garde le sien
        try { c.Profile.DefaultDownloadFolderPath = DossierTelechargements; } catch { }
        // Mémoire des mots de passe et remplissage des formulaires : activés ici
        c.Settings.IsPasswordAutosaveEnabled = true;
        c.Settings.IsGeneralAutofillEnabled = true;
        // Niveau de prévention des traqueurs, et couleurs des pages
        c.Profile.PreferredTrackingPreventionLevel = Reglages.Traqueurs switch
        {
            "aucun" => CoreWebView2TrackingPreventionLevel.None,
            "equilibre" => CoreWebView2TrackingPreventionLevel.Balanced,
            _ => CoreWebView2TrackingPreventionLevel.Strict,
        };
        // With dark sites switched off, pages follow the system colour scheme.
        c.Profile.PreferredColorScheme = Reglages.SitesSombres ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Auto;
    }
}
