// Stands in for the Edge WebView2 renderer (Microsoft.Web.WebView2 package), which can't run here.
// It runs no script: it loads documents (files, mapped hosts, extensions, HTTP), reads their title,
// keeps the history, raises the events and runs downloads. Everything happens on the control's UI
// thread; HTTP continuations come back to it.
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    readonly Control vue;
    readonly SynchronizationContext contexte;
    readonly CancellationTokenSource vie = new();
    readonly List<string> historique = [];
    int position = -1;
    readonly Dictionary<string, string> hotes = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Regex> filtres = [];
    readonly Dictionary<string, string> scripts = [];
    static int prochainScript;
    CancellationTokenSource? courant;   // the running load
    byte[]? favicon;                     // PNG
    bool ferme;

    internal CoreWebView2(Control vue, SynchronizationContext contexte, CoreWebView2Environment env, bool prive)
    {
        this.vue = vue; this.contexte = contexte;
        Environment = env; Profile = env.Profil(prive);
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Profile Profile { get; }
    public CoreWebView2CookieManager CookieManager => Profile.Cookies;
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public bool CanGoBack => position > 0;
    public bool CanGoForward => position < historique.Count - 1;
    public bool ContainsFullScreenElement { get; private set; }
    public bool IsDocumentPlayingAudio { get; private set; }
    public bool IsSuspended { get; private set; }
    public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }
    public List<string> MessagesRecus { get; } = [];

    public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
    public event EventHandler<object> ContainsFullScreenElementChanged;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<object> FaviconChanged;
    public event EventHandler<object> HistoryChanged;
    public event EventHandler<object> IsDocumentPlayingAudioChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<object> WindowCloseRequested;

    // ---- the UI thread ----
    internal bool Vivant => !ferme && !vue.IsDisposed;

    internal void Fermer() { ferme = true; courant = null; vie.Cancel(); }

    void Poster(Action a) => contexte.Post(_ =>
    {
        if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(contexte);
        if (Vivant) a();
    }, null);

    void Lever<T>(EventHandler<T>? h, T a) { if (Vivant) h?.Invoke(this, a); }

    // ---- navigation ----
    public void Navigate(string uri)
    {
        if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Invalid URI: " + uri, nameof(uri));
        IsSuspended = false;
        Poster(() => _ = Charger(uri, -1));
    }

    public void GoBack() { if (CanGoBack) { int i = position - 1; Poster(() => _ = Charger(historique[i], i)); } }
    public void GoForward() { if (CanGoForward) { int i = position + 1; Poster(() => _ = Charger(historique[i], i)); } }
    public void Reload() { if (position >= 0) { int i = position; Poster(() => _ = Charger(Source, i)); } }

    public void Stop()
    {
        if (courant == null) return;
        courant.Cancel(); courant = null;
        Poster(() => Lever(NavigationCompleted, new(false)));
    }

    // cible: the history entry the load goes to (back, forward, reload), or -1 for a new one.
    async Task Charger(string url, int cible)
    {
        var debut = new CoreWebView2NavigationStartingEventArgs(url);
        Lever(NavigationStarting, debut);
        if (debut.Cancel || !Vivant) return;
        courant?.Cancel();
        var ce = courant = CancellationTokenSource.CreateLinkedTokenSource(vie.Token);
        bool Actuel() => courant == ce && Vivant;
        Contenu? c = null;
        try
        {
            bool vs = url.StartsWith("view-source:", StringComparison.OrdinalIgnoreCase);
            string adresse = vs ? url.Substring(12) : url;
            var u = new Uri(adresse);
            if (Filtre(u.AbsoluteUri))
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs(u.AbsoluteUri);
                Lever(WebResourceRequested, e);
                if (e.Response is { } r)
                    c = new Contenu { Statut = r.StatusCode, Flux = r.Content, Page = true, Adresse = u, Type = r.Entete("Content-Type") };
            }
            c ??= await Obtenir(u, ce.Token, true);
            if (!Actuel()) return;
            if (c.Statut is < 200 or >= 400) { Valider(vs ? url : c.Adresse.AbsoluteUri, "", cible, false); return; }
            if (!c.Page && !vs) { courant = null; await Telecharger(c); return; }
            string html = "";
            if (c.Flux != null)
            {
                var m = Regex.Match(c.Type ?? "", @"charset=""?([\w-]+)", RegexOptions.IgnoreCase);
                Encoding enc = Encoding.UTF8;
                try { if (m.Success) enc = Encoding.GetEncoding(m.Groups[1].Value); } catch { }
                html = await new StreamReader(c.Flux, enc, true).ReadToEndAsync();
            }
            if (!Actuel()) return;
            if (vs) { Valider(url, adresse, cible, true); return; }
            var titre = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string source = c.Adresse.AbsoluteUri;
            Valider(source, titre.Success ? Regex.Replace(WebUtility.HtmlDecode(titre.Groups[1].Value), @"\s+", " ").Trim() : "", cible, true);
            // The page's src= resources that a filter catches are announced (never fetched).
            if (filtres.Count > 0)
                foreach (Match s in Regex.Matches(html, @"\bsrc\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase))
                    if (Uri.TryCreate(c.Adresse, WebUtility.HtmlDecode(s.Groups[1].Success ? s.Groups[1].Value : s.Groups[2].Value), out var r) && Filtre(r.AbsoluteUri))
                        Lever(WebResourceRequested, new(r.AbsoluteUri));
            // Only the site's /favicon.ico is tried here; WebView2 also uses the icon a page
            // declares in its link tags.
            if (c.Adresse.Scheme is "http" or "https") await Icone(c.Adresse, source);
        }
        catch (Exception) when (Actuel())
        {
            Valider(url, "", cible, false);
        }
        catch { }
        finally
        {
            if (courant == ce) courant = null;
            c?.Dispose();
        }
    }

    // Commits a load: address, title, history, then the events.
    void Valider(string source, string titre, int cible, bool ok)
    {
        courant = null;
        Source = source; DocumentTitle = titre;
        if (cible >= 0 && cible < historique.Count) historique[position = cible] = source;
        else
        {
            // A new navigation drops the forward entries; the same address again adds none.
            historique.RemoveRange(position + 1, historique.Count - position - 1);
            if (position < 0 || historique[position] != source) { historique.Add(source); position++; }
        }
        vue.Invalidate();
        Lever(SourceChanged, new());
        Lever(HistoryChanged, null!);
        Lever(DocumentTitleChanged, null!);
        Lever(NavigationCompleted, new(ok));
    }

    sealed class Contenu : IDisposable
    {
        public int Statut = 200;
        public string? Type, Nom;
        public Stream? Flux;
        public long? Taille;
        public bool Page;
        public Uri Adresse = null!;
        public HttpResponseMessage? Http;
        public void Dispose() { Flux?.Dispose(); Http?.Dispose(); }
    }

    // Status 0 is a failed fetch, 404 a missing file.
    async Task<Contenu> Obtenir(Uri u, CancellationToken jeton, bool auth)
    {
        string? dossier = null;
        bool page = true;
        if (u.Scheme is "http" or "https" && hotes.TryGetValue(u.Host, out var d)) dossier = d;
        else if (u.Scheme == "chrome-extension")
            dossier = Environment.Options.AreBrowserExtensionsEnabled ? Environment.Extensions().FirstOrDefault(e => e.IsEnabled && e.Id.Equals(u.Host, StringComparison.OrdinalIgnoreCase))?.Dossier : null;
        else if (u.IsFile) page = false;
        else if (u.Scheme is "http" or "https") return await Http(u, jeton, auth);
        else if (u.AbsoluteUri == "about:blank") return new Contenu { Adresse = u, Page = true };
        else return new Contenu { Statut = 0, Adresse = u };
        if (!u.IsFile && dossier == null) return new Contenu { Statut = 404, Adresse = u };
        string chemin = u.IsFile ? u.LocalPath : Path.Combine(dossier!, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
        if (!File.Exists(chemin)) return new Contenu { Statut = 404, Adresse = u };
        string ext = Path.GetExtension(chemin).ToLowerInvariant();
        return new Contenu { Adresse = u, Flux = File.OpenRead(chemin), Taille = new FileInfo(chemin).Length, Nom = Path.GetFileName(chemin),
            Page = page || ext is ".html" or ".htm", Type = ext is ".html" or ".htm" ? "text/html" : null };
    }

    async Task<Contenu> Http(Uri u, CancellationToken jeton, bool auth)
    {
        var biscuits = CookieManager.Magasin;
        string? autorisation = null, autorisationProxy = null;
        var essais = new HashSet<int>();
        for (int sauts = 0; ;)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, u);
            if (biscuits.EnteteCookie(u) is { } bc) req.Headers.TryAddWithoutValidation("Cookie", bc);
            if (autorisation != null) req.Headers.TryAddWithoutValidation("Authorization", autorisation);
            if (autorisationProxy != null) req.Headers.TryAddWithoutValidation("Proxy-Authorization", autorisationProxy);
            HttpResponseMessage rep;
            try { rep = await Environment.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, jeton); }
            catch (HttpRequestException) { return new Contenu { Statut = 0, Adresse = u }; }
            jeton.ThrowIfCancellationRequested();
            if (rep.Headers.TryGetValues("Set-Cookie", out var sc)) foreach (var s in sc) biscuits.Recevoir(u, s);
            int code = (int)rep.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308 && rep.Headers.Location is { } loc && ++sauts < 20)
            {
                rep.Dispose();
                u = loc.IsAbsoluteUri ? loc : new Uri(u, loc);
                continue;
            }
            // A Basic challenge asks the handlers once, then the request goes again with their answer.
            string? defi = (code == 401 || code == 407) && rep.Headers.TryGetValues(code == 401 ? "WWW-Authenticate" : "Proxy-Authenticate", out var v) ? string.Join(", ", v) : null;
            if (auth && defi != null && Regex.IsMatch(defi, @"\bBasic\b", RegexOptions.IgnoreCase) && essais.Add(code))
            {
                // A proxy's challenge names the proxy, as WebView2 does, not the page.
                var a = new CoreWebView2BasicAuthenticationRequestedEventArgs(code == 407 && Environment.Proxy != null ? Environment.Proxy.Address.AbsoluteUri : u.AbsoluteUri);
                Lever(BasicAuthenticationRequested, a);
                await a.Attendre();
                jeton.ThrowIfCancellationRequested();
                if (!a.Cancel)
                {
                    rep.Dispose();
                    string jetonBasic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(a.Response.UserName + ":" + a.Response.Password));
                    if (code == 401) autorisation = jetonBasic;
                    else
                    {
                        autorisationProxy = jetonBasic;
                        if (Environment.Proxy != null) Environment.Proxy.Credentials = new NetworkCredential(a.Response.UserName, a.Response.Password);
                    }
                    continue;
                }
            }
            var c = new Contenu { Statut = code, Http = rep, Adresse = u, Taille = rep.Content.Headers.ContentLength };
            string? media = null, disposition = null;
            try
            {
                var ct = rep.Content.Headers.ContentType;
                c.Type = ct?.ToString(); media = ct?.MediaType;
                var cd = rep.Content.Headers.ContentDisposition;
                disposition = cd?.DispositionType;
                c.Nom = (cd?.FileNameStar ?? cd?.FileName)?.Trim('"');
            }
            catch { }
            c.Page = !"attachment".Equals(disposition, StringComparison.OrdinalIgnoreCase)
                && (media == null || media.Equals("text/html", StringComparison.OrdinalIgnoreCase) || media.Equals("application/xhtml+xml", StringComparison.OrdinalIgnoreCase));
            c.Flux = await rep.Content.ReadAsStreamAsync();
            return c;
        }
    }

    // The site's /favicon.ico, kept as PNG when it is an image.
    async Task Icone(Uri page, string source)
    {
        byte[]? png = null;
        try
        {
            using var c = await Obtenir(new Uri(page.GetLeftPart(UriPartial.Authority) + "/favicon.ico"), vie.Token, false);
            if (c.Statut == 200 && c.Flux != null)
            {
                var brut = new MemoryStream();
                await c.Flux.CopyToAsync(brut);
                brut.Position = 0;
                Image image;
                try { image = Image.FromStream(brut); }
                catch { brut.Position = 0; image = new Icon(brut).ToBitmap(); }
                using (image)
                {
                    var sortie = new MemoryStream();
                    image.Save(sortie, ImageFormat.Png);
                    png = sortie.ToArray();
                }
            }
        }
        catch { }
        if (!Vivant || Source != source || (png == null && favicon == null)) return;
        favicon = png;
        Lever(FaviconChanged, null!);
    }

    /// <summary>
    /// The format is ignored here: the bytes are always the PNG kept from /favicon.ico, whereas
    /// WebView2 returns the icon in the PNG or JPEG format asked for.
    /// </summary>
    public Task<Stream> GetFaviconAsync(CoreWebView2FaviconImageFormat format)
        => Task.FromResult<Stream>(favicon == null ? null! : new MemoryStream(favicon, false));

    // ---- downloads ----
    async Task Telecharger(Contenu c)
    {
        string nom = Nom(c.Nom) ?? Nom(Uri.UnescapeDataString(c.Adresse.Segments.LastOrDefault() ?? "")) ?? "download";
        string dossier = string.IsNullOrEmpty(Profile.DefaultDownloadFolderPath)
            ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads") : Profile.DefaultDownloadFolderPath;
        string chemin = Path.Combine(dossier, nom);
        for (int i = 1; File.Exists(chemin); i++) chemin = Path.Combine(dossier, $"{Path.GetFileNameWithoutExtension(nom)} ({i}){Path.GetExtension(nom)}");
        var op = new CoreWebView2DownloadOperation(c.Adresse.AbsoluteUri, c.Taille is >= 0 ? (ulong)c.Taille : null, chemin, vie.Token);
        var a = new CoreWebView2DownloadStartingEventArgs(op);
        Lever(DownloadStarting, a);
        // The navigation ends here; the current page stays.
        Lever(NavigationCompleted, new(false));
        if (a.Cancel || !Vivant) return;
        op.ResultFilePath = a.ResultFilePath;
        var flux = c.Flux!; c.Flux = null;
        var http = c.Http; c.Http = null;
        using (http) await op.Copier(flux, this);
    }

    static string? Nom(string? n)
    {
        if (n == null) return null;
        foreach (char x in Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|")) n = n.Replace(x, '_');
        n = n.Trim().Trim('.');
        return n.Length > 0 ? n : null;
    }

    // ---- mappings and filters ----
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => hotes[hostName] = Path.GetFullPath(folderPath);

    /// <summary>
    /// The mapping above ignores its access kind here, while WebView2 uses it to decide whether
    /// pages from other origins may load the folder's files.
    /// </summary>
    public void ClearVirtualHostNameToFolderMapping(string hostName) => hotes.Remove(hostName);

    /// <summary>
    /// The resource context is ignored here, so a filter matches every kind of request; WebView2
    /// limits it to the context given.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        => filtres.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline));

    bool Filtre(string uri) => filtres.Any(f => f.IsMatch(uri));

    // ---- no script engine ----
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
    /// <summary>
    /// This call and ExecuteScriptAsync above answer fixed text without running anything, whereas
    /// WebView2 runs the script or the DevTools Protocol method and returns its JSON result.
    /// </summary>
    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");

    /// <summary>
    /// The script is only kept under a new id and is never run here; WebView2 runs it in every new
    /// document before the page's own scripts.
    /// </summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        string id = "script-" + Interlocked.Increment(ref prochainScript);
        scripts[id] = javaScript;
        return Task.FromResult(id);
    }

    public void RemoveScriptToExecuteOnDocumentCreated(string id) => scripts.Remove(id);

    /// <summary>
    /// The message is only appended to MessagesRecus here; WebView2 delivers it to the page's
    /// script as a message event.
    /// </summary>
    public void PostWebMessageAsJson(string webMessageAsJson) => MessagesRecus.Add(webMessageAsJson);

    /// <summary>
    /// The format argument is ignored and the preview is always written as PNG from the control's
    /// own drawing, whereas WebView2 captures the rendered page in the chosen format.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        try
        {
            using var image = new Bitmap(Math.Max(1, vue.Width), Math.Max(1, vue.Height));
            vue.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(imageStream, ImageFormat.Png);
            return Task.CompletedTask;
        }
        catch (Exception e) { return Task.FromException(e); }
    }

    // Only a hidden view suspends.
    public Task<bool> TrySuspendAsync() => Task.FromResult(IsSuspended = Vivant && !vue.Visible);
    public void Resume() => IsSuspended = false;

    // ---- what a page's script would do ----
    public void PosterMessage(string json) { string s = Source; Poster(() => Lever(WebMessageReceived, new(s, json))); }
    public void JouerSon(bool son) => Poster(() => { IsDocumentPlayingAudio = son; Lever(IsDocumentPlayingAudioChanged, null!); });
    public void PleinEcran(bool plein) => Poster(() => { ContainsFullScreenElement = plein; Lever(ContainsFullScreenElementChanged, null!); });
    public void DemanderFermeture() => Poster(() => Lever(WindowCloseRequested, null!));

    public void OuvrirFenetre(string url, CoreWebView2WindowFeatures traits) => Poster(async () =>
    {
        try
        {
            var a = new CoreWebView2NewWindowRequestedEventArgs(url, traits ?? new());
            Lever(NewWindowRequested, a);
            await a.Attendre();
            a.NewWindow?.Navigate(url);
        }
        catch { }
    });
}

