using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Garvadex;

sealed partial class Navigateur : Form
{
    private void ProposerSuggestions()
    {
        string texte = champ.Saisie.Text.Trim();
        if (texte.Length == 0) { suggestions.Visible = false; return; }
        string[] mots = texte.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lignes = new List<Suggestions.Ligne>();
        // « Aller à » que si ce qu'on écrit en est un (un nom de site, ou une URL) : sinon l'entrée doublonnait avec « Rechercher ».
        string allez = Resoudre(texte);
        // When the resolved target is just the search URL, the text is not an address, so only the
        // search line is offered.
        bool sansAller = allez == Reglages.Recherche(texte);
        lignes.Add(new(sansAller ? $"Rechercher « {texte} »" : $"Aller à {texte}", sansAller ? "" : allez, allez, sansAller ? "\uE721" : "\uE774"));
        foreach (JsonObject site in Sites(Raccourcis()))
        {
            string url = (string?)site["url"] ?? "", nom = (string?)site["nom"] ?? "";
            // Every typed word must appear in the name or the URL. Because of the first line, at
            // most three shortcuts are added.
            if (lignes.Count < 4 && mots.All((nom + " " + url).ToLowerInvariant().Contains))
                lignes.Add(new(nom, url, url, "\uE734"));
        }
        foreach (Historique.Entree h in Historique.Suggerer(texte, 8))
        {
            // History fills the list up to seven lines. Asking for eight leaves room for entries
            // skipped as duplicates.
            if (lignes.Count >= 7) break;
            // Un favori ou un raccourci déjà listé : pas deux fois sous le même nom.
            if (lignes.Any(l => Cle(l.Url) == Cle(h.u))) continue;
            lignes.Add(new(h.ti.Length > 0 ? h.ti : h.u, h.u, h.u, "\uE81C"));
        }
        Rectangle ecran = RectangleToClient(champ.RectangleToScreen(champ.ClientRectangle));
        suggestions.Montrer(lignes, ecran);
    }

    // --- Mode Studio : un DAW est ouvert, les onglets cachés s'endorment plus vite ---
    private bool StudioActif => Reglages.ModeStudio && dawOuvert != null;
    /// <summary>
    /// In Studio mode, hidden tabs sleep after 1 second and unload after 2 minutes, whatever the
    /// user's settings say.
    /// </summary>
    private int VeilleEffective => StudioActif ? 1 : Reglages.VeilleSecondes;
    private int DechargementEffectif => StudioActif ? 2 : Reglages.DechargementMinutes;

    // Un DAW ouvert ? On le reconnaît au nom de son processus.
    private void SurveillerStudio()
    {
        string? trouve = null;
        if (Reglages.ModeStudio)
            foreach (Process p in Process.GetProcesses())
                using (p)
                    if (trouve == null)
                    {
                        string nom = p.ProcessName;
                        foreach ((string processus, string logiciel, bool exact) in Daws)
                            if (exact ? nom.Equals(processus, StringComparison.OrdinalIgnoreCase) : nom.StartsWith(processus, StringComparison.OrdinalIgnoreCase)) { trouve = logiciel; break; }
                    }

        // The mode is updated only when the detected DAW changes, so the notice appears once per
        // opening. With Studio mode off, trouve stays null.
        if (trouve == dawOuvert) return;
        dawOuvert = trouve;
        MajStudio();
        if (trouve != null)
            bulle.Montrer($"Mode Studio : {trouve} est ouvert, les onglets cachés s'endorment tout de suite pour lui laisser la machine.");
    }

    private void MajStudio()
    {
        studio.Visible = StudioActif;
        studio.Aide = StudioActif ? $"Mode Studio actif : {dawOuvert}" : "Mode Studio";
        Disposer();
        // Passer en mode Studio, c'est tout de suite : pas attendre le dormeur normal.
        if (StudioActif)
            foreach (Onglet o in Onglets)
                if (!EstAffiche(o) && !o.Son && !EnPip(o) && o.Vue?.CoreWebView2 is { } c)
                {
                    c.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
                    if (!c.IsSuspended) Suspendre(c);
                }
        EnvoyerEtatAuxPagesInternes();
    }

