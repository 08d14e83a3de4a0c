namespace Garvadex;

/// <summary>Le volet qui s'ouvre sous un bouton, avec ses lignes.</summary>
internal static class Volet
{
    public static event Action? Ouvert;

    public static void Ouvrir(Control ancre, string titre, Func<List<Ligne>> lignes, bool large, Point? ou = null) => Ouvert?.Invoke();
}
