namespace Garvadex;

/// <summary>Un groupe de la session enregistrée ; la couleur en notation HTML.</summary>
internal sealed class GroupeSauve
{
    public string Nom { get; set; } = "";
    public string Couleur { get; set; } = "";
    public bool Replie { get; set; }
}