public class CoreWebView2DownloadOperation
{
    readonly CancellationTokenSource arret;
    TaskCompletionSource<bool>? reprise;
    bool pause, annule;

    internal CoreWebView2DownloadOperation(string uri, ulong? total, string chemin, CancellationToken vie)
    {
        Uri = uri; TotalBytesToReceive = total; ResultFilePath = chemin;
        arret = CancellationTokenSource.CreateLinkedTokenSource(vie);
        arret.Token.Register(() => reprise?.TrySetResult(true));
    }

    public string Uri { get; }
    public long BytesReceived { get; private set; }
    public ulong? TotalBytesToReceive { get; }
    public string ResultFilePath { get; internal set; }
    public CoreWebView2DownloadState State { get; private set; }
    public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
    /// <summary>
    /// This is true here only for a paused download still in progress, whereas WebView2 reports
    /// whether an interrupted download can be resumed.
    /// </summary>
    public bool CanResume => State == CoreWebView2DownloadState.InProgress && pause;
    public event EventHandler<object> BytesReceivedChanged;
    public event EventHandler<object> StateChanged;

    /// <summary>
    /// A pause here only sets a flag: State stays InProgress and no StateChanged is raised, whereas
    /// WebView2 moves a paused download to Interrupted with the reason UserPaused.
    /// </summary>
    public void Pause() { if (State == CoreWebView2DownloadState.InProgress) pause = true; }
    public void Resume() { pause = false; reprise?.TrySetResult(true); }
    public void Cancel() { if (State == CoreWebView2DownloadState.InProgress && !annule) { annule = true; arret.Cancel(); } }

