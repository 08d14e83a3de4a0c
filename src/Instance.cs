namespace Garvadex;

/// <summary>Le passage d'une adresse d'un Garvadex à l'autre.</summary>
internal static class Instance
{
    public static bool Envoyer(int pid, string adresse) => throw new NotImplementedException();
}
