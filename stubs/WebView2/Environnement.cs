// Stands in for the Edge WebView2 renderer (Microsoft.Web.WebView2 package), which can't run here.
// It runs no script. This file: the environment, its profiles, extensions and cookies, kept in the
// user-data folder (cookies.json, extensions.json).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    readonly Dictionary<bool, CoreWebView2Profile> profils = [];
    HttpClient? client;
    int vues;
    internal WebProxy? Proxy;

    CoreWebView2Environment(string dossier, CoreWebView2EnvironmentOptions options) { UserDataFolder = dossier; Options = options; }

    public string UserDataFolder { get; }
    public CoreWebView2EnvironmentOptions Options { get; }
    public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

    /// <summary>
    /// The browser folder is ignored and no runtime is looked for, so this never fails with
    /// WebView2RuntimeNotFoundException, as the real method does when no runtime is installed; only
    /// a bad or unwritable data folder makes the task fail.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        try
        {
            string dossier = Path.GetFullPath(string.IsNullOrEmpty(userDataFolder) ? Path.Combine(Path.GetTempPath(), "WebView2.Donnees") : userDataFolder);
            Directory.CreateDirectory(dossier);
            return Task.FromResult(new CoreWebView2Environment(dossier, options ?? new()));
        }
        catch (Exception e) { return Task.FromException<CoreWebView2Environment>(e); }
    }

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

    /// <summary>
    /// The reason phrase is dropped in this stub, while the real response keeps it as ReasonPhrase.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        => new(Content, StatusCode, Headers);

    // No browser process runs behind the stand-in.
    public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos() => [];

    internal CoreWebView2Profile Profil(bool prive)
        => profils.TryGetValue(prive, out var p) ? p : profils[prive] = new CoreWebView2Profile(this, prive);

    internal void VueOuverte() => vues++;

    // The "browser process" ends with the environment's last view.
    internal void VueFermee(SynchronizationContext contexte)
    {
        if (--vues == 0) contexte.Post(_ => BrowserProcessExited?.Invoke(this, new()), null);
    }

    // Cookies are handled by the stand-in's store, redirects one by one; --proxy-server is honoured.
    internal HttpClient Client => client ??= Creer();
    HttpClient Creer()
    {
        var h = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false, UseProxy = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        var m = Regex.Match(Options.AdditionalBrowserArguments ?? "", @"--proxy-server=""?(?:https?://)?([^\s"";/]+)");
        if (m.Success) { h.Proxy = Proxy = new WebProxy("http://" + m.Groups[1].Value); h.UseProxy = true; }
        return new HttpClient(h);
    }

    // Installed extensions, in <userDataFolder>/extensions.json.
    string FichierExtensions => Path.Combine(UserDataFolder, "extensions.json");
    internal List<CoreWebView2BrowserExtension> Extensions()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(FichierExtensions))!.AsArray().OfType<JsonNode>()
                .Select(n => new CoreWebView2BrowserExtension(this, (string)n["id"]!, (string?)n["nom"] ?? "", (string?)n["dossier"] ?? "", (bool?)n["active"] ?? true))
                .ToList();
        }
        catch { return []; }
    }
    internal void Enregistrer(List<CoreWebView2BrowserExtension> liste)
        => File.WriteAllText(FichierExtensions, new JsonArray(liste.Select(e => (JsonNode)new JsonObject
        { ["id"] = e.Id, ["nom"] = e.Name, ["dossier"] = e.Dossier, ["active"] = e.IsEnabled }).ToArray()).ToJsonString());
}

public class CoreWebView2Profile
{
    readonly CoreWebView2Environment env;
    static readonly JsonDocumentOptions Souple = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    internal CoreWebView2Profile(CoreWebView2Environment env, bool prive)
    {
        this.env = env;
        Cookies = new(prive ? new Biscuits(null) : Biscuits.De(env.UserDataFolder));
    }

