namespace Garvadex;

/// <summary>
/// Journal local des pages visitées — une ligne JSON par visite.
/// </summary>
internal static class Historique
{
    private static readonly string Fichier = Path.Combine(Parametres.Dossier, "historique.jsonl");
    private const int Maximum = 20000;

    // Mis en mémoire à la première demande ; sans ça chaque suggestion —
    // c'est-à-dire à chaque frappe — relirait 20000 lignes sur le disque.
    private static List<Entree>? entrees;

    /// <summary>
    /// The file is read only once; after that every call works on the list in memory.
    /// </summary>
    private static List<Entree> Tout() => entrees ?? Relire();

    // La seule lecture du fichier : à la première demande, puis plus.
    private static List<Entree> Relire()
    {
        // Assigned before reading, so a missing or unreadable file leaves an empty list and is not
        // read again. A line that fails to parse is skipped on its own.
        entrees = [];
        try
        {
            foreach (var ligne in File.ReadLines(Fichier))
                try
                {
                    if (System.Text.Json.JsonSerializer.Deserialize<Entree>(ligne) is { } e)
                        entrees.Add(e);
                }
                catch { }
        }
        catch { }
        return entrees;
    }

    public static void Ajouter(string url, string titre)
    {
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) is false
            && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) is false)
            return;
        var liste = Tout();
        // Only the latest entry is compared, so revisiting an older page is still recorded.
        if (liste.Count > 0 && liste[^1].u == url)   // rechargement
            return;
        var e = new Entree(DateTimeOffset.Now.ToUnixTimeMilliseconds(), url,
            titre.Length > 300 ? titre[..300] : titre);
        liste.Add(e);
        try
        {
            Directory.CreateDirectory(Parametres.Dossier);
            // The file only grows by appending. Past 20000 entries it keeps the newest 10000 and
            // is rewritten; at 20001 entries, the oldest 10001 are dropped.
            if (liste.Count > Maximum)
            {
                liste.RemoveRange(0, liste.Count - 10000);
                Reecrire();
            }
            else
                File.AppendAllText(Fichier,
                    System.Text.Json.JsonSerializer.Serialize(e) + "\n");
        }
        catch { }
    }

    // Pour le panneau de favoris : les pages visitées dont l'adresse ou le
    // titre contiennent toute la recherche, les plus récentes d'abord.
    public static System.Text.Json.Nodes.JsonArray Chercher(string recherche,
        int limite = 600)
    {
        var mots = (recherche ?? "").Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var r = new System.Text.Json.Nodes.JsonArray();
        var liste = Tout();
        // Newest first, stopping at limite. An empty search matches every entry, since All is true
        // when there are no words.
        for (var i = liste.Count - 1; i >= 0 && r.Count < limite; i--)
        {
            var e = liste[i];
            var t = (e.ti + " " + e.u).ToLowerInvariant();
            if (mots.All(t.Contains))
                r.Add(new System.Text.Json.Nodes.JsonObject
                    { ["t"] = e.t, ["u"] = e.u, ["ti"] = e.ti });
        }
        return r;
    }

    // Suggestions pour la barre d'adresse : tout ce qui contient ce qui est
    // écrit — à partir de n'importe quel mot de l'adresse ou du titre — les
    // plus visitées d'abord, avec celles qui commencent bien et la récence
    // en départage.
    public static List<Entree> Suggerer(string texte, int nombre)
    {
        var mots = texte.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (mots.Length == 0)
            return [];
        var parUrl = new Dictionary<string, (Entree Dernier, int N)>();
        foreach (var e in Tout())
        {
            var t = (e.ti + " " + e.u).ToLowerInvariant();
            if (mots.All(t.Contains) is false)
                continue;
            // Entries run oldest to newest, so Dernier ends as the latest visit to that URL and N
            // counts its visits.
            parUrl[e.u] = parUrl.TryGetValue(e.u, out var v) ? (e, v.N + 1) : (e, 1);
        }
        return parUrl.Values
            .OrderByDescending(v => (Hote(v.Dernier.u).StartsWith(mots[0]) ? 1000 : 0)
                + Math.Min(v.N, 50) * 10 + v.Dernier.t / 1e11)
            .Take(nombre).Select(v => v.Dernier).ToList();
    }

    internal static string Hote(string u) =>
        Uri.TryCreate(u, UriKind.Absolute, out var adresse) ? adresse.Host.Replace("www.", "") : u;

    // Oublie la visite d'une page (bouton supprimer du volet Historique).
    public static void Oublier(long t, string url)
    {
        if (Tout().RemoveAll(e => e.t == t && e.u == url) > 0)
            Reecrire();
    }

    public static void Effacer()
    {
        // Cleared rather than set to null, so the next call does not reread a file whose deletion
        // failed.
        Tout().Clear();
        try { File.Delete(Fichier); } catch { }
    }

    private static void Reecrire()
    {
        try
        {
            // Written to a temporary file and moved over, so a failed write leaves the old history
            // whole.
            var tmp = Fichier + ".tmp";
            File.WriteAllLines(tmp, Tout().Select(e =>
                System.Text.Json.JsonSerializer.Serialize(e)));
            File.Move(tmp, Fichier, true);
        }
        catch { }
    }

    /// <summary>
    /// These property names are the JSON keys in the file; renaming them stops existing lines from
    /// being read back.
    /// </summary>
    public sealed record Entree(long t, string u, string ti);
}
