/*
 * Tests account-linked profile sync and VPN end to end. Each test starts a local account server on
 * a free port, a raw loopback relay and a browser window that reads the server's address from
 * parametres.json. The relay's replies depend on the static attendu, and the headers it sees for
 * site.exemple go into recus; the relay thread and the test share both. A test first clears the
 * sign-in cookie through the relay's /effacer and signs in through the server's /connexion page.
 * It then drives the window by member name and checks its state against the server's API.
 * Restarting the server on the same port gives a server that no longer knows the window's token.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Compte;
using Garvadex;
using Microsoft.Web.WebView2.Core;

namespace Garvadex.Tests;

/// <summary>Profile sync and VPN against the account server stand-in, started here on loopback.</summary>
public class CompteTests
{
    /// <summary>
    /// Without a cookie container, the Set-Cookie from /connexion stays readable in the response
    /// headers and is never sent again. This keeps the device that Jeton simulates separate from
    /// the window's own sign-in.
    /// </summary>
    static readonly HttpClient http = new(new HttpClientHandler { UseCookies = false });
    // What the relay wants in Proxy-Authorization, and the requests a site got through it.
    static string attendu = "-";
    static readonly List<string> recus = [];

    // A raw loopback relay: /effacer deletes the sign-in cookie; as the relay, site.exemple answers
    // 401, anything else 407 until the relay's credentials come.
    static TcpListener Relais(out string adresse) => Essai.Relais(tete =>
    {
        // The lock is needed because this callback runs off the test thread, while the test reads
        // recus under the same lock.
        if (tete.Contains("site.exemple")) lock (recus) recus.Add(tete);
        // The order of checks matters: site.exemple is tested before the credentials, so a site
        // request gets 401 even if it carries the relay's credentials. That lets the test see
        // whether the browser answered a site's challenge with them.
        string r = tete.Contains("/effacer") ? "200 OK\r\nSet-Cookie: jeton=; Max-Age=0; Path=/"
            : tete.Contains("site.exemple") ? "401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"site\""
            : tete.Contains("Proxy-Authorization: " + attendu) ? "200 OK"
            : "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"GARVADEX\"";
        // The title is the first three characters of the status, such as "200" or "407", and this
        // is the title that Aller waits for.
        string corps = $"<title>{r.Substring(0, 3)}</title>";
        // The body is ASCII, so its length in characters equals Content-Length in bytes.
        // Connection: close ends each exchange after one reply.
        return $"HTTP/1.1 {r}\r\nContent-Type: text/html\r\nContent-Length: {corps.Length}\r\nConnection: close\r\n\r\n{corps}";
    }, out adresse);

    /// <summary>
    /// The server address is written before the window opens, and garderReglages: true keeps that
    /// file instead of starting from fresh settings.
    /// </summary>
    static Navigateur Ouvrir(Serveur s)
    {
        Directory.CreateDirectory(Essai.Dossier);
        File.WriteAllText(Path.Combine(Essai.Dossier, "parametres.json"), new JsonObject { ["Serveur"] = s.Adresse }.ToJsonString());
        return Essai.Ouvrir(garderReglages: true);
    }

    static Onglet Aller(Navigateur nav, string url, string titre)
    {
        // Aller waits until the tab exists and its title equals titre; the url is the failure
        // message if it never does.
        var t = (Task<Onglet>)Essai.Appeler(nav, "Ouvrir", url, -1)!;
        Assert.True(Essai.Attendre(() => t.IsCompleted && t.Result.Titre == titre), url);
        return t.Result;
    }

    // Another device of the same account, through the server's API.
    static string Jeton(Serveur s, string nom)
        => Task.Run(() => http.GetAsync(s.Adresse + "/connexion?nom=" + nom)).Result.Headers.GetValues("Set-Cookie").First().Split(';')[0].Substring(6);

    /// <summary>
    /// POST goes to /vpn and every other method to /profil, with the token as a Bearer header. The
    /// result is the status and the parsed body, or null when the body is empty.
    /// </summary>
    static (int code, JsonNode? d) Api(Serveur s, string methode, string jeton, JsonNode? corps = null)
    {
        var q = new HttpRequestMessage(new HttpMethod(methode), s.Adresse + "/api/navigateur/" + (methode == "POST" ? "vpn" : "profil"))
        { Headers = { Authorization = new("Bearer", jeton) }, Content = corps == null ? null : new StringContent(corps.ToJsonString()) };
        // Task.Run keeps the send off the calling thread's synchronization context, so .Result
        // does not block a thread that a continuation would need.
        var r = Task.Run(() => http.SendAsync(q)).Result;
        var texte = r.Content.ReadAsStringAsync().Result;
        return ((int)r.StatusCode, texte.Length > 0 ? JsonNode.Parse(texte) : null);
    }

    /// <summary>
    /// The date is in Unix milliseconds and decides which copy is newer: a higher date on the
    /// server wins over a local change.
    /// </summary>
    static JsonObject Profil(string raccourci, string moteur, long date) => new()
    {
        ["donnees"] = new JsonObject { ["Raccourcis"] = new JsonArray(new JsonObject { ["type"] = "site", ["nom"] = raccourci, ["url"] = "https://ailleurs.example/" }), ["Accent"] = "#123456", ["Moteur"] = moteur },
        ["date"] = date,
    };

    /// <summary>
    /// Poser sets a private instance field; a wrong name makes the null-forgiven lookup throw.
    /// </summary>
    static void Poser(object o, string champ, object v) => o.GetType().GetField(champ, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(o, v);

    /// <summary>
    /// A null argument string becomes "", so DoesNotContain still works once no proxy argument is
    /// set.
    /// </summary>
    static string Arguments(Navigateur nav) => Essai.Lire<CoreWebView2Environment>(nav, "env").Options.AdditionalBrowserArguments ?? "";

    [Fact]
    public void LeProfilSuitLeCompte() => Essai.Sur(() =>
    {
        // The relay is needed here even without the VPN. Cookies are scoped by host and not by
        // port, so /effacer on the loopback host removes the jeton cookie that the server set.
        var relais = Relais(out var adresseRelais);
        // The port is kept so that the server can later be restarted at the same address.
        int port = Essai.PortLibre();
        var s = Serveur.Demarrer(port, "1.0.0", "");
        var nav = Ouvrir(s);
        try
        {
            Aller(nav, $"http://{adresseRelais}/effacer", "200");
            // Turning Synchro on while signed out only leaves a prompt to sign in.
            Essai.Attendre(nav, "Changer", "Synchro", JsonValue.Create(true));
            Assert.StartsWith("Connecte-toi", Essai.Lire<string>(nav, "synchroEtat"));

            Aller(nav, s.Adresse + "/connexion?nom=ana", "Connecté : ana");
            string autre = Jeton(s, "ana");
            // Another device stores a profile dated now, which is newer than the window's, so the
            // next Synchroniser must adopt its engine, accent and shortcut.
            Api(s, "PUT", autre, Profil("Ailleurs", "qwant", DateTimeOffset.Now.ToUnixTimeMilliseconds()));
            Essai.Attendre(nav, "Synchroniser");
            Assert.Equal(("qwant", "#123456"), (nav.Reglages.Moteur, nav.Reglages.Accent));
            Assert.Contains("Ailleurs", nav.Reglages.Raccourcis);
            Assert.StartsWith("Synchronisé", Essai.Lire<string>(nav, "synchroEtat"));

            // A star: the profile goes about four seconds later, at a maintenance tick.
            Essai.Appeler(nav, "BasculerFavori");
            // A star schedules the send three to a little over four seconds ahead; the upper bound
            // of 4.1 allows for time spent since the call.
            Assert.InRange((Essai.Lire<DateTime?>(nav, "synchroAEnvoyer")!.Value - DateTime.Now).TotalSeconds, 3, 4.1);
            // Moving the deadline one second into the past lets EntretienAjouts send at once
            // instead of waiting for the tick.
            Poser(nav, "synchroAEnvoyer", DateTime.Now.AddSeconds(-1));
            Essai.Appeler(nav, "EntretienAjouts");
            // The send is proven once the server's stored date equals the window's SynchroDate.
            Assert.True(Essai.Attendre(() => (long?)Api(s, "GET", autre).d?["date"] == nav.Reglages.SynchroDate));

            // Newer on the server than the local change: the send is refused, and the server's wins.
            Api(s, "PUT", autre, Profil("Ailleurs", "bing", nav.Reglages.SynchroDate + 60000));
            // The server now holds SynchroDate + 60000, which is one minute newer, so this star's
            // send is refused and the window takes the server copy with engine bing.
            Essai.Appeler(nav, "BasculerFavori");
            Essai.Attendre(nav, "EnvoyerProfil");
            Assert.Equal("bing", nav.Reglages.Moteur);

            // A new server knows no token: it is dropped.
            s.Dispose();
            // The restarted server has no record of the window's token, so Synchroniser must drop
            // jetonCompte and report it expired.
            s = Serveur.Demarrer(port, "1.0.0", "");
            Essai.Attendre(nav, "Synchroniser");
            Assert.Null(Essai.Lire<string?>(nav, "jetonCompte"));
            Assert.Contains("expiré", Essai.Lire<string>(nav, "synchroEtat"));
        }
        finally { Essai.Fermer(nav); s.Dispose(); relais.Stop(); }
    });

    [Fact]
    public void LeVpnPasseParLeRelaisDuCompte() => Essai.Sur(() =>
    {
        var relais = Relais(out var adresseRelais);
        int port = Essai.PortLibre();
        // The extra argument is the relay the server hands out; the test later expects
        // --proxy-server to name it.
        var s = Serveur.Demarrer(port, "1.0.0", "", adresseRelais);
        var nav = Ouvrir(s);
        var bulle = Essai.Lire<Control>(nav, "bulle");
        string Etat() => Essai.Lire<string>(nav, "vpnEtat");
        try
        {
            Aller(nav, $"http://{adresseRelais}/effacer", "200");
            // The VPN cannot start signed out: it stays eteint, and the bubble offers "Me
            // connecter".
            Essai.Attendre(nav, "Changer", "Vpn", JsonValue.Create(true));
            Assert.Equal("eteint", Etat());
            Assert.StartsWith("Connecte-toi", Essai.Bulle(nav));
            Assert.Equal("Me connecter", Essai.Lire<string>(bulle, "action"));

            Aller(nav, s.Adresse + "/connexion?nom=bea", "Connecté : bea");
            // Changer returns a Task. The state reads "connexion" before the task ends and "actif"
            // after it, and the wait allows up to 10 s.
            var allumer = (Task)Essai.Appeler(nav, "Changer", "Vpn", JsonValue.Create(true))!;
            Assert.Equal("connexion", Etat());
            Assert.True(Essai.Attendre(() => allumer.IsCompleted, 10000));
            Assert.Equal("actif", Etat());
            Assert.Equal("--proxy-server=" + adresseRelais, Arguments(nav));
            // The switch is saved with the relay, so a later start can find it.
            Assert.True(Parametres.Lire() is { Vpn: true } p && p.VpnRelais == adresseRelais);

            // The relay's challenge gets the account's credentials; a site's challenge does not.
            var vpn = Api(s, "POST", Jeton(s, "bea")).d!;
            // The credentials come from a second sign-in as bea and must be the ones the window
            // uses. Substring(6) later strips "Basic " to search for the base64 part alone.
            attendu = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{vpn["identifiant"]}:{vpn["motDePasse"]}"));
            // The relay's own page gives 200 only if the window sent the matching
            // Proxy-Authorization in answer to the 407.
            Aller(nav, $"http://{adresseRelais}/", "200");
            Essai.Appeler(nav, "Ouvrir", "http://site.exemple/", -1);
            // At least two site requests are waited for before checking that none of them carried
            // the account's credentials.
            Assert.True(Essai.Attendre(() => { lock (recus) return recus.Count >= 2; }));
            lock (recus) Assert.DoesNotContain(recus, t => t.Contains(attendu.Substring(6)));

            // Turning the VPN off must remove the proxy argument and save Vpn as false.
            Essai.Attendre(nav, "Changer", "Vpn", JsonValue.Create(false));
            Assert.Equal("eteint", Etat());
            Assert.DoesNotContain("--proxy-server", Arguments(nav));
            Assert.False(Parametres.Lire().Vpn);

            // Every ten minutes it announces again; a new server refuses the token and the VPN goes off.
            Essai.Attendre(nav, "Changer", "Vpn", JsonValue.Create(true));
            Assert.Equal("actif", Etat());
            s.Dispose();
            s = Serveur.Demarrer(port, "1.0.0", "", adresseRelais);
            // Eleven minutes back is past the ten-minute interval, so this Entretien announces
            // again. The restarted server refuses it, which turns the VPN off with an expiry
            // bubble.
            Poser(nav, "vpnAnnonce", DateTime.Now.AddMinutes(-11));
            Essai.Appeler(nav, "Entretien");
            Assert.True(Essai.Attendre(() => Essai.Bulle(nav).Contains("expiré"), 10000));
            Assert.Equal("eteint", Etat());
            Assert.DoesNotContain("--proxy-server", Arguments(nav));
            Assert.Equal("Me connecter", Essai.Lire<string>(bulle, "action"));
        }
        finally { Essai.Fermer(nav); s.Dispose(); relais.Stop(); }
    });
}
