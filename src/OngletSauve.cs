namespace Garvadex;

/// <summary>Un onglet de la session enregistrée ; Groupe est le rang dans Parametres.Groupes, -1 sans groupe.</summary>
internal sealed class OngletSauve
{
    public string Url { get; set; } = "";
    public string Titre { get; set; } = "";
    public int Groupe { get; set; } = -1;
    /// <summary>Partagé avec l'onglet suivant de la liste.</summary>
    public bool Divise { get; set; }
    public bool Epingle { get; set; }
}
