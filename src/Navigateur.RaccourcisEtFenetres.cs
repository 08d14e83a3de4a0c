/*
 * Routes keyboard shortcuts, toggles full-screen and picture-in-picture, opens pop-up windows,
 * builds the tools menus and sidebar tool buttons, and starts or feeds other browser windows. A
 * key press reaches Raccourci two ways: through ProcessCmdKey while the form has focus, and
 * through the WebView2 controller's AcceleratorKeyPressed handler while a page has focus.
 * Raccourci tries RaccourciChrome first, then the cases in RaccourciFenetre. Full-screen combines
 * a window flag and a page flag, and RegarderPleinEcran reshapes the form only when their union
 * changes. Picture-in-picture state is the enPip collection of webviews: BasculerPip adds to and
 * removes from it, EntretienPip prunes it, and MajPip mirrors it on the button.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

sealed partial class Navigateur : Form
{
    /// <summary>
    /// Announces again through Vpn.Annoncer. If that fails while the VPN is "actif", the VPN is
    /// switched off and a bubble offers the account page, opened with position -1.
    /// </summary>
    private async Task Reannoncer()
    {
        Vpn.Resultat r = await Vpn.Annoncer(env, contenu);
        if (!r.Ok && vpnEtat == "actif")
        {
            await BasculerVpn(false);
            bulle.Montrer(r.Message, "Me connecter", () => Ouvrir("https://garvadex.store/compte", -1));
        }
    }

    /// <summary>
    /// A failed suspend is swallowed, so that webview simply keeps running.
    /// </summary>
    private static async Task Suspendre(CoreWebView2 c)
    {
        try
        {
            await c.TrySuspendAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Adds the private memory and CPU time of this process to those of every process in both
    /// WebView2 environments. For example, 300000000 bytes shows as "286 Mo", because the integer
    /// division by 1048576 truncates 286.1.
    /// </summary>
    private void MesurerMemoire()
    {
        // Before the first environment exists there are no browser processes to add.
        if (env == null) return;
        long octets;
        TimeSpan temps;
        using (Process moi = Process.GetCurrentProcess())
        {
            octets = moi.PrivateMemorySize64;
            temps = moi.TotalProcessorTime;
        }
        foreach (int id in Processus())
        {
            try
            {
                using Process p = Process.GetProcessById(id);
                octets += p.PrivateMemorySize64;
                temps += p.TotalProcessorTime;
            }
            catch
            {
            }
        }
        CompterRessources(octets, temps);
        if (memoire.Visible)
            memoire.Text = $"{octets / 1048576L} Mo";
    }

    /// <summary>
    /// Returns a status string: "prete", "portable", "a-jour" or "erreur". The check time is
    /// recorded even when the result comes from the cache or the portable case.
    /// </summary>
    private async Task<string> ChercherMiseAJour(bool silencieux)
    {
        misesAJourVues = DateTime.Now;
        // Once an update is staged, later calls answer without checking again.
        if (majPrete != null) return "prete";
        if (!Installation.EstInstallee) return "portable";
        try
        {
            majPrete = await Installation.MettreAJour();
            if (majPrete == null) return "a-jour";
            bulle.Montrer("La version " + majPrete + " est prête : elle s'ouvrira au prochain lancement.", "Redémarrer", Redemarrer);
            EnvoyerEtatAuxPagesInternes();
            return "prete";
        }
        catch
        {
            // Silent checks still return "erreur"; only the bubble is suppressed.
            if (!silencieux)
                bulle.Montrer("Impossible de vérifier les mises à jour pour l'instant.", "", null);
            return "erreur";
        }
    }

    /// <summary>
    /// Calls OnFormClosing directly, so the form's closing handling runs. It then starts the
    /// installed executable, and Environment.Exit ends this process without the normal form
    /// shutdown.
    /// </summary>
    private void Redemarrer()
    {
        OnFormClosing(new FormClosingEventArgs(CloseReason.UserClosing, false));
        Process.Start(new ProcessStartInfo(Installation.Exe) { UseShellExecute = true, WorkingDirectory = Installation.Dossier });
        Environment.Exit(0);
    }

    private void PleinEcran(bool oui)
    {
        pleinEcranPage = oui;
        RegarderPleinEcran();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys touches)
    {
        // Returning true consumes the key; otherwise normal command-key processing continues.
        return Raccourci(touches) || base.ProcessCmdKey(ref msg, touches);
    }

    private bool Raccourci(Keys touches)
    {
        // A press can reach Raccourci through both the accelerator event and ProcessCmdKey. If the
        // same combination repeats within 10 ms of the last handled one, it is reported as handled
        // without acting twice.
        if (touches == dernierRaccourci && Environment.TickCount - dernierRaccourciA < 10L) return true;
        // The time is recorded only after a shortcut actually ran, so an unhandled key does not
        // arm the guard.
        if (!RaccourciFenetre(touches)) return false;
        dernierRaccourci = touches;
        dernierRaccourciA = Environment.TickCount;
        return true;
    }

    private bool RaccourciFenetre(Keys touches)
    {
        if (RaccourciChrome(touches)) return true;
        // This may be null when there is no active tab or its webview is not ready. The cases
        // below then do nothing but still return true, which consumes the key.
        CoreWebView2? a = Actif?.Vue?.CoreWebView2;
        switch (touches)
        {
            case Keys.Control | Keys.T:
                NouvelOnglet();
                return true;
            case Keys.Control | Keys.W:
            case Keys.Control | Keys.F4:
                if (Actif != null) Fermer(Actif);
                return true;
            case Keys.F6:
            case Keys.Control | Keys.L:
            case Keys.Alt | Keys.D:
                champ.Saisie.Focus();
                champ.Saisie.SelectAll();
                return true;
            case Keys.Control | Keys.Tab:
            case Keys.Control | Keys.PageDown:
                Decaler(1);
                return true;
            case Keys.Control | Keys.PageUp:
            case Keys.Control | Keys.Shift | Keys.Tab:
                Decaler(-1);
                return true;
            case Keys.F5:
            case Keys.Control | Keys.R:
                a?.Reload();
                return true;
            case Keys.Alt | Keys.Left:
                // Navigates back only when history allows it, and the key is consumed either way.
                if (a?.CanGoBack == true) a.GoBack();
                return true;
            case Keys.Alt | Keys.Right:
                if (a?.CanGoForward == true) a.GoForward();
                return true;
            case Keys.Control | Keys.Oemcomma:
                OuvrirInterne(PageParametres);
                return true;
            case Keys.Control | Keys.H:
                OuvrirInterne(PageHistorique);
                return true;
            case Keys.Alt | Keys.P:
                // The returned Task is not awaited, so the key is consumed before the DevTools
                // call finishes.
                BasculerPip(a);
                return true;
            default:
                return false;
        }
    }

    private void BrancherRaccourcis(WebView2 v)
    {
        // The controller is read from a non-public field by reflection. If GetField finds no such
        // field, the null result is logged and no accelerator handling is attached.
        CoreWebView2Controller? controleur = typeof(WebView2).GetField("_coreWebView2Controller", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(v) as CoreWebView2Controller;
        if (controleur == null)
        {
            Program.Noter(new InvalidOperationException("Raccourcis : contrôleur WebView2 introuvable"));
            return;
        }
        controleur.AcceleratorKeyPressed += (_, e) =>
        {
            // Only key-down and system key-down events count (system key-down covers Alt
            // combinations), and only while the page has not already handled the event.
            if (e.Handled || (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown && e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)) return;
            // VirtualKey uses the same codes as Keys. OR-ing in Control.ModifierKeys gives the
            // same combined form that ProcessCmdKey receives; for example T with Ctrl held becomes
            // Keys.Control | Keys.T. Setting Handled stops the page from seeing the key.
            if (Raccourci((Keys)(e.VirtualKey | (uint)Control.ModifierKeys)))
                e.Handled = true;
        };
    }

    private void MenuOutils()
    {
        // The tab is captured when the menu opens, so every action targets that tab even if
        // another tab becomes active.
        Onglet? o = Actif;
        if (o == null) return;
        // Rows that need a matching video are disabled when the URL does not match, and their
        // subtitle shows the hint instead.
        bool video = Video.IsMatch(o.Url);
        string attente = video ? "" : "Ouvre une vidéo YouTube ou TikTok";
        Volet.Ouvrir(boutonOutils, "Outils GARVADEX", () => new List<Ligne>
        {
            new Ligne { Titre = "Cette vidéo", Rubrique = true },
            new Ligne { Titre = "Prod en MP3", Sous = video ? "320 kbit/s, BPM et tonalité dans le nom" : attente, Badge = "mp3", Actif = video, Faire = () => TelechargerProd(o, "mp3:320", true) },
            new Ligne { Titre = "Prod en WAV", Sous = video ? "BPM et tonalité dans le nom" : attente, Badge = "wav", Actif = video, Faire = () => TelechargerProd(o, "wav:0", true) },
            new Ligne { Titre = "Vidéo en MP4", Sous = video ? "La vidéo en HD" : attente, Badge = "mp4", Actif = video, Faire = () => TelechargerProd(o, "mp4:0", false) },
            new Ligne { Titre = "Cet onglet", Rubrique = true },
            new Ligne { Titre = "Accélération matérielle", Sous = "À couper pour partager Netflix en stream", Glyphe = "\uE7F4", Interrupteur = !o.SansGpu, Faire = () => BasculerGpu(o) },
            new Ligne { Filet = true },
            new Ligne { Titre = "BPM et tonalité d'un fichier", Lien = true, Faire = () => Ouvrir("https://garvadex.store/bpm-tonalite", Onglets.IndexOf(o) + 1) },
        }, true, null);
    }

    private Task<Onglet> TelechargerProd(Onglet o, string format, bool prod)
    {
        // Both values are escaped as query data. For example, format "mp3:320" becomes
        // "mp3%3A320", and any '&' or '?' in the page URL cannot break the query. The new tab
        // opens just after the source tab.
        return Ouvrir("https://garvadex.store/downloader?url=" + Uri.EscapeDataString(o.Url) + "&format=" + Uri.EscapeDataString(format) + (prod ? "&prod=1" : ""), Onglets.IndexOf(o) + 1);
    }

    private async Task<CoreWebView2Environment> MoteurDe(Onglet o)
    {
        // GPU-less tabs share a second environment, created on the first request and reused
        // afterwards.
        if (!o.SansGpu) return env;
        return envSansGpu ??= await Moteur(relaisMoteur, true);
    }

    private static void PoserCookies(Onglet o, CoreWebView2 c)
    {
        // Cookies queued on the tab are applied once: the field is cleared before the loop, so a
        // second call finds nothing.
        IReadOnlyList<CoreWebView2Cookie>? cookies = o.CookiesAPorter;
        if (cookies == null) return;
        o.CookiesAPorter = null;
        foreach (CoreWebView2Cookie cookie in cookies)
        {
            try
            {
                // Each cookie is copied and added on its own, so one failure does not stop the
                // rest.
                c.CookieManager.AddOrUpdateCookie(c.CookieManager.CopyCookie(cookie));
            }
            catch
            {
            }
        }
    }

    private IEnumerable<int> Processus()
    {
        // OfType drops null environments, such as envSansGpu before any GPU-less tab exists.
        return new[] { env, envSansGpu }
            .OfType<CoreWebView2Environment>()
            .SelectMany(e => e.GetProcessInfos())
            .Select(p => p.ProcessId);
    }

    private IEnumerable<(string cle, string titre, string url, string glyphe)> Panneaux()
    {
        // Built-in services come first, then the enabled GARVADEX tools. A tool with id x gets the
        // key "outil:x" and a URL ending in "/x".
        return Services.Concat(OutilsGarvadex
            .Where(t => Reglages.OutilsLateraux.Contains(t.id))
            .Select(t => ("outil:" + t.id, t.titre, "https://garvadex.store/" + t.id, t.glyphe)));
    }

    private void InitOutilsLateraux()
    {
        boutonOutilsLateraux.Click += (_, _) => MenuOutilsLateraux();
        laterale.Controls.Add(boutonOutilsLateraux);
        RangerOutilsLateraux();
    }

    private void RangerOutilsLateraux()
    {
        // ToList snapshots the matching buttons, because the loop removes them from
        // boutonsDePanneau. Each old tool button is disposed, not only detached.
        foreach (Bouton ancien in boutonsDePanneau.Where(b => ((string)b.Tag)?.StartsWith("outil:") ?? false).ToList())
        {
            boutonsDePanneau.Remove(ancien);
            laterale.Controls.Remove(ancien);
            ancien.Dispose();
        }
        foreach (var p in Panneaux().Where(p => p.cle.StartsWith("outil:")))
        {
            // Temoin marks the button whose panel is currently open, so the indicator survives a
            // rebuild.
            Bouton bouton = new(p.glyphe, p.titre) { BackColor = DA.Nuit, Tag = p.cle, Font = boutonOutilsLateraux.Font, Temoin = p.cle == panneauOuvert };
            bouton.Click += (_, _) => BasculerPanneau(p.cle);
            boutonsDePanneau.Add(bouton);
            laterale.Controls.Add(bouton);
        }
        // The rebuilt buttons change the sidebar contents, so placement is recomputed.
        PlacerAjouts();
    }

    private void MenuOutilsLateraux()
    {
        // Places the menu to the right of the button, 8 scaled pixels past its edge, level with
        // its top.
        Point ou = boutonOutilsLateraux.PointToScreen(new Point(boutonOutilsLateraux.Width + DA.S(this, 8), 0));
        Volet.Ouvrir(boutonOutilsLateraux, "Outils de la barre latérale", () =>
        {
            List<Ligne> lignes = new();
            foreach (var groupe in OutilsGarvadex.GroupBy(f => f.rubrique))
            {
                lignes.Add(new Ligne { Titre = groupe.Key, Rubrique = true });
                foreach (var t in groupe)
                {
                    lignes.Add(new Ligne
                    {
                        Titre = t.titre,
                        Glyphe = t.glyphe,
                        Interrupteur = Reglages.OutilsLateraux.Contains(t.id),
                        Faire = () =>
                        {
                            // This toggles the tool: Remove returns false when the id was absent,
                            // and the id is then added.
                            if (!Reglages.OutilsLateraux.Remove(t.id))
                                Reglages.OutilsLateraux.Add(t.id);
                            Reglages.Enregistrer();
                            // Removing the tool whose panel is open closes that panel before the
                            // buttons are rebuilt.
                            if (panneauOuvert == "outil:" + t.id)
                                BasculerPanneau(null);
                            RangerOutilsLateraux();
                        }
                    });
                }
            }
            lignes.Add(new Ligne { Filet = true });
            lignes.Add(new Ligne { Titre = "Afficher plus", Lien = true, Faire = () => Ouvrir("https://garvadex.store/outils", -1) });
            return lignes;
        }, false, ou);
    }

    internal async Task BasculerPip(CoreWebView2? c)
    {
        if (c == null) return;
        string reponse;
        try
        {
            // Runs ScriptPip through DevTools Runtime.evaluate. awaitPromise waits for any promise
            // the script returns, returnByValue returns the value itself, and userGesture marks
            // the call as user-initiated.
            string json = await c.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression = ScriptPip, returnByValue = true, awaitPromise = true, userGesture = true }));
            // Reads result.value as a string. A missing property, a non-string value or a failed
            // call all end as "erreur".
            reponse = JsonDocument.Parse(json).RootElement.GetProperty("result").GetProperty("value").GetString() ?? "";
        }
        catch
        {
            reponse = "erreur";
        }
        // "entre" records the webview as in picture-in-picture; every other answer removes it.
        if (reponse == "entre") enPip.Add(c);
        else enPip.Remove(c);
        if (reponse == "aucune")
            bulle.Montrer("Aucune vidéo dans cette page.", "", null);
        else if (reponse == "erreur")
            bulle.Montrer("Cette vidéo refuse l'image dans l'image.", "", null);
        MajPip();
    }

    private void MajPip()
    {
        CoreWebView2? c = Actif?.Vue?.CoreWebView2;
        // The button indicator reflects only the active tab's webview.
        boutonPip.Temoin = c != null && enPip.Contains(c);
    }

    private bool EnPip(Onglet o)
    {
        CoreWebView2? c = o.Vue?.CoreWebView2;
        return c != null && enPip.Contains(c);
    }

    private async Task EntretienPip()
    {
        // Works on a snapshot, because entries are removed during the loop.
        foreach (CoreWebView2 c in enPip.ToList())
        {
            bool encore;
            try
            {
                // ExecuteScriptAsync returns JSON text, so the boolean is compared with the string
                // "true". A script failure counts as no longer in picture-in-picture.
                encore = await c.ExecuteScriptAsync("!!document.pictureInPictureElement") == "true";
            }
            catch
            {
                encore = false;
            }
            if (!encore) enPip.Remove(c);
        }
        MajPip();
    }

    private void NoterFermeture(Onglet o, int rang)
    {
        // Only non-empty, non-internal pages in a non-private window go on the reopen stack,
        // together with their former position.
        if (o.Url.Length > 0 && !EstInterne(o.Url) && !Prive)
            fermes.Push((o.Url, o.Titre, rang));
    }

    private async void RouvrirOnglet()
    {
        if (fermes.Count == 0) return;
        (string url, _, int rang) = fermes.Pop();
        await Ouvrir(url, rang);
    }

    private static void NouvelleFenetre(bool prive, string? adresse = null, Point? position = null)
    {
        // Starts another copy of the running executable with its own arguments; the new process is
        // not tracked.
        ProcessStartInfo infos = new(Environment.ProcessPath!) { UseShellExecute = false };
        if (Type.GetType("Mono.Runtime") != null) infos.ArgumentList.Add(Installation.Exe);   // sous Mono, ProcessPath est le moteur, pas le programme
        infos.ArgumentList.Add(prive ? "--prive" : "--nouvelle-fenetre");
        if (!Installation.EstInstallee)
            infos.ArgumentList.Add("--portable");
        // The position travels as "--position=X,Y", for example "--position=880,284".
        if (position is { } p)
            infos.ArgumentList.Add($"--position={p.X},{p.Y}");
        if (adresse != null)
            infos.ArgumentList.Add(adresse);
        Process.Start(infos);
    }

    internal void Detacher(Onglet o, Point ecran)
    {
        // Private windows and blank tabs are never detached. An internal page is sent as the home
        // page.
        if (Prive || o.Url.Length == 0) return;
        string adresse = EstInterne(o.Url) ? Accueil : o.Url;
        int autre = FenetreGarvadexSous(ecran);
        // When the drop point lies over another GARVADEX window that accepts the address, the tab
        // moves there and is closed here.
        if (autre != 0 && Instance.Envoyer(autre, adresse))
        {
            Fermer(o);
            return;
        }
        // A lone tab is not moved into a new window of its own; it stays where it is.
        if (Onglets.Count < 2) return;
        // The new window's corner sits 120 scaled pixels left of and 16 above the drop point.
        NouvelleFenetre(false, adresse, new Point(ecran.X - DA.S(this, 120), ecran.Y - DA.S(this, 16)));
        Fermer(o);
    }

    private void AllerAuRang(int n)
    {
        List<Onglet> liste = Onglets.ToList();
        if (liste.Count == 0) return;
        // 9 always selects the last tab, and 1 to 8 are clamped to the tab count. With three tabs,
        // Ctrl+5 gives Math.Min(4, 2) = 2, the third tab.
        Activer(n == 9 ? liste[liste.Count - 1] : liste[Math.Min(n - 1, liste.Count - 1)]);
    }

    private void DeplacerActif(int sens)
    {
        if (Actif == null) return;
        int rang = Onglets.IndexOf(Actif);
        // The move is clamped, so the first tab moved left stays at index 0.
        Deplacer(Actif, Math.Clamp(rang + sens, 0, Onglets.Count - 1));
    }

    private void BasculerPleinEcranFenetre()
    {
        PleinEcranFenetre = !PleinEcranFenetre;
        RegarderPleinEcran();
    }

    private void RegarderPleinEcran()
    {
        bool plein = PleinEcranFenetre || pleinEcranPage;
        // Returns when the combined state is unchanged. Page full-screen inside window full-screen
        // therefore does not overwrite the saved bounds.
        if (plein == pleinEcranActif) return;
        pleinEcranActif = plein;
        SuspendLayout();
        bandeau.Visible = !plein && !Verticale;
        colonne.Visible = !plein && Verticale;
        barre.Visible = !plein;
        favoris.Visible = !plein && Reglages.BarreFavoris;
        laterale.Visible = !plein && Reglages.BarreLaterale;
        panneau.Visible = !plein;
        if (plein)
        {
            etatAvantPleinEcran = WindowState;
            // A maximized window's Bounds is its maximized area, so RestoreBounds is saved instead
            // to keep the normal size.
            cadreAvantPleinEcran = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Rectangle ecran = Screen.FromControl(this).Bounds;
            FormBorderStyle = FormBorderStyle.None;
            // The state returns to Normal before Bounds is set, so the borderless form can take
            // exactly the screen rectangle.
            WindowState = FormWindowState.Normal;
            Bounds = ecran;
            TopMost = true;
        }
        else
        {
            TopMost = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = cadreAvantPleinEcran;
            // Bounds is restored first and WindowState second, so a formerly maximized window
            // comes back maximized.
            WindowState = etatAvantPleinEcran;
        }
        ResumeLayout();
        Actif?.Vue?.Focus();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // TopMost holds only while the form is active, so other windows can come in front after
        // switching away.
        if (pleinEcranActif) TopMost = false;
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (pleinEcranActif) TopMost = true;
    }

    private bool RaccourciChrome(Keys touches)
    {
        CoreWebView2? a = Actif?.Vue?.CoreWebView2;
        // Strips Control to isolate the key. Ctrl+3 gives D3, and D3 - D0 = 3.
        Keys touche = touches & ~Keys.Control;
        // Digit shortcuts apply only with Control held and neither Shift nor Alt.
        if ((touches & Keys.Control) == Keys.Control && (touches & (Keys.Shift | Keys.Alt)) == 0)
        {
            if (touche >= Keys.D1 && touche <= Keys.D9)
            {
                AllerAuRang(touche - Keys.D0);
                return true;
            }
            if (touche >= Keys.NumPad1 && touche <= Keys.NumPad9)
            {
                AllerAuRang(touche - Keys.NumPad0);
                return true;
            }
        }
        switch (touches)
        {
            case Keys.Control | Keys.Shift | Keys.T:
                RouvrirOnglet();
                return true;
            case Keys.Control | Keys.N:
                NouvelleFenetre(false);
                return true;
            case Keys.Control | Keys.Shift | Keys.N:
                NouvelleFenetre(true);
                return true;
            case Keys.Control | Keys.Shift | Keys.W:
                Close();
                return true;
            case Keys.Control | Keys.E:
            case Keys.Control | Keys.K:
                champ.Saisie.Focus();
                champ.Saisie.SelectAll();
                return true;
            case Keys.Control | Keys.D:
                BasculerFavori();
                return true;
            case Keys.Control | Keys.Shift | Keys.B:
                // Sets the setting and the visibility to the same toggled value, then persists it.
                Reglages.BarreFavoris = favoris.Visible = !favoris.Visible;
                Reglages.Enregistrer();
                return true;
            case Keys.Control | Keys.Shift | Keys.O:
                OuvrirInterne(Accueil);
                return true;
            case Keys.Control | Keys.J:
                OuvrirInterne(PageTelechargements);
                return true;
            case Keys.Control | Keys.Shift | Keys.Delete:
                OuvrirInterne(PageParametres + "#confidentialite");
                return true;
            case Keys.Shift | Keys.F5:
            case Keys.Control | Keys.F5:
            case Keys.Control | Keys.Shift | Keys.R:
                if (a != null)
                {
                    // The cache-clear call is not awaited, so the reload is issued without waiting
                    // for it.
                    _ = a.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
                    a.Reload();
                }
                return true;
            case Keys.Alt | Keys.Home:
                a?.Navigate(Accueil);
                return true;
            case Keys.F11:
                BasculerPleinEcranFenetre();
                return true;
            case Keys.Escape:
                if (PleinEcranFenetre)
                {
                    BasculerPleinEcranFenetre();
                    return true;
                }
                // Escape stops a loading page only when the address field lacks focus, leaving
                // Escape in the field to the field.
                if ((Actif?.Charge ?? false) && !champ.Saisie.Focused)
                {
                    a?.Stop();
                    return true;
                }
                // Unhandled Escape falls to return false and is passed on.
                break;
            case Keys.Control | Keys.U:
                if (a != null && !EstInterne(a.Source))
                    Ouvrir("view-source:" + a.Source, Onglets.IndexOf(Actif!) + 1);
                return true;
            case Keys.Control | Keys.Shift | Keys.PageUp:
                DeplacerActif(-1);
                return true;
            case Keys.Control | Keys.Shift | Keys.PageDown:
                DeplacerActif(1);
                return true;
        }
        return false;
    }

    private async Task<bool> OuvrirSurgissante(Onglet o, CoreWebView2NewWindowRequestedEventArgs e)
    {
        CoreWebView2WindowFeatures traits = e.WindowFeatures;
        // A request without a size gets false here and no pop-up form.
        if (!traits.HasSize) return false;
        Form fenetre = new()
        {
            Text = "GARVADEX",
            Icon = this.Icon,
            BackColor = DA.Nuit,
            ShowInTaskbar = false,
            Owner = this,
            StartPosition = FormStartPosition.Manual,
            MinimumSize = new Size(DA.S(this, 260), DA.S(this, 200))
        };
        DA.BarreSombre(fenetre.Handle);
        Rectangle zone = Screen.FromControl(this).WorkingArea;
        // The requested size is raised to at least 300 by 200, scaled, then capped to the working
        // area.
        fenetre.ClientSize = new Size(
            Math.Min(DA.S(fenetre, (int)Math.Max(traits.Width, 300u)), zone.Width),
            Math.Min(DA.S(fenetre, (int)Math.Max(traits.Height, 200u)), zone.Height));
        // Centers the pop-up over the main window, then keeps it inside the working area. Math.Max
        // keeps the upper bound from falling below the lower one when the pop-up is wider than the
        // area. With Left 100 and Width 1200, a 600-wide pop-up gets x = 100 + 300 = 400.
        int x = Math.Clamp(Left + (Width - fenetre.Width) / 2, zone.Left, Math.Max(zone.Left, zone.Right - fenetre.Width));
        int y = Math.Clamp(Top + (Height - fenetre.Height) / 2, zone.Top, Math.Max(zone.Top, zone.Bottom - fenetre.Height));
        fenetre.Location = new Point(x, y);
        WebView2 v = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = DA.Nuit };
        fenetre.Controls.Add(v);
        fenetre.Show();
        try
        {
            CoreWebView2Environment moteur = await MoteurDe(o);
            // A private window opens its pop-up in private mode as well.
            if (Prive)
            {
                CoreWebView2ControllerOptions options = moteur.CreateCoreWebView2ControllerOptions();
                options.IsInPrivateModeEnabled = true;
                await v.EnsureCoreWebView2Async(moteur, options);
            }
            else
            {
                await v.EnsureCoreWebView2Async(moteur);
            }
        }
        catch (Exception ex)
        {
            // If creation fails, the error is logged, the form closes and false is returned.
            Program.Noter(ex);
            fenetre.Close();
            return false;
        }
        CoreWebView2 c = v.CoreWebView2;
        AppliquerProfil(c);
        c.DocumentTitleChanged += (_, _) => fenetre.Text = c.DocumentTitle.Length > 0 ? c.DocumentTitle : "GARVADEX";
        c.WindowCloseRequested += (_, _) => fenetre.Close();
        // Hands the new webview to the page's request, so window.open receives it.
        e.NewWindow = c;
        e.Handled = true;
        return true;
    }

    private static string FichierTelechargements => Path.Combine(Parametres.Dossier, "telechargements.json");

    /// <summary>
    /// Falls back to the Downloads folder under the user profile when the setting is null, empty or
    /// names a folder that no longer exists.
    /// </summary>
    private string DossierTelechargements
    {
        get
        {
            string? dossier = Reglages.DossierTelechargements;
            if (dossier == null || dossier.Length <= 0 || !Directory.Exists(dossier))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return dossier;
        }
    }

    private void AppliquerDossierTelechargements()
    {
        // Applies the folder to every webview, skipping any whose profile throws.
        foreach (CoreWebView2 c in Vues())
        {
            try
            {
                c.Profile.DefaultDownloadFolderPath = DossierTelechargements;
            }
            catch
            {
            }
        }
    }

    private async Task ExtensionDuStore(string fichier)
    {
        // While extensions are off, the user is only pointed to the settings section.
        if (!extensionsActives)
        {
            bulle.Montrer("Active les extensions dans les paramètres, puis relance le navigateur.", "Paramètres", () => OuvrirInterne(PageParametres + "#extensions"));
            return;
        }
        bulle.Montrer("Installation de l'extension…", "", null);
        // The bubble is captured before the await, so the result appears in the same bubble even
        // if the field is reassigned meanwhile.
        Bulle b = bulle;
        string message = await DepuisLeStore(fichier);
        b.Montrer(message, "", null);
        await MajExtensions();
    }
}
