namespace Garvadex;

/// <summary>La liste déroulante sous la barre d'adresse.</summary>
internal sealed class Suggestions : Control
{
    public sealed record Ligne(string Titre, string Sous, string Url, string Glyphe);

    public event Action<string>? Choisie;

    public Suggestions() { Visible = false; }

    public string? Selection => null;

    public void Montrer(List<Ligne> lignes, Rectangle ancre) { }

    public void Deplacer(int sens) { }
}