    internal CoreWebView2CookieManager Cookies { get; }
    public string DefaultDownloadFolderPath { get; set; }
    public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel { get; set; } = CoreWebView2TrackingPreventionLevel.Balanced;
    public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }

    /// <summary>
    /// The extension is only recorded in extensions.json with its name and folder; nothing from it
    /// is loaded, unlike WebView2, which installs it into the browser.
    /// </summary>
    public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
    {
        try { return Task.FromResult(Ajouter(extensionFolderPath)); }
        catch (Exception e) { return Task.FromException<CoreWebView2BrowserExtension>(e); }
    }

    public Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync()
        => Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(env.Options.AreBrowserExtensionsEnabled ? env.Extensions() : []);

    CoreWebView2BrowserExtension Ajouter(string chemin)
    {
        if (!env.Options.AreBrowserExtensionsEnabled) throw new InvalidOperationException("Browser extensions are not enabled.");
        string dossier = Path.GetFullPath(chemin).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var manifeste = JsonNode.Parse(File.ReadAllText(Path.Combine(dossier, "manifest.json")), null, Souple)!.AsObject();
        string nom = (string?)manifeste["name"] ?? "";
        if (nom.Trim().Length == 0) throw new InvalidDataException("manifest.json has no name.");
        var msg = Regex.Match(nom, "^__MSG_(.+)__$");
        // A message name is read in the browser's language first, then the default locale, then English.
        if (msg.Success)
            foreach (var langue in new[] { (env.Options.Language ?? "").Split('-')[0], (string?)manifeste["default_locale"] ?? "en", "en" })
                try
                {
                    var messages = JsonNode.Parse(File.ReadAllText(Path.Combine(dossier, "_locales", langue, "messages.json")), null, Souple)!.AsObject();
                    var trouve = messages.FirstOrDefault(p => p.Key.Equals(msg.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Value;
                    if ((string?)trouve?["message"] is { Length: > 0 } texte) { nom = texte; break; }
                }
                catch { }
        // The id: 32 letters a–p from the SHA-256 of the folder's full path.
        using var sha = SHA256.Create();
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(dossier));
        string id = new(h.Take(16).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }).ToArray());
        var ext = new CoreWebView2BrowserExtension(env, id, nom, dossier, true);
        var liste = env.Extensions();
        liste.RemoveAll(e => e.Id == id);
        liste.Add(ext);
        env.Enregistrer(liste);
        return ext;
    }
}

public class CoreWebView2BrowserExtension
{
    readonly CoreWebView2Environment env;
    internal CoreWebView2BrowserExtension(CoreWebView2Environment env, string id, string nom, string dossier, bool active)
    { this.env = env; Id = id; Name = nom; Dossier = dossier; IsEnabled = active; }

    internal string Dossier { get; }
    public string Id { get; }
    public string Name { get; }
    public bool IsEnabled { get; private set; }

    public Task EnableAsync(bool IsEnabled)
    {
        this.IsEnabled = IsEnabled;
        return Changer(l => l.FindAll(e => e.Id == Id).ForEach(e => e.IsEnabled = IsEnabled));
    }

    public Task RemoveAsync() => Changer(l => l.RemoveAll(e => e.Id == Id));

    Task Changer(Action<List<CoreWebView2BrowserExtension>> faire)
    {
        try { var l = env.Extensions(); faire(l); env.Enregistrer(l); return Task.CompletedTask; }
        catch (Exception e) { return Task.FromException(e); }
    }
}

/// <summary>
/// Only name, value, domain and path are kept; the real cookie also carries expiry, HttpOnly,
/// Secure and SameSite.
/// </summary>
public class CoreWebView2Cookie
{
    internal CoreWebView2Cookie(string nom, string valeur, string domaine, string chemin)
    { Name = nom; Value = valeur; Domain = domaine; Path = chemin; }
    public string Name { get; }
    public string Value { get; }
    public string Domain { get; }
    public string Path { get; }
}