    // Consommation du processus navigateur lui-même. CPU en pourcent de toute la machine, tous cœurs confondus.
    private void CompterRessources(long octets, TimeSpan cpu)
    {
        // 1048576 is 1024 × 1024, and the integer division truncates, so 1.9 MiB counts as 1.
        memoireMo = (int)(octets / 1048576);
        DateTime maintenant = DateTime.Now;
        // The first call only records a baseline, because the rate needs two samples. For example,
        // 500 ms of CPU over 1000 ms on 4 cores gives 500 / 1000 / 4 × 100 = 12.5 %. Math.Max
        // keeps the result from going below zero.
        if (cpuMesure != default) cpuPct = Math.Max(0, (cpu - cpuAvant).TotalMilliseconds / (maintenant - cpuMesure).TotalMilliseconds / Environment.ProcessorCount * 100);
        cpuAvant = cpu;
        cpuMesure = maintenant;
    }

    private void Limiter()
    {
        // Ordre de sacrifice : les onglets cachés, sans son et hors PiP, du plus anciennement caché au plus récent.
        var froids = Onglets.Where(o => !EstAffiche(o) && !o.Son && !EnPip(o) && o.Vue?.CoreWebView2 != null).OrderBy(o => o.CacheDepuis).ToList();
        // Above the memory cap, only the oldest cold tab is unloaded per call. Above the CPU cap,
        // every cold tab is suspended. A cap of 0 disables that check.
        if (Reglages.PlafondMemoire > 0 && memoireMo > Reglages.PlafondMemoire && froids.Count > 0)
            Decharger(froids[0]);
        if (Reglages.PlafondCpu > 0 && cpuPct > Reglages.PlafondCpu)
            foreach (Onglet o in froids)
                if (o.Vue?.CoreWebView2 is { IsSuspended: false } c) Suspendre(c);
    }

    private void MajLecteur()
    {
        lecteur.Visible = source != null;
        // Reading the audio state throws once the view is gone, and that case counts as a lost
        // source.
        try { lecteur.Temoin = source?.Vue.IsDocumentPlayingAudio == true; }
        catch { source = null; lecteur.Temoin = false; }
        if (source == null) panneauLecteur.Visible = false;
        Disposer();
        panneauLecteur.Invalidate();
    }

    private void MontrerLecteur()
    {
        if (source == null) return;
        Rectangle ecran = RectangleToClient(lecteur.RectangleToScreen(lecteur.ClientRectangle));
        int l = DA.S(this, 320);
        // The panel is 320 wide and right-aligned under the button, but never closer than 8 to the
        // left edge.
        panneauLecteur.SetBounds(Math.Max(DA.S(this, 8), ecran.Right - l), ecran.Bottom + DA.S(this, 6), l, DA.S(this, 112));
        panneauLecteur.Visible = true;
        panneauLecteur.BringToFront();
    }

    internal async Task LectureOuPause()
    {
        if (source == null) return;
        // If any media element is playing, all of them pause. Otherwise all of them play.
        try { await source.Vue.ExecuteScriptAsync("(()=>{const m=[...document.querySelectorAll('video,audio')];const joue=m.some(x=>!x.paused);m.forEach(x=>joue?x.pause():x.play());})()"); }
        catch { }
        // The page gets a moment to change state before the indicator is read again.
        await Task.Delay(300);
        MajLecteur();
    }

    // Les panneaux-service vivent à part des onglets : une vue chacun, créée à la demande.
    private string? PanneauDe(CoreWebView2 c) => vuesDePanneau.FirstOrDefault(p => p.Value.CoreWebView2 == c).Key;

