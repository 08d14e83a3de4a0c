using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Garvadex;
using Microsoft.Web.WebView2.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garvadex.Tests;

/// <summary>
/// Runs the program as Program joins it, on one UI thread for the whole run (WinForms under Mono
/// wants one), with a data folder of its own.
/// </summary>
static class Essai
{
    static readonly BlockingCollection<Action> travaux = new();

    /// <summary>One data folder for the run: Navigateur and Historique read it once, in static fields.</summary>
    public static readonly string Dossier = Path.Combine(Path.GetTempPath(), "garvadex-tests-" + Guid.NewGuid().ToString("N"));

    static Essai()
    {
        // The tests run in the host's own domain (Mono crashes unloading a test domain whose pool
        // work is still queued), so its base is pointed at the tests' folder, where accueil/ lies,
        // as a test domain's would be.
        var domaine = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(AppDomain.CurrentDomain)!;
        domaine.ApplicationBase = Path.GetDirectoryName(typeof(Essai).Assembly.Location) + Path.DirectorySeparatorChar;
        Parametres.Dossier = Dossier;
        // Loopback servers of the tests block pool threads; Mono adds new ones slowly.
        ThreadPool.SetMinThreads(32, 32);
        var fil = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var travail in travaux.GetConsumingEnumerable()) travail();
        }) { IsBackground = true };
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
    }

    /// <summary>Runs a test body on the UI thread and rethrows what it threw.</summary>
    public static void Sur(Action corps)
    {
        Exception? erreur = null;
        using var fini = new ManualResetEventSlim();
        travaux.Add(() => { try { corps(); } catch (Exception e) { erreur = e; } finally { fini.Set(); } });
        fini.Wait();
        if (erreur != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(erreur).Throw();
    }

    /// <summary>Pumps messages until the condition holds or the time is up; says whether it held.</summary>
    public static bool Attendre(Func<bool> condition, int ms = 10000)
    {
        var fin = DateTime.Now.AddMilliseconds(ms);
        while (true)
        {
            Application.DoEvents();
            if (condition()) return true;
            if (DateTime.Now > fin) return false;
            Thread.Sleep(10);
        }
    }

    /// <summary>Lets pending messages and timers run for a while.</summary>
    public static void Pomper(int ms) => Attendre(() => false, ms);

    /// <summary>Opens a window as Program does, with fresh settings unless told otherwise, and waits for its first tab.</summary>
    public static Navigateur Ouvrir(string[]? adresses = null, bool garderReglages = false, bool prive = false, bool secondaire = false)
    {
        if (!garderReglages) File.Delete(Path.Combine(Dossier, "parametres.json"));
        var nav = new Navigateur(adresses ?? []) { Prive = prive, Secondaire = secondaire || prive };
        nav.Show();
        Assert.True(Attendre(() => nav.Actif?.Vue?.CoreWebView2 != null && nav.Actif.Charge == false), $"the first tab did not load: {nav.Actif?.Url} vue {nav.Actif?.Vue?.CoreWebView2 != null} charge {nav.Actif?.Charge}");
        return nav;
    }

    public static void Fermer(Form f)
    {
        if (!f.IsDisposed) f.Close();
        Pomper(50);
    }

    /// <summary>Writes a file: page and gives its address.</summary>
    public static string Page(string nom, string html)
    {
        var chemin = Path.Combine(Dossier, "pages", nom);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllText(chemin, html);
        return new Uri(chemin).AbsoluteUri;
    }

    /// <summary>Raises a key-down on a control, as the keyboard would.</summary>
    public static KeyEventArgs Touche(Control c, Keys touches)
    {
        var e = new KeyEventArgs(touches);
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [e]);
        return e;
    }

    /// <summary>Presses keys through the control's ProcessCmdKey, as a form sees them; says whether they were taken.</summary>
    public static bool Clavier(Control c, Keys touches, Message m = default) => (bool)Appeler(c, "ProcessCmdKey", m, touches)!;

    /// <summary>Types into the address field and presses a key.</summary>
    public static void Taper(Navigateur nav, string texte, Keys touche = Keys.Enter)
    {
        var saisie = Lire<Champ>(nav, "champ").Saisie;
        saisie.Text = texte;
        Touche(saisie, touche);
    }

    /// <summary>Clicks a control (a Bouton acts on OnClick).</summary>
    public static void Clic(Control c) => Appeler(c, "OnClick", EventArgs.Empty);

    /// <summary>Raises a mouse event ("Down", "Move", "Up", "Click") on a control at that point.</summary>
    public static void Souris(Control c, string quoi, Point p, MouseButtons b = MouseButtons.Left)
        => Appeler(c, "OnMouse" + quoi, new MouseEventArgs(b, 1, p.X, p.Y, 0));

    /// <summary>The text the window's Bulle shows.</summary>
    public static string Bulle(Navigateur nav) => Lire<string>(Lire<object>(nav, "bulle"), "texte") ?? "";

    /// <summary>Opens an internal page (none: the home tab) and gives its view once loaded.</summary>
    public static CoreWebView2 Interne(Navigateur nav, string page)
    {
        page = "https://accueil.garvadex/" + page;
        if (!page.EndsWith("/")) Appeler(nav, "OuvrirInterne", page);
        Assert.True(Attendre(() => nav.Actif?.Vue?.CoreWebView2?.Source.StartsWith(page) == true && !nav.Actif.Charge));
        return nav.Actif!.Vue!.CoreWebView2;
    }

    /// <summary>Posts from the page, as its script does, and gives the first reply of that type that fits.</summary>
    public static JsonObject Poster(CoreWebView2 c, string json, string type = "etat", Func<JsonObject, bool>? ok = null)
    {
        c.MessagesRecus.Clear();
        c.PosterMessage(json);
        JsonObject? r = null;
        Assert.True(Attendre(() => (r = c.MessagesRecus.Select(m => JsonNode.Parse(m)!.AsObject())
            .FirstOrDefault(m => (string?)m["type"] == type && ok?.Invoke(m) != false)) != null, 10000), json);
        return r!;
    }

    /// <summary>The downloads Navigateur keeps statically for the whole run.</summary>
    public static IList Telechargements => Lire<IList>(typeof(Navigateur), "telechargements");

    /// <summary>Starts with no download, in the list or in its file.</summary>
    public static void SansTelechargements() { Telechargements.Clear(); File.Delete(Path.Combine(Dossier, "telechargements.json")); }

    /// <summary>A free loopback port.</summary>
    public static int PortLibre() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    /// <summary>A loopback HTTP server at adresse (ending in /): each request is answered on a pool thread, so a
    /// slow answer holds no other, and its response closed after. Closing the listener ends it.</summary>
    public static HttpListener Servir(Action<HttpListenerContext> repondre, out string adresse)
    {
        adresse = $"http://127.0.0.1:{PortLibre()}/";
        var l = new HttpListener { Prefixes = { adresse } };
        l.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await l.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => { try { repondre(c); c.Response.Close(); } catch { } });
            }
        });
        return l;
    }

    /// <summary>A raw loopback relay at adresse (host:port): each request's head (its lines, each ending in \n) gets
    /// the whole answer that repondre gives, then the connection closes. Stopping the listener ends it.</summary>
    public static TcpListener Relais(Func<string, string> repondre, out string adresse)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        adresse = "127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                using (c)
                {
                    var lu = new StreamReader(c.GetStream());
                    string tete = "";
                    for (string? ligne; (ligne = lu.ReadLine()) is { Length: > 0 };) tete += ligne + "\n";
                    var b = System.Text.Encoding.UTF8.GetBytes(repondre(tete));
                    c.GetStream().Write(b, 0, b.Length);
                }
            }
        });
        return l;
    }

    /// <summary>A relay's refusal.</summary>
    public const string Refus = "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";

    /// <summary>Writes a text answer.</summary>
    public static void Ecrire(HttpListenerContext c, string texte, string type = "text/html")
    {
        var o = System.Text.Encoding.UTF8.GetBytes(texte);
        c.Response.ContentType = type;
        c.Response.OutputStream.Write(o, 0, o.Length);
    }

    /// <summary>The lines of the open Volet, or null when none is open.</summary>
    public static List<Ligne>? LignesDuVolet()
    {
        var panneau = Lire<Form?>(typeof(Volet), "ouvert");
        return panneau is { IsDisposed: false, Visible: true } ? Lire<List<Ligne>>(panneau, "lignes") : null;
    }

    /// <summary>Clicks the open Volet's line with that title, as the mouse does.</summary>
    public static void Cliquer(string titre)
    {
        var panneau = Lire<Form>(typeof(Volet), "ouvert");
        Appeler(panneau, "Cliquer", Lire<List<Ligne>>(panneau, "lignes").First(l => l.Titre == titre));
    }

    const BindingFlags Tout = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Reads a private field or property.</summary>
    public static T Lire<T>(object o, string nom)
    {
        var t = o as Type ?? o.GetType();
        var cible = o is Type ? null : o;
        var champ = t.GetField(nom, Tout);
        return (T)(champ != null ? champ.GetValue(cible) : t.GetProperty(nom, Tout)!.GetValue(cible))!;
    }

    /// <summary>Calls a private method (the first of that name whose parameter count fits) and gives its result.</summary>
    public static object? Appeler(object o, string nom, params object?[] args)
    {
        var t = o as Type ?? o.GetType();
        var m = t.GetMethods(Tout).First(x => x.Name == nom && x.GetParameters().Length == args.Length);
        return m.Invoke(o is Type ? null : o, args);
    }

    /// <summary>Calls a private method that returns a Task and pumps until it ends.</summary>
    public static void Attendre(object o, string nom, params object?[] args)
    {
        var tache = (Task)Appeler(o, nom, args)!;
        Assert.True(Attendre(() => tache.IsCompleted, 10000), nom + " did not end");
        tache.GetAwaiter().GetResult();
    }
}
