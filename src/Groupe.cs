/*
 * Holds a group's color, name, fold state, width and position (X -1).
 */
namespace Garvadex;

internal sealed class Groupe
{
    public Color Couleur;
    public bool Replie;
    public float W;
    public string Nom = "";
    public float X = -1f;
}