    internal async void BasculerPanneau(string? id)
    {
        // Choosing the panel that is already open closes it.
        if (id == panneauOuvert) id = null;
        if (panneauOuvert != null && vuesDePanneau.TryGetValue(panneauOuvert, out WebView2? quittee)) quittee.Visible = false;
        panneauOuvert = id;
        foreach (Bouton b in boutonsDePanneau) b.Temoin = (string)b.Tag! == id;
        Animer();
        if (id == null) return;
        (string trouve, string titre, string url, string _) = Panneaux().FirstOrDefault(s => s.cle == id);
        // An unknown id leaves no panel open.
        if (trouve == null) { panneauOuvert = null; return; }
        titreDePanneau.Text = titre;
        if (!vuesDePanneau.TryGetValue(id, out WebView2? vue))
        {
            vue = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = DA.Nuit };
            vuesDePanneau[id] = vue;
            panneau.Controls.Add(vue);
            vue.BringToFront();
            // Reading Handle makes the window handle exist before initialization starts.
            _ = vue.Handle;
            // On failure the view and its id are dropped and the panel closes, so the next click
            // tries to create the view again.
            try { await vue.EnsureCoreWebView2Async(env); }
            catch { vuesDePanneau.Remove(id); vue.Dispose(); if (panneauOuvert == id) BasculerPanneau(null); return; }
            CoreWebView2 c = vue.CoreWebView2;
            AppliquerProfil(c);
            BrancherAjouts(null, c);
            c.NewWindowRequested += (_, e) => { e.Handled = true; Ouvrir(e.Uri, -1); }; // un lien ouvert ailleurs part dans un vrai onglet
            c.Navigate(url);
        }
        // During the await the user may have closed this panel or switched to another one. The
        // view is shown only if it is still the open panel.
        if (panneauOuvert != id) return;
        vue.Visible = true;
        vue.BringToFront();
        // A reopened panel may have been suspended or set to low memory while hidden.
        if (vue.CoreWebView2 is { } cc) { cc.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal; cc.Resume(); }
    }

    private void FermerPanneaux()
    {
        foreach (WebView2 v in vuesDePanneau.Values) v.Dispose();
        vuesDePanneau.Clear();
        panneauOuvert = null;
        foreach (Bouton b in boutonsDePanneau) b.Temoin = false;
        panneau.Width = 0;
        panneauLargeur = 0;
        source = null;
        MajLecteur();
    }

    // Reçoit l'image de fond choisie sur une page interne et l'enregistre.
    private async Task RecevoirFond(JsonObject m)
    {
        // Singleline lets the payload span line breaks. Group 1 is the format and group 2 is the
        // base64 data.
        Match d = Regex.Match((string?)m["image"] ?? "", @"^data:image/(png|jpeg|webp|gif);base64,(.+)$", RegexOptions.Singleline);
        if (!d.Success) { bulle.Montrer("Cette image n'est pas lisible : choisis un fichier JPG, PNG, WebP ou GIF."); return; }
        byte[] octets;
        // Data that is not valid base64 is dropped without a message.
        try { octets = Convert.FromBase64String(d.Groups[2].Value); } catch { return; }
        // The limit applies to the decoded bytes: 15 × 1024 × 1024.
        if (octets.Length > 15 * 1024 * 1024) { bulle.Montrer("Image trop lourde : 15 Mo au plus."); return; }
        Directory.CreateDirectory(DossierFichiers);
        // Ne jamais garder deux fonds.
        foreach (string vieux in Directory.GetFiles(DossierFichiers, "fond.*"))
            try { File.Delete(vieux); } catch { }
        // Le nom dépend du format annoncé par l'image.
        string nom = "fond." + (d.Groups[1].Value == "jpeg" ? "jpg" : d.Groups[1].Value);
        await File.WriteAllBytesAsync(Path.Combine(DossierFichiers, nom), octets);
        Reglages.Fond = "image";
        Reglages.FondFichier = nom;
        Reglages.FondVersion = DateTime.Now.Ticks; // relit l'image même si son adresse locale ne change pas
        Reglages.Enregistrer();
        EnvoyerEtatAuxPagesInternes();
    }

    // Ce qui se partage, en un seul morceau : raccourcis, accent, moteur. Le reste reste sur cet appareil.
    private JsonObject ProfilSynchro() => new()
    {
        ["Raccourcis"] = Raccourcis(),
        ["Accent"] = Reglages.Accent,
        ["Moteur"] = Reglages.Moteur,
    };

    // Après chaque changement de réglage : le profil est daté et son envoi programmé.
    private void ProfilChange()
    {
        string empreinte = ProfilSynchro().ToJsonString();
        if (empreinte == derniereEmpreinte) return; // un réglage qui bouge sans rien changer au profil : rien à envoyer
        derniereEmpreinte = empreinte;
        Reglages.SynchroDate = DateTimeOffset.Now.ToUnixTimeMilliseconds(); // c'est ici seulement qu'un profil devient plus récent que l'enregistrement
        Reglages.Enregistrer();
        // Each new change moves the send deadline to four seconds from now.
        if (Reglages.Synchro) synchroAEnvoyer = DateTime.Now.AddSeconds(4);
    }

    // Appelle l'API du profil avec le jeton du compte. Null si l'utilisateur n'est pas connecté.
    private async Task<HttpResponseMessage?> Appeler(HttpMethod methode, JsonObject? corps = null)
    {
        if (env == null) return null;
        // The token is read once and then reused. It is cleared when it is empty or refused with
        // 401, so the next call reads it again.
        jetonCompte ??= await Vpn.LireJeton(env, contenu);
        if (string.IsNullOrEmpty(jetonCompte)) { jetonCompte = null; synchroEtat = "Connecte-toi à ton compte GARVADEX (avec « Rester connecté ») pour synchroniser."; return null; }
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
        HttpRequestMessage requete = new(methode, ApiProfil) { Headers = { Authorization = new("Bearer", jetonCompte) } };
        if (corps != null) requete.Content = new StringContent(corps.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        // Every status comes back to the caller, who disposes the response. A timeout throws here,
        // and the callers catch it.
        HttpResponseMessage reponse = await http.SendAsync(requete);
        if (reponse.StatusCode == System.Net.HttpStatusCode.Unauthorized) { jetonCompte = null; synchroEtat = "Ta connexion à GARVADEX a expiré : reconnecte-toi sur boutique.example."; }
        return reponse;
    }

    // Récupère le profil : le plus récent des deux gagne.
    private async Task Synchroniser()
    {
        synchroVue = DateTime.Now;
        if (!Reglages.Synchro) return;
        try
        {
            using HttpResponseMessage? reponse = await Appeler(HttpMethod.Get);
            if (reponse == null || !reponse.IsSuccessStatusCode) return; // pas connecté, pas de compte, ou site inaccessible : on réessaiera
            JsonNode? d = JsonNode.Parse(await reponse.Content.ReadAsStringAsync());
            long dateDistante = (long?)d?["date"] ?? 0;
            // The remote profile wins only when its date is strictly newer. With equal dates,
            // nothing is pulled or pushed.
            if (dateDistante > Reglages.SynchroDate && d?["donnees"] is JsonObject donnees)
            {
                // L'autre appareil est plus récent : il gagne, complet, même s'il a vidé une liste.
                if (donnees["Raccourcis"] is JsonArray racc) Reglages.Raccourcis = racc.ToJsonString();
                if ((string?)donnees["Moteur"] is string moteur && Parametres.Moteurs.Any(x => x.nom == moteur)) Reglages.Moteur = moteur;
                if ((string?)donnees["Accent"] is string accent && Regex.IsMatch(accent, @"^#[0-9a-fA-F]{6}$") && accent != Reglages.Accent)
                { Reglages.Accent = accent; DA.Accent(accent); Invalidate(true); await RemettreScriptsGoogle(); }
                // Adopting the remote date leaves both sides equal, so the next pass neither pulls
                // nor pushes.
                Reglages.SynchroDate = dateDistante;
                Reglages.Enregistrer();
                // Recomputing the fingerprint from the pulled values keeps ProfilChange from
                // treating them as a local change, which would give them a new date and send them
                // back.
                derniereEmpreinte = ProfilSynchro().ToJsonString();
                MajEtoile();
            }
            else if (Reglages.SynchroDate > dateDistante) await EnvoyerProfil(); // ce compte ne connaît pas encore ces réglages
            synchroEtat = $"Synchronisé à {DateTime.Now:HH:mm}.";
        }
        catch { synchroEtat = "Synchronisation impossible pour l'instant."; }
        EnvoyerEtatAuxPagesInternes();
    }

    private async Task EnvoyerProfil()
    {
        if (!Reglages.Synchro) return;
        try
        {
            using HttpResponseMessage? reponse = await Appeler(HttpMethod.Put, new JsonObject { ["donnees"] = ProfilSynchro(), ["date"] = Reglages.SynchroDate });
            if (reponse == null) return;
            // The re-fetch then compares dates again, so a newer remote profile replaces this one
            // instead of being overwritten.
            if (reponse.StatusCode == System.Net.HttpStatusCode.Conflict) { await Synchroniser(); return; } // un autre ordinateur a envoyé plus récent entre-temps
            if (reponse.IsSuccessStatusCode) synchroEtat = $"Synchronisé à {DateTime.Now:HH:mm}.";
        }
        catch { synchroEtat = "Synchronisation impossible pour l'instant."; }
        EnvoyerEtatAuxPagesInternes();
    }

    // Mode vertical : les onglets vont dans une colonne à gauche et le haut disparaît.
    internal bool Verticale => Reglages.OngletsVerticaux;

    private void InitColonne()
    {
        colonne = new Colonne(this) { Dock = DockStyle.Left, Visible = false };
        Controls.Add(colonne);
    }

    // Après un changement d'accent ou de mode : le bandeau et la colonne sont redessinés tout entiers.
    internal void Redessiner() { bandeau.Invalidate(); colonne?.Invalidate(); }

    private void AppliquerDisposition()
    {
        SuspendLayout();
        bool v = Verticale;
        Control logis = v ? colonne! : this;
        if (barre.Parent != logis) logis.Controls.Add(barre); // la barre déménage
        // L'ordre du dockage dépend du mode : le dock intérieur d'abord.
        var s = new List<Control> { contenu, panneau, favoris };
        // In vertical mode the bar sits inside the column and is docked there instead.
        if (!v) s.Add(barre);
        s.AddRange(new Control[] { bandeau, colonne!, laterale });
        // Index 0 is in front and is docked last, so contenu takes the space the others leave.
        for (int i = 0; i < s.Count; i++) Controls.SetChildIndex(s[i], i);
        bandeau.Visible = !v && !pleinEcranActif;
        colonne!.Visible = v && !pleinEcranActif;
        contenu.BackColor = v ? DA.Fond : DA.Nuit; // l'interstice le long des vues est l'espace fenêtre
        // In horizontal mode Arrondir removes the rounded region left over from vertical mode.
        foreach (Onglet o in Onglets) if (!v) Arrondir(o.Vue);
        ResumeLayout();
        Echelle();
        PlacerVues();
        Redessiner();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Disposer();
    }

    private void DisposerEnColonne(int h, int x) // hauteur des boutons, marge à partir de la colonne
    {
        int haut = DA.S(this, 4), bouton = DA.S(this, 42), zone = barre.Width - 2 * x;
        champ.SetBounds(x, haut, Math.Max(0, zone), h);
        List<Control> fixes = new Control[] { reglages, historique, boutonTelechargements, boutonExtensions, boutonBloqueur, boutonPip, boutonOutils, vpn, lecteur, studio }.Where(b => b.Visible).ToList();
        // The nav buttons and the visible fixed buttons share the width, capped at 34 scaled. For
        // example, a zone of 300 with 7 fixed buttons gives 300 / 10 = 30.
        int w = Math.Min(DA.S(this, 34), zone / Math.Max(1, 3 + fixes.Count));
        // Chaque bouton laisse un petit jour avec le suivant.
        int pas = w - DA.S(this, 2);
        // À gauche : retour, avance, recharger ; à droite, les boutons visibles.
        int l = x;
        foreach (Control c in new[] { retour, avance, recharger }) { c.SetBounds(l, bouton, pas, h); l += w; }
        int d = barre.Width - x;
        foreach (Control c in fixes) { d -= pas; c.SetBounds(d, bouton, pas, h); d -= w - pas; }
        int gauche = d - l - DA.S(this, 6);
        // The memory label gets the gap only if it is at least 56 scaled. Otherwise its width is
        // 0.
        memoire.SetBounds(l, bouton, gauche >= DA.S(this, 56) ? gauche : 0, h); // entre les deux, s'il y a la place
        bulle.Placer();
        PlacerAjouts();
    }

    // Mode vertical : la vue a les coins arrondis ; sinon elle retrouve sa forme entière.
    private void Arrondir(WebView2? v)
    {
        if (v == null) return;
        Region? avant = v.Region;
        if (!Verticale)
        {
            if (avant != null) { v.Region = null; avant.Dispose(); }
            return;
        }
        using GraphicsPath? chemin = DA.Arrondi(new(0, 0, v.Width, v.Height), DA.S(this, 10), false);
        v.Region = new(chemin);
        // The old region is disposed only after the new one is in place.
        avant?.Dispose();
    }

    /// <summary>
    /// The profile comes from the first tab whose view is initialized. It is null while none is.
    /// </summary>
    private CoreWebView2Profile? Profil => Onglets.Select(o => o.Vue?.CoreWebView2).FirstOrDefault(c => c != null)?.Profile;
    private async Task<IReadOnlyList<CoreWebView2BrowserExtension>> ListeExtensions()
    {
        if (!extensionsActives) return Array.Empty<CoreWebView2BrowserExtension>();
        // A null profile yields an empty list.
        try { return await (Profil?.GetBrowserExtensionsAsync() ?? Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(Array.Empty<CoreWebView2BrowserExtension>())); }
        catch { return Array.Empty<CoreWebView2BrowserExtension>(); }
    }

    private async Task MajExtensions()
    {
        IReadOnlyList<CoreWebView2BrowserExtension> liste = await ListeExtensions();
        extensions = new(liste.Select(e => new JsonObject { ["id"] = e.Id, ["nom"] = e.Name, ["active"] = e.IsEnabled }).ToArray());
        boutonExtensions.Visible = extensionsActives && !Prive;
        Disposer();
    }

    // Nom tel que le manifeste le donne : s'il renvoie à un message, d'abord en français, puis la langue par défaut, puis l'anglais.
    private static string NomExtension(string dossier)
    {
        try
        {
            JsonNode m = JsonNode.Parse(File.ReadAllText(Path.Combine(dossier, "manifest.json")))!;
            string nom = (string?)m["name"] ?? Path.GetFileName(dossier);
            Match cle = Regex.Match(nom, @"^__MSG_(.+)__$");
            if (!cle.Success) return nom;
            foreach (string langue in new[] { "fr", (string?)m["default_locale"] ?? "en", "en" })
            {
                string fichier = Path.Combine(dossier, "_locales", langue, "messages.json");
                if (!File.Exists(fichier)) continue;
                // Message keys match regardless of case. An empty message moves on to the next
                // language.
                var message = (JsonNode.Parse(File.ReadAllText(fichier))!.AsObject()).FirstOrDefault(x => x.Key.Equals(cle.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                if ((string?)message.Value?["message"] is { Length: > 0 } texte) return texte;
            }
            return nom;
        }
        catch { return Path.GetFileName(dossier); }
    }

    private async Task<string?> Installer(string source, string nomDossier)
    {
        if (Profil is not { } p) return null;
        string cible = Path.Combine(DossierExtensions, nomDossier);
        // Pas d'évasion par « .. » hors du dossier des extensions.
        if (!Path.GetFullPath(cible).StartsWith(Path.GetFullPath(DossierExtensions), StringComparison.OrdinalIgnoreCase)) return null;
        // Reinstalling replaces the existing folder completely.
        if (Directory.Exists(cible)) Directory.Delete(cible, true);
        Copier(source, cible);
        try { return (await p.AddBrowserExtensionAsync(cible)).Name; } // manifest invalide : le profil refuse
        catch { Directory.Delete(cible, true); return null; }
    }

    private static void Copier(string de, string vers)
    {
        Directory.CreateDirectory(vers);
        // Existing files at the target are overwritten.
        foreach (string f in Directory.GetFiles(de)) File.Copy(f, Path.Combine(vers, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(de)) Copier(d, Path.Combine(vers, Path.GetFileName(d)));
    }
}
