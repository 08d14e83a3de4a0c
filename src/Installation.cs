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

    public static void IconeDeBarreDesTaches(IntPtr hwnd) { }

    public static Task<string?> MettreAJour() => throw new NotSupportedException("Mises à jour : pas encore branchées.");
}
