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

        Application.ThreadException += (_, e) => Noter(e.Exception);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var nav = new Navigateur(adresses) { Prive = prive, Secondaire = prive || nouvelle };
        if (position is { } ou) { nav.StartPosition = FormStartPosition.Manual; nav.Location = ou; }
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
