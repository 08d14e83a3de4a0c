using System.Text.Json;

namespace Garvadex;

/// <summary>
/// Les réglages, enregistrés en JSON dans le dossier des données. Chaque réglage est une
/// propriété publique : les pages internes les reçoivent tous.
/// </summary>
internal sealed class Parametres
{
    /// <summary>
    /// Le dossier des données : LocalApplicationData\GARVADEX pour une copie installée, « Donnees »
    /// à côté du programme pour une copie portable. Fixé avant que Navigateur ou Historique ne le lisent.
    /// </summary>
    public static string Dossier { get; set; } = Installation.EstInstallee
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARVADEX")
        : Path.Combine(Installation.Dossier, "Donnees");

    static string Fichier => Path.Combine(Dossier, "parametres.json");

    /// <summary>Les moteurs de recherche : la clé gardée dans Moteur, le nom montré, l'adresse de recherche.</summary>
    public static readonly (string nom, string libelle, string adresse)[] Moteurs =
    [
        ("google", "Google", "https://www.google.com/search?q="),
        ("bing", "Bing", "https://www.bing.com/search?q="),
        ("duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q="),
        ("qwant", "Qwant", "https://www.qwant.com/?q="),
        ("ecosia", "Ecosia", "https://www.ecosia.org/search?q="),
    ];

    public string Moteur { get; set; } = "google";
    public string Accent { get; set; } = DA.Accents[0].hex;
    public bool ModeStudio { get; set; }
    public int VeilleSecondes { get; set; } = 30;
    public int DechargementMinutes { get; set; } = 10;
    public int PlafondMemoire { get; set; }
    public int PlafondCpu { get; set; }
    public string? Fond { get; set; } = "nuit";
    public string? FondFichier { get; set; }
    public long FondVersion { get; set; }
    public long SynchroDate { get; set; }
    public bool Synchro { get; set; }
    /// <summary>Le texte JSON des raccourcis ; null : ceux de accueil/raccourcis.json.</summary>
    public string? Raccourcis { get; set; }
    public bool OngletsVerticaux { get; set; }
    public bool Animations { get; set; } = true;
    public bool Bloqueur { get; set; } = true;
    public bool BloqueurYoutube { get; set; } = true;
    public bool BloqueurTraqueurs { get; set; } = true;
    public bool ListeBloqueurGarvadexDesactivee { get; set; }
    public List<string> ListesPubsDesactivees { get; set; } = [];
    /// <summary>Les sites où les pubs passent, sous-domaines compris.</summary>
    public List<string> PubsPermises { get; set; } = [];
    public bool Extensions { get; set; } = true;
    public bool Vpn { get; set; }
    public string? VpnRelais { get; set; }
    public bool Agrandie { get; set; }
    public int[]? Fenetre { get; set; }
    public bool ReprendreSession { get; set; } = true;
    public List<OngletSauve> Session { get; set; } = [];
    public int SessionActif { get; set; }
    public List<GroupeSauve> Groupes { get; set; } = [];
    public bool MisesAJour { get; set; } = true;
    public bool Memoire { get; set; }
    public bool GoogleGarvadex { get; set; } = true;
    public string? GoogleAvatar { get; set; }
    public bool ImportPropose { get; set; }
    public string Traqueurs { get; set; } = "strict";
    public bool SitesSombres { get; set; }
    public string? DossierTelechargements { get; set; }
    public bool BarreFavoris { get; set; } = true;
    public bool BarreLaterale { get; set; } = true;
    public List<string> OutilsLateraux { get; set; } = [];
    /// <summary>En pixels à 96 ppp ; 0 tant qu'on ne l'a pas tiré.</summary>
    public int PanneauLargeur { get; set; }
    /// <summary>Le serveur du compte GARVADEX : profil, VPN, mises à jour.</summary>
    public string Serveur { get; set; } = "https://magasin.example";

    /// <summary>Un fichier absent ou illisible donne les réglages par défaut.</summary>
    public static Parametres Lire()
    {
        try { return JsonSerializer.Deserialize<Parametres>(File.ReadAllText(Fichier)) ?? new(); }
        catch { return new(); }
    }

    public void Enregistrer()
    {
        try
        {
            Directory.CreateDirectory(Dossier);
            File.WriteAllText(Fichier, JsonSerializer.Serialize(this));
        }
        catch (Exception e) { Program.Noter(e); }
    }

    /// <summary>L'adresse de recherche du moteur choisi ; le premier moteur si la clé est inconnue.</summary>
    public string Recherche(string texte)
        => Moteurs.FirstOrDefault(m => m.nom == Moteur, Moteurs[0]).adresse + Uri.EscapeDataString(texte);
}
