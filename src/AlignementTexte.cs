namespace Garvadex;

/// <summary>Où se range le texte d'une ligne de volet.</summary>
internal enum AlignementTexte { Gauche }
