// Stands in for GARVADEX's account server, which can't be reached here: sign-in (cookie `jeton`),
// the browser's profile, the VPN announcement and the version offered for updates. An HttpListener
// on 127.0.0.1, started from the command line (port as argument) or in-process by the tests.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Compte;

public sealed class Serveur : IDisposable
{
    readonly HttpListener ecoute = new();
    readonly string version, paquet, relais;
    readonly Dictionary<string, string> comptes = [];       // jeton → compte
    readonly Dictionary<string, JsonObject> profils = [];   // compte → { donnees, date }
    readonly Dictionary<string, string> motsDePasse = [];   // compte → mot de passe du relais

    public string Adresse { get; }

    Serveur(int port, string version, string paquet, string? relais)
    {
        Adresse = $"http://127.0.0.1:{port}";
        this.version = version; this.paquet = paquet; this.relais = relais ?? $"127.0.0.1:{port}";
    }

    /// <summary>Starts the server on 127.0.0.1:port. paquet: the file served as the update package;
    /// relais: the host:port handed out as VPN relay (the server's own when none).</summary>
    public static Serveur Demarrer(int port, string version, string paquet, string? relais = null)
    {
        var s = new Serveur(port, version, paquet, relais);
        s.ecoute.Prefixes.Add(s.Adresse + "/");
        s.ecoute.Start();
        // Off the caller's thread: a test's UI thread may block on a request.
        Task.Run(s.Ecouter);
        return s;
    }

    // Compte.exe PORT [VERSION] [PAQUET] [RELAIS]
    static void Main(string[] args)
    {
        using var s = Demarrer(int.Parse(args[0]), args.Length > 1 ? args[1] : "1.0.0", args.Length > 2 ? Path.GetFullPath(args[2]) : "", args.Length > 3 ? args[3] : null);
        Console.WriteLine($"Serveur du compte GARVADEX sur {s.Adresse} ; Ctrl+C pour l'arrêter.");
        // Serves until the process is ended, whatever its input.
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => ecoute.Close();

    // One request at a time, so the tables need no lock.
    async Task Ecouter()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await ecoute.GetContextAsync(); } catch { return; }
            try { Repondre(c.Request, c.Response); } catch { c.Response.StatusCode = 500; }
            try { c.Response.Close(); } catch { }
        }
    }

    void Repondre(HttpListenerRequest q, HttpListenerResponse r)
    {
        string chemin = q.Url.AbsolutePath, nomPaquet = "/paquet/" + Path.GetFileName(paquet);
        if (chemin == "/connexion" && q.QueryString["nom"] is { Length: > 0 } nom)
        {
            string jeton = Guid.NewGuid().ToString("N");
            comptes[jeton] = nom;
            r.AddHeader("Set-Cookie", $"jeton={jeton}; Path=/");
            Ecrire(r, $"<html><head><title>Connecté : {WebUtility.HtmlEncode(nom)}</title></head><body>Tu es connecté à ton compte GARVADEX.</body></html>", "text/html");
            return;
        }
        if (chemin == "/api/navigateur/version")
        { Ecrire(r, new JsonObject { ["version"] = version, ["paquet"] = Adresse + nomPaquet }.ToJsonString()); return; }
        if (chemin == nomPaquet && File.Exists(paquet))
        {
            r.ContentType = "application/octet-stream";
            byte[] octets = File.ReadAllBytes(paquet);
            r.OutputStream.Write(octets, 0, octets.Length);
            return;
        }
        if (!chemin.StartsWith("/api/navigateur/")) { r.StatusCode = 404; return; }
        string? auth = q.Headers["Authorization"];
        if (auth == null || !auth.StartsWith("Bearer ") || !comptes.TryGetValue(auth.Substring(7).Trim(), out string? compte))
        { r.StatusCode = 401; return; }
        switch (q.HttpMethod + " " + chemin)
        {
            case "GET /api/navigateur/profil":
                // Un compte sans profil : date 0, tout profil local est plus récent.
                Ecrire(r, (profils.TryGetValue(compte, out var p) ? p : new JsonObject { ["date"] = 0 }).ToJsonString());
                break;
            case "PUT /api/navigateur/profil":
                using (var lecteur = new StreamReader(q.InputStream, Encoding.UTF8))
                {
                    var corps = JsonNode.Parse(lecteur.ReadToEnd());
                    long date = (long?)corps?["date"] ?? 0;
                    if (profils.TryGetValue(compte, out var tenu) && date < (long)tenu["date"]!) { r.StatusCode = 409; return; }
                    profils[compte] = new JsonObject { ["donnees"] = corps?["donnees"]?.DeepClone(), ["date"] = date };
                    Ecrire(r, profils[compte].ToJsonString());
                }
                break;
            case "POST /api/navigateur/vpn":
                if (!motsDePasse.TryGetValue(compte, out string? mdp)) motsDePasse[compte] = mdp = Guid.NewGuid().ToString("N");
                Ecrire(r, new JsonObject { ["relais"] = relais, ["identifiant"] = compte, ["motDePasse"] = mdp }.ToJsonString());
                break;
            default: r.StatusCode = 404; break;
        }
    }

    static void Ecrire(HttpListenerResponse r, string texte, string type = "application/json")
    {
        r.ContentType = type + "; charset=utf-8";
        byte[] octets = Encoding.UTF8.GetBytes(texte);
        r.OutputStream.Write(octets, 0, octets.Length);
    }
}