    // 64 KB chunks; a pause holds before the next one.
    internal async Task Copier(Stream source, CoreWebView2 vue)
    {
        bool fini = false;
        try
        {
            using (source)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath)!);
                using var dest = new FileStream(ResultFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                var tampon = new byte[65536];
                while (true)
                {
                    while (pause && !arret.IsCancellationRequested) { reprise = new(); await reprise.Task; }
                    arret.Token.ThrowIfCancellationRequested();
                    int n = 0, lu;
                    while (n < tampon.Length && (lu = await source.ReadAsync(tampon, n, tampon.Length - n, arret.Token)) > 0) n += lu;
                    arret.Token.ThrowIfCancellationRequested();
                    if (n == 0) break;
                    dest.Write(tampon, 0, n);
                    BytesReceived += n;
                    // A timer between chunks: the UI loop runs, so a pause or cancel can land.
                    await Task.Delay(1);
                    if (vue.Vivant) BytesReceivedChanged?.Invoke(this, null!);
                }
            }
            fini = true;
        }
        catch { }
        if (!fini) try { File.Delete(ResultFilePath); } catch { }
        if (!vue.Vivant) return;
        State = fini ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted;
        if (annule) InterruptReason = CoreWebView2DownloadInterruptReason.UserCanceled;
        StateChanged?.Invoke(this, null!);
    }
}