public class CoreWebView2CookieManager
{
    internal CoreWebView2CookieManager(Biscuits magasin) => Magasin = magasin;
    internal Biscuits Magasin { get; }

    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        => Task.FromResult(string.IsNullOrEmpty(uri) ? Magasin.Tous.ToList()
            : Uri.TryCreate(uri, UriKind.Absolute, out var u) ? Magasin.Pour(u).ToList() : []);

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie) => Magasin.Poser(CopyCookie(cookie));

    public CoreWebView2Cookie CopyCookie(CoreWebView2Cookie cookieParam)
        => new(cookieParam.Name, cookieParam.Value, cookieParam.Domain, cookieParam.Path);
}

// A cookie store: one per user-data folder, kept in cookies.json; InPrivate ones stay in memory.
sealed class Biscuits(string? fichier)
{
    static readonly Dictionary<string, Biscuits> parDossier = [];
    List<CoreWebView2Cookie>? liste;

    internal static Biscuits De(string dossier)
    {
        lock (parDossier)
            return parDossier.TryGetValue(dossier, out var b) ? b : parDossier[dossier] = new Biscuits(System.IO.Path.Combine(dossier, "cookies.json"));
    }

    internal List<CoreWebView2Cookie> Tous => liste ??= Lire();

    List<CoreWebView2Cookie> Lire()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(fichier!))!.AsArray().OfType<JsonNode>()
                .Select(n => new CoreWebView2Cookie((string)n["name"]!, (string?)n["value"] ?? "", ((string?)n["domain"] ?? "").TrimStart('.'), (string?)n["path"] ?? "/"))
                .ToList();
        }
        catch { return []; }
    }

    void Sauver()
    {
        if (fichier == null) return;
        try
        {
            File.WriteAllText(fichier, new JsonArray(Tous.Select(c => (JsonNode)new JsonObject
            { ["name"] = c.Name, ["value"] = c.Value, ["domain"] = c.Domain, ["path"] = c.Path }).ToArray()).ToJsonString());
        }
        catch { }
    }

    static bool DuDomaine(string hote, string domaine)
        => hote.Equals(domaine, StringComparison.OrdinalIgnoreCase) || hote.EndsWith("." + domaine, StringComparison.OrdinalIgnoreCase);

    internal IEnumerable<CoreWebView2Cookie> Pour(Uri u)
        => Tous.Where(c => DuDomaine(u.Host, c.Domain.TrimStart('.')) && u.AbsolutePath.StartsWith(string.IsNullOrEmpty(c.Path) ? "/" : c.Path, StringComparison.Ordinal));

    internal string? EnteteCookie(Uri u)
    {
        var s = string.Join("; ", Pour(u).Select(c => c.Name + "=" + c.Value));
        return s.Length > 0 ? s : null;
    }

    internal void Poser(CoreWebView2Cookie c, bool efface = false)
    {
        Tous.RemoveAll(x => x.Name == c.Name && x.Domain.Equals(c.Domain, StringComparison.OrdinalIgnoreCase) && x.Path == c.Path);
        if (!efface) Tous.Add(c);
        Sauver();
    }

    // One Set-Cookie header: name=value; Domain; Path; Max-Age or Expires in the past deletes.
    internal void Recevoir(Uri u, string entete)
    {
        var parts = entete.Split(';');
        int egal = parts[0].IndexOf('=');
        if (egal <= 0) return;
        string domaine = u.Host, chemin = u.AbsolutePath.LastIndexOf('/') is > 0 and var i ? u.AbsolutePath[..i] : "/";
        bool efface = false;
        foreach (var a in parts.Skip(1))
        {
            var kv = a.Split(['='], 2);
            string k = kv[0].Trim().ToLowerInvariant(), v = kv.Length > 1 ? kv[1].Trim() : "";
            if (k == "domain" && v.Length > 0) domaine = v.TrimStart('.');
            else if (k == "path" && v.StartsWith("/")) chemin = v;
            else if (k == "max-age" && int.TryParse(v, out int s)) efface = s <= 0;
            else if (k == "expires" && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                efface = t < DateTime.UtcNow;
        }
        if (!DuDomaine(u.Host, domaine)) return;
        Poser(new CoreWebView2Cookie(parts[0][..egal].Trim(), parts[0][(egal + 1)..].Trim(), domaine, chemin), efface);
    }
}
