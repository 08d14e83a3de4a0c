namespace Garvadex;

internal static class Program
{
    /// <summary>
    /// Options : --prive, --nouvelle-fenetre, --portable, --position=X,Y ; le reste, des adresses.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        bool prive = args.Contains("--prive"), nouvelle = args.Contains("--nouvelle-fenetre");
        // Le dossier des données d'abord : Navigateur et Historique le lisent dès qu'on les touche.
        if (args.Contains("--portable")) Parametres.Dossier = Path.Combine(Installation.Dossier, "Donnees");
        Point? position = null;
        if (args.FirstOrDefault(a => a.StartsWith("--position=")) is { } p
            && p["--position=".Length..].Split(',') is [var x, var y] && int.TryParse(x, out int px) && int.TryParse(y, out int py))
            position = new Point(px, py);
        string[] adresses = args.Where(a => !a.StartsWith("--")).ToArray();
        // A plain start while another Garvadex runs on the same data folder gives it the addresses
        // (none: it opens a new tab) and ends here.
        if (!prive && !nouvelle && Instance.Autres().Any(pid => Instance.Envoyer(pid, string.Join("\n", adresses)))) return;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var nav = new Navigateur(adresses) { Prive = prive, Secondaire = prive || nouvelle };
        if (position is { } ou) { nav.StartPosition = FormStartPosition.Manual; nav.Location = ou; }
        // A private window takes no addresses from elsewhere: they belong in a window that keeps them.
        // Listening starts at Load, once the window has the handle BeginInvoke needs.
        if (!prive) nav.Load += (_, _) => Instance.Ecouter(nav);
        Application.Run(nav);
    }

    /// <summary>Ajoute l'erreur, datée, au journal erreurs.log du dossier des données.</summary>
    internal static void Noter(Exception e)
    {
        try
        {
            Directory.CreateDirectory(Parametres.Dossier);
            File.AppendAllText(Path.Combine(Parametres.Dossier, "erreurs.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e}\n");
        }
        catch { }
    }
}
