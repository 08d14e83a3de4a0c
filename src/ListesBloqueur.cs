namespace Garvadex;

/// <summary>Les listes de filtres publiques que le menu du bloqueur propose.</summary>
internal static class ListesBloqueur
{
    internal sealed record Liste(string Cle, string Nom, string Proprietaire, string Schema);

    public static readonly Liste[] Catalogue =
    [
        new("easylist", "EasyList", "EasyList", "bannières et régies"),
        new("easyprivacy", "EasyPrivacy", "EasyList", "traqueurs"),
        new("fanboy", "Fanboy Annoyances", "Fanboy", "fenêtres surgissantes et bandeaux"),
        new("oisd", "OISD", "OISD", "domaines publicitaires"),
    ];

    /// <summary>Une liste est active tant que l'utilisateur ne l'a pas décochée.</summary>
    public static bool Active(Parametres reglages, string cle) => !reglages.ListesPubsDesactivees.Contains(cle);
}
