using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Garvadex;

/// <summary>Où le programme est, sa version, son icône, et ses mises à jour.</summary>
internal static class Installation
{
    public static string Version => typeof(Installation).Assembly.GetName().Version!.ToString(3);
    public static string Exe => typeof(Installation).Assembly.Location;
    public static string Dossier => Path.GetDirectoryName(Exe)!;
    public static string CheminIcone => Path.Combine(Dossier, "garvadex.ico");

    /// <summary>Le dossier où l'installateur pose le programme.</summary>
    static string DossierInstallation => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GARVADEX");

    /// <summary>Installée : la copie tourne depuis le dossier d'installation ; sinon elle est portable.</summary>
    public static bool EstInstallee => string.Equals(Path.GetFullPath(Dossier).TrimEnd('/', '\\'), Path.GetFullPath(DossierInstallation).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);

    public static Icon Icone(int taille) => new(CheminIcone, taille, taille);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern IntPtr SendMessage(IntPtr fenetre, int message, IntPtr w, IntPtr l);

    // Gardées en vie : la fenêtre ne copie pas les icônes qu'on lui donne.
    static Icon? grande, petite;

    /// <summary>WM_SETICON : la grande icône pour la barre des tâches et Alt+Tab, la petite pour la fenêtre.</summary>
    public static void IconeDeBarreDesTaches(IntPtr hwnd)
    {
        grande ??= Icone(32);
        petite ??= Icone(16);
        SendMessage(hwnd, 0x80, (IntPtr)1, grande.Handle);
        SendMessage(hwnd, 0x80, IntPtr.Zero, petite.Handle);
    }

    /// <summary>
    /// Demande au serveur la dernière version ; plus récente, son paquet (un zip du dossier du
    /// programme) est téléchargé dans le dossier des données, posé sur le dossier du programme pour
    /// le prochain lancement, et sa version rendue, sinon null. Un échec lève une exception.
    /// </summary>
    public static async Task<string?> MettreAJour()
    {
        // Les fichiers qu'une mise à jour précédente a mis de côté ne servent plus.
        foreach (var ancien in Directory.GetFiles(Dossier, "*.ancien", SearchOption.AllDirectories)) File.Delete(ancien);
        var serveur = new Uri(Parametres.Lire().Serveur.TrimEnd('/') + "/");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var reponse = JsonNode.Parse(await http.GetStringAsync(new Uri(serveur, "api/navigateur/version")))!;
        var version = (string)reponse["version"]!;
        if (System.Version.Parse(version) <= System.Version.Parse(Version)) return null;
        var paquet = new Uri(serveur, (string)reponse["paquet"]!);
        var fichier = Path.Combine(Parametres.Dossier, "mise-a-jour", Path.GetFileName(paquet.LocalPath));
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        File.WriteAllBytes(fichier, await http.GetByteArrayAsync(paquet));
        // Un fichier du programme qui tourne ne peut pas être écrasé, mais il peut être renommé :
        // chaque fichier remplacé est d'abord mis de côté.
        using (var zip = ZipFile.OpenRead(fichier))
            foreach (var entree in zip.Entries.Where(e => e.Name != ""))
            {
                var cible = Path.Combine(Dossier, entree.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
                if (File.Exists(cible)) File.Move(cible, cible + ".ancien");
                entree.ExtractToFile(cible);
            }
        return version;
    }
}
