using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

internal sealed partial class Navigateur : Form
{
    /// <summary>Crée la vue d’un onglet dans la zone du milieu, cachée le temps qu’elle
    /// soit prête, et branche ses événements.</summary>
    private async Task Creer(Onglet o)
    {
        var v = new WebView2 { Bounds = contenu.ClientRectangle, DefaultBackgroundColor = DA.Nuit, Visible = false };
        o.Vue = v;
        contenu.Controls.Add(v);
        _ = v.Handle;
        try
        {
            var moteur = await MoteurDe(o);
            if (Prive)
            {
                var options = moteur.CreateCoreWebView2ControllerOptions();
                options.IsInPrivateModeEnabled = true;
                await v.EnsureCoreWebView2Async(moteur, options);
            }
            else
            {
                await v.EnsureCoreWebView2Async(moteur);
            }
        }
        // On a fermé l’onglet — ou détruit la vue — pendant l’attente : il n’y a
        // plus rien à monter.
        catch when (o.Vue != v) { return; }
        if (o.Vue != v) return;
        var w = v.CoreWebView2;
        BrancherRaccourcis(v);
        v.GotFocus += (_, _) =>
        {
            if (o == Actif) return;
            if (o == Actif?.Partenaire)
            {
                // Le clic est passé dans la vue du partenaire : on prend la main.
                Actif = o;
                Afficher();
                Animer();
                contenu.Invalidate();
            }
        };

        AppliquerProfil(w);
        PoserCookies(o, w);
        BrancherAjouts(o, w);
        // Les pages du navigateur : le dossier « accueil » du programme, sous un nom d’hôte à part.
        w.SetVirtualHostNameToFolderMapping(Hote, Path.Combine(AppContext.BaseDirectory, "accueil"), CoreWebView2HostResourceAccessKind.Deny);
        if (Reglages.GoogleGarvadex && scriptGoogle.Length > 0)
            o.ScriptGoogle = await w.AddScriptToExecuteOnDocumentCreatedAsync(ScriptGoogle());
        if (o.Vue != v) return;

        w.DocumentTitleChanged += (_, _) =>
        {
            o.Titre = w.DocumentTitle;
            Redessiner();
            if (o == Actif) Afficher();
        };
        w.SourceChanged += (_, _) =>
        {
            o.Url = w.Source;
            if (o == Actif) Afficher();
        };
        w.HistoryChanged += (_, _) => { if (o == Actif) Afficher(); };

        // Une vidéo locale ne s’ouvre pas directement : l’onglet passe par la page du lecteur
        // (LireVideo). En quittant cette page, on retire l’accès au dossier de la vidéo.
        w.NavigationStarting += (_, e) =>
        {
            if (EstVideo(e.Uri, out var chemin))
            {
                e.Cancel = true;
                BeginInvoke(() => LireVideo(w, chemin));
                return;
            }
            if (!e.Uri.StartsWith("https://accueil.garvadex/video.html", StringComparison.OrdinalIgnoreCase))
                try { w.ClearVirtualHostNameToFolderMapping(HoteVideo); } catch { }
            o.Charge = true;
            Animer();
            if (o == Actif) Afficher();
        };
        w.NavigationCompleted += async (_, e) =>
        {
            o.Charge = false;
            Redessiner();
            if (o == Actif) Afficher();
            if (!e.IsSuccess) return;
            var url = w.Source;
            // On laisse le titre arriver, pour noter la page avec le sien.
            await Task.Delay(1500);
            // La page peut avoir changé pendant l’attente (redirection, deuxième passage) :
            // on ne note alors que celle qui est en cause, et jamais une page du navigateur.
            if (o.Vue?.CoreWebView2 == w && w.Source == url
                && !EstInterne(url) && !Prive)
                Historique.Ajouter(url, w.DocumentTitle);
        };

        w.IsDocumentPlayingAudioChanged += async (_, _) =>
        {
            o.Son = w.IsDocumentPlayingAudio;
            Redessiner();
            if (!o.Son) return;
            await Task.Delay(800);
            NommerSon();
        };
        // Quand une page demande sa fermeture — window.close() — l’onglet se ferme.
        w.WindowCloseRequested += (_, _) => Fermer(o);
        w.ContainsFullScreenElementChanged += (_, _) => PleinEcran(w.ContainsFullScreenElement);

        w.DownloadStarting += (_, e) => SuivreTelechargement(e);

        w.FaviconChanged += async (_, _) =>
        {
            System.Drawing.Image icone = null;
            try
            {
                using var stream = await w.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
                if (stream != null)
                {
                    var image = System.Drawing.Image.FromStream(stream);
                    icone = new System.Drawing.Bitmap(image);
                    image.Dispose();
                }
            }
            catch { }
            o.Icone?.Dispose();
            o.Icone = icone;
            Redessiner();
        };

        // Une nouvelle fenêtre s’ouvre dans un onglet placé juste après, dans le même groupe.
        w.NewWindowRequested += async (_, e) =>
        {
            var report = e.GetDeferral();
            try
            {
                // Une vidéo locale passe par le lecteur dans le nouvel onglet.
                if (EstVideo(e.Uri, out var chemin))
                {
                    e.Handled = true;
                    var vue = (await Ouvrir(null, Onglets.IndexOf(o) + 1))
                        .Vue?.CoreWebView2;
                    if (vue != null) LireVideo(vue, chemin);
                    return;
                }
                if (await OuvrirSurgissante(o, e)) return;

                var n = await Ouvrir(null, Onglets.IndexOf(o) + 1);
                if (o.Groupe != null)
                {
                    n.Groupe = o.Groupe;
                    Animer();
                }
                var vueNouvelle = n.Vue?.CoreWebView2;
                if (vueNouvelle != null) e.NewWindow = vueNouvelle;
                e.Handled = true;
            }
            finally
            {
                report.Complete();
            }
        };

        // Seules les pages du navigateur lui parlent : un texte est une adresse ou une
        // recherche, un objet est une commande.
        w.WebMessageReceived += (_, e) =>
        {
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var u) || u.Host != Hote) return;
            try
            {
                var m = JsonNode.Parse(e.WebMessageAsJson);
                if (m is JsonValue texte && texte.TryGetValue<string>(out var saisie))
                {
                    if (saisie.Trim().Length > 0) w.Navigate(Resoudre(saisie));
                }
                else if (m is JsonObject commande)
                    _ = Commande(w, commande);
            }
            catch { }
        };
    }

    /// <summary>Vrai si l’adresse désigne un fichier vidéo local qui existe.</summary>
    private static bool EstVideo(string url, out string chemin)
    {
        chemin = Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.IsFile ? u.LocalPath : "";
        return chemin.Length > 0 && Videos.Contains(Path.GetExtension(chemin).ToLowerInvariant())
            && File.Exists(chemin);
    }

    /// <summary>Ouvre la page du lecteur, avec le dossier de la vidéo mappé sous son propre hôte.</summary>
    private static void LireVideo(CoreWebView2 c, string chemin)
    {
        c.SetVirtualHostNameToFolderMapping(HoteVideo, Path.GetDirectoryName(chemin), CoreWebView2HostResourceAccessKind.DenyCors);
        c.Navigate("https://accueil.garvadex/video.html?" + Uri.EscapeDataString(Path.GetFileName(chemin)));
    }

    /// <summary>Rend l’onglet visible, avec son partenaire s’il est partagé ; les autres sont cachés.</summary>
    internal async void Activer(Onglet o)
    {
        if (Actif == o && o.Vue?.Visible == true) return;
        var precedent = Actif;
        Actif = o;
        foreach (var x in new[] { precedent, precedent?.Partenaire })
            if (x != null && x != o && x != o.Partenaire) Cacher(x);
        // Un groupe replié s’ouvre quand on active l’un de ses onglets.
        var g = o.Groupe;
        if (g != null && g.Replie) g.Replie = false;
        Afficher();
        Animer();
        await Montrer(o);
        if (Actif != o) return; // un autre onglet a pris sa place en route
        if (o.Partenaire is { } part) await Montrer(part);
        if (Actif != o || o.Vue == null) return;
        PlacerVues();
        bulle.BringToFront();
        if (!champ.Saisie.Focused) o.Vue.Focus();
    }

    /// <summary>Cache un onglet et baisse sa cible de mémoire ; l’heure est notée pour l’entretien.</summary>
    private void Cacher(Onglet x)
    {
        x.CacheDepuis = DateTime.Now;
        var c = x.Vue?.CoreWebView2;
        if (c == null) return;
        x.Vue.Visible = false;
        c.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
    }

    /// <summary>Montre un onglet ; un onglet déchargé est recréé et rechargé depuis sa page.</summary>
    private async Task Montrer(Onglet x)
    {
        x.CacheDepuis = DateTime.MaxValue;
        if (x.Vue == null)
        {
            x.Decharge = false;
            await Creer(x);
            x.Vue?.CoreWebView2?.Navigate(x.Url.Length > 0 ? x.Url : Accueil);
        }
        // Le temps de l’attente, l’onglet a pu être fermé ou caché.
        if (!EstAffiche(x) || x.Vue?.CoreWebView2 is not { } c) return;
        c.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
        x.Vue.Visible = true;
        x.Vue.BringToFront();
    }

    /// <summary>Ferme un onglet. Le dernier ferme la fenêtre ; le partenaire d’un
    /// partagé prend la place de l’onglet fermé.</summary>
    internal void Fermer(Onglet o)
    {
        var idx = Onglets.IndexOf(o);
        if (idx < 0) return;
        Onglets.RemoveAt(idx);
        NoterFermeture(o, idx);
        var autre = o.Partenaire;
        if (autre != null) { autre.Partenaire = null; o.Partenaire = null; }
        var v = o.Vue;
        o.Vue = null;
        v?.Dispose();
        if (Onglets.Count == 0) { Close(); return; }
        if (Actif == o)
        {
            Actif = null;
            Activer(autre ?? Onglets[Math.Min(idx, Onglets.Count - 1)]);
        }
        else PlacerVues();
        Animer();
    }

    /// <summary>Active l’onglet d’à côté, en bouclant aux bords.</summary>
    private void Decaler(int sens)
    {
        if (Onglets.Count == 0) return;
        var i = Actif == null ? 0 : Onglets.IndexOf(Actif);
        Activer(Onglets[(i + sens + Onglets.Count) % Onglets.Count]);
    }

    /// <summary>Met l’interface à jour d’après l’onglet actif : boutons, champ et titre.</summary>
    private void Afficher()
    {
        var o = Actif;
        var v = o?.Vue?.CoreWebView2;
        MontrerBloqueur();
        retour.Actif = v?.CanGoBack == true;
        avance.Actif = v?.CanGoForward == true;
        recharger.Glyphe = o is { Charge: true } ? "\uE711" : "\uE72C";
        var interne = o == null || o.Url.Length == 0 || EstInterne(o.Url);
        if (!champ.Saisie.Focused) champ.Saisie.Text = interne ? "" : o!.Url;
        Text = interne ? "GARVADEX" : $"{o!.Titre} — GARVADEX";
        Redessiner();
        MajEtoile();
        MajPip();
        boutonOutils.Temoin = o?.SansGpu ?? false;
    }

    /// <summary>Mène l’onglet actif à ce qu’on a tapé.</summary>
    private void Aller(string saisie)
    {
        if (saisie.Trim().Length == 0 || Actif?.Vue?.CoreWebView2 is not { } c) return;
        c.Navigate(Resoudre(saisie));
        Actif.Vue.Focus();
    }

    /// <summary>Fait d’une saisie une adresse : telle quelle si elle en est une, en https
    /// si elle ressemble à un nom d’hôte, sinon une recherche.</summary>
    internal string Resoudre(string s)
    {
        s = s.Trim();
        if (Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" or "file")
            return u.AbsoluteUri;
        if (!s.Contains(' ') && Uri.TryCreate("http://" + s, UriKind.Absolute, out u)
            && (u.Host == "localhost" || u.Host.Contains('.')))
            return (u.Host == "localhost" ? "http://" : "https://") + s;
        return Reglages.Recherche(s);
    }

    /// <summary>L’état que reçoivent les pages du navigateur : réglages, VPN, couleurs, extensions.</summary>
    private JsonObject Etat()
    {
        var valeurs = JsonSerializer.SerializeToNode(Reglages).AsObject();
        valeurs.Remove("Session");
        valeurs.Remove("Groupes");
        valeurs.Remove("Raccourcis");
        return new JsonObject
        {
            ["type"] = "etat",
            ["reglages"] = valeurs,
            ["vpn"] = vpnEtat,
            ["version"] = Installation.Version,
            ["dossierDl"] = DossierTelechargements,
            ["dossierDlChoisi"] = Reglages.DossierTelechargements != null,
            ["installe"] = Installation.EstInstallee,
            ["majPrete"] = majPrete,
            ["raccourcis"] = Raccourcis(),
            ["couleurs"] = new JsonObject
            {
                ["acc"] = DA.Triplet(DA.Braise),
                ["hi"] = DA.Triplet(DA.BraiseClaire),
                ["lo"] = DA.Triplet(DA.Sang),
            },
            ["accents"] = new JsonArray(DA.Accents
                .Select(x => new JsonObject { ["hex"] = x.hex, ["nom"] = x.nom }).ToArray()),
            ["ajouts"] = EtatAjouts(),
            ["imports"] = EtatImports(),
            ["extensions"] = extensions.DeepClone(),
            ["ailleurs"] = ExtensionsAilleurs().Count,
            ["google"] = googleConnecte,
            ["googleAvatar"] = googleConnecte ? Reglages.GoogleAvatar : null,
            ["moteurs"] = new JsonArray(Parametres.Moteurs
                .Select(x => new JsonObject { ["id"] = x.nom, ["nom"] = x.libelle }).ToArray()),
        };
    }

    private void Envoyer(CoreWebView2 c, JsonObject message)
    {
        try { c.PostWebMessageAsJson(message.ToJsonString()); } catch { }
    }

    private void EnvoyerEtatAuxPagesInternes()
    {
        foreach (var o in Onglets)
        {
            var c = o.Vue?.CoreWebView2;
            if (c != null && EstInterne(o.Url)) Envoyer(c, Etat());
        }
    }

    /// <summary>Applique un réglage changé depuis la page des réglages, puis l’enregistre.</summary>
    private async Task Changer(string cle, JsonNode valeur)
    {
        bool Oui() => valeur?.GetValue<bool>() ?? false;
        switch (cle)
        {
            case "Moteur":
                if (Parametres.Moteurs.Any(m => m.nom == (string)valeur))
                    Reglages.Moteur = (string)valeur;
                break;
            case "ReprendreSession":
                Reglages.ReprendreSession = Oui();
                break;
            case "VeilleSecondes":
                Reglages.VeilleSecondes = Math.Clamp(valeur?.GetValue<int>() ?? 30, 0, 86400);
                break;
            case "DechargementMinutes":
                Reglages.DechargementMinutes = Math.Clamp(valeur?.GetValue<int>() ?? 10, 0, 1440);
                break;
            case "Traqueurs":
                var niveau = (string)valeur;
                if (niveau is "strict" or "equilibre" or "aucun")
                    Reglages.Traqueurs = niveau;
                foreach (var c in Vues()) AppliquerProfil(c);
                break;
            case "SitesSombres":
                Reglages.SitesSombres = Oui();
                foreach (var c in Vues()) AppliquerProfil(c);
                break;
            case "GoogleGarvadex":
                Reglages.GoogleGarvadex = Oui();
                await RemettreScriptsGoogle();
                break;
            case "Vpn":
                await BasculerVpn(Oui());
                return;
            case "Memoire":
                Reglages.Memoire = memoire.Visible = Oui();
                Disposer();
                break;
            case "Animations":
                Reglages.Animations = Oui();
                break;
            case "MisesAJour":
                Reglages.MisesAJour = Oui();
                break;
            case "Accent":
                if (valeur is JsonValue v && v.TryGetValue<string>(out var hex)
                    && Regex.IsMatch(hex, "^#[0-9a-fA-F]{6}$"))
                {
                    Reglages.Accent = hex.ToLowerInvariant();
                    DA.Accent(Reglages.Accent);
                    Invalidate(true);
                    await RemettreScriptsGoogle();
                    Reglages.Enregistrer();
                    EnvoyerEtatAuxPagesInternes();
                    ProfilChange();
                    return;
                }
                break;
            default:
                if (!await ChangerAjout(cle, valeur)) return;
                break;
        }
        Reglages.Enregistrer();
        ProfilChange();
    }

    /// <summary>Le script d’habillage de Google, précédé des couleurs de l’accent.</summary>
    private string ScriptGoogle()
        => $"window.__GARVADEX_ACCENT={{acc:\"{DA.Triplet(DA.Braise)}\",hi:\"{DA.Triplet(DA.BraiseClaire)}\",lo:\"{DA.Triplet(DA.Sang)}\"}};\n"
            + scriptGoogle;

    /// <summary>Remplace le script d’habillage de Google sur chaque onglet monté.</summary>
    private async Task RemettreScriptsGoogle()
    {
        foreach (var o in Onglets.ToArray())
        {
            var c = o.Vue?.CoreWebView2;
            if (c == null) continue;
            if (o.ScriptGoogle != null)
            {
                c.RemoveScriptToExecuteOnDocumentCreated(o.ScriptGoogle);
                o.ScriptGoogle = null;
            }
            if (Reglages.GoogleGarvadex && scriptGoogle.Length > 0)
                o.ScriptGoogle = await c.AddScriptToExecuteOnDocumentCreatedAsync(ScriptGoogle());
        }
    }

    private IEnumerable<CoreWebView2> Vues()
        => Onglets.Select(o => o.Vue?.CoreWebView2).OfType<CoreWebView2>();

    /// <summary>Le bouton du VPN d’après son état : témoin, clignotement et aide.</summary>
    private void MontrerVpn()
    {
        vpn.Temoin = vpnEtat == "actif";
        vpn.Clignote = vpnEtat == "connexion";
        vpn.Aide = vpnEtat switch
        {
            "actif" => "VPN GARVADEX : actif — les sites te voient en Allemagne",
            "connexion" => "VPN GARVADEX : connexion…",
            _ => "VPN GARVADEX : éteint",
        };
        if (vpn.Clignote) Animer();
        EnvoyerEtatAuxPagesInternes();
    }

    /// <summary>Allume ou éteint le VPN. Éteindre oublie le relais et relance le moteur sans lui.</summary>
    private async Task BasculerVpn(bool allumer)
    {
        // Une annonce en cours : on ne la relance pas.
        if (vpnEtat == "connexion") return;
        if (allumer) { await AllumerVpn(relancer: true); return; }
        vpnRelais = null;
        Vpn.Oublier();
        vpnEtat = "eteint";
        Reglages.Vpn = false;
        Reglages.Enregistrer();
        MontrerVpn();
        await Relancer(null);
        bulle.Montrer("VPN éteint : tu navigues avec ta propre connexion.", "", null);
    }

    /// <summary>Annonce le navigateur au relais ; en cas d’échec, tout revient à l’état
    /// éteint et la bulle le dit, sinon le moteur est relancé sur le relais.</summary>
    private async Task AllumerVpn(bool relancer)
    {
        if (env == null) return;
        vpnEtat = "connexion";
        MontrerVpn();
        var r = await Vpn.Annoncer(env, contenu);
        if (!r.Ok)
        {
            vpnEtat = "eteint";
            var relais = vpnRelais != null || (!relancer && Reglages.Vpn);
            vpnRelais = null;
            Vpn.Oublier();
            Reglages.Vpn = false;
            Reglages.Enregistrer();
            MontrerVpn();
            if (relais) await Relancer(null);
            bulle.Montrer(r.Message, "Me connecter",
                () => Ouvrir("https://compte.example/compte", -1));
            return;
        }
        vpnRelais = r.Relais ?? Reglages.VpnRelais;
        vpnAnnonce = DateTime.Now;
        Reglages.Vpn = true;
        Reglages.VpnRelais = vpnRelais;
        Reglages.Enregistrer();
        if (relancer) await Relancer(vpnRelais);
        vpnEtat = "actif";
        MontrerVpn();
        bulle.Montrer("VPN actif : les sites te voient en Allemagne, par le serveur GARVADEX.", "", null);
    }

    /// <summary>Ferme les moteurs en cours (avec et sans GPU) et leurs vues, attend la fin
    /// de leurs processus (cinq secondes au plus), puis recrée le moteur avec le relais donné.</summary>
    private async Task Relancer(string relais)
    {
        var ancien = env; env = null;
        if (ancien != null)
        {
            var ferme = new TaskCompletionSource();
            ancien.BrowserProcessExited += (_, _) => ferme.TrySetResult();
            var sansGpu = envSansGpu; envSansGpu = null;
            var fermeSansGpu = new TaskCompletionSource();
            if (sansGpu != null)
                sansGpu.BrowserProcessExited += (_, _) => fermeSansGpu.TrySetResult();
            else
                fermeSansGpu.TrySetResult();
            foreach (var o in Onglets)
            {
                var v = o.Vue; o.Vue = null; o.ScriptGoogle = null;
                o.Decharge = true;   // l’onglet reprendra depuis son adresse
                v?.Dispose();
            }
            FermerPanneaux();
            await Task.WhenAny(Task.WhenAll(ferme.Task, fermeSansGpu.Task), Task.Delay(5000));
        }
        env = await Moteur(relais, false);
        // L’onglet actif remonte depuis sa page.
        var actif = Actif;
        Actif = null;
        if (actif != null) Activer(actif);
    }

    private void Entretien()
    {
        try { EntretienSur(); }
        catch (Exception e) { Program.Noter(e); }
    }

    /// <summary>Donne le nom et l’icône du navigateur à ses processus dans le mélangeur de volume.</summary>
    private void NommerSon()
    {
        if (env == null) return;
        var pids = Processus().ToList();
        Task.Run(() => Melangeur.Nommer(pids, Installation.CheminIcone));
    }

    /// <summary>L’entretien périodique : suspend puis décharge les onglets cachés depuis
    /// longtemps, mesure la mémoire, réannonce le VPN et cherche les mises à jour.</summary>
    private void EntretienSur()
    {
        if (Onglets.Any(o => o.Son)) NommerSon();
        var maintenant = DateTime.Now;
        foreach (var o in Onglets.ToArray())
        {
            if (!EstAffiche(o) && !o.Son && !EnPip(o))
            {
                var c = o.Vue?.CoreWebView2;
                if (c == null) continue;
                var passe = maintenant - o.CacheDepuis;
                if (DechargementEffectif > 0 && passe > TimeSpan.FromMinutes(DechargementEffectif))
                    Decharger(o);
                else if (VeilleEffective > 0
                    && passe > TimeSpan.FromSeconds(VeilleEffective)
                    && !c.IsSuspended)
                    Suspendre(c);
            }
        }
        MesurerMemoire();
        EntretienAjouts();
        if (enPip.Count > 0) EntretienPip();

        if (vpnEtat == "actif" && maintenant - vpnAnnonce > TimeSpan.FromMinutes(10) && env != null)
        { vpnAnnonce = maintenant; Reannoncer(); }
        if (Installation.EstInstallee && Reglages.MisesAJour && majPrete == null
            && maintenant - misesAJourVues > TimeSpan.FromHours(6))
            ChercherMiseAJour(true);
    }
}
