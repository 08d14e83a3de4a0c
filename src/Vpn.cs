using Microsoft.Web.WebView2.Core;

namespace Garvadex;

/// <summary>Le compte GARVADEX et son VPN.</summary>
internal static class Vpn
{
    internal sealed record Resultat(bool Ok, string Message, string? Relais);

    public static Task<Resultat> Annoncer(CoreWebView2Environment env, Control hote) => throw new NotImplementedException();

    public static Task<string?> LireJeton(CoreWebView2Environment env, Control hote) => throw new NotImplementedException();

    public static string Arguments(string relais) => throw new NotImplementedException();

    public static void Repondre(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs e) { }

    public static void Oublier() { }
}
