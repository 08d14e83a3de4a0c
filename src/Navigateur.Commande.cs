using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Garvadex;

sealed partial class Navigateur : Form
{
    /// <summary>Les commandes des pages internes, par leur type.</summary>
    private Task Commande(CoreWebView2 source, JsonObject m) => Task.CompletedTask;
}
