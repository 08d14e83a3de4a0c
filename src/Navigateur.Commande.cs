/*
 * Handles a JSON message from an internal page by its type. Each branch changes settings, history,
 * favourites or the download folder through the form's other methods. It then either pushes the
 * new state to every internal page or answers only the page that sent the message. The default
 * branch hands download and extension types on by their prefix, and anything else is dropped.
 */
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Garvadex;

sealed partial class Navigateur : Form
{
    /// <summary>Les commandes des pages internes, par leur type ; un type inconnu est ignoré.</summary>
    private async Task Commande(CoreWebView2 source, JsonObject m)
    {
        // A missing type becomes the empty string, which matches no case and neither prefix in the
        // default branch, so the message is dropped.
        string type = (string?)m["type"] ?? "";
        switch (type)
        {
            case "etat":
                // The state goes out before the avatar is read: that read can take seconds, and it
                // pushes the state again itself when it finds one.
                await VerifierGoogle(source);
                await MajExtensions();
                Envoyer(source, Etat());
                await LireAvatar();
                break;
            case "reglage":
                await Changer((string?)m["cle"] ?? "", m["valeur"]);
                EnvoyerEtatAuxPagesInternes();
                break;
            case "fond":
                await RecevoirFond(m);
                break;
            case "raccourcis":
                // A message with no array is dropped before anything is saved; otherwise the array
                // is stored as its JSON text and written out before the pages get the new state.
                if (m["raccourcis"] is not JsonArray liste) return;
                Reglages.Raccourcis = liste.ToJsonString();
                Reglages.Enregistrer();
                MajEtoile();
                EnvoyerEtatAuxPagesInternes();
                ProfilChange();
                break;
            case "importer":
                // An id that matches no source returns early, so no bubble is shown and no page is
                // told.
                if (Sources().FirstOrDefault(s => s.Id == (string?)m["id"]) is not { } depuis) return;
                int n = ImporterFavoris(depuis);
                // The count picks the wording: 0 gives the nothing-new message, 1 gives "1 favori
                // repris de …" and 3 gives "3 favoris repris de …".
                bulle.Montrer(n == 0 ? "Aucun nouveau favori à reprendre." : $"{n} favori{(n > 1 ? "s" : "")} repris de {depuis.Nom}.");
                EnvoyerEtatAuxPagesInternes();
                break;
            case "dossierDl":
                // Choosing opens a folder dialog, and cancelling it returns before anything is
                // saved; any other value resets the setting to null.
                if ((bool?)m["choisir"] == true)
                {
                    using var d = new FolderBrowserDialog { Description = "Où ranger les téléchargements ?", SelectedPath = DossierTelechargements };
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    Reglages.DossierTelechargements = d.SelectedPath;
                }
                else Reglages.DossierTelechargements = null;
                Reglages.Enregistrer();
                AppliquerDossierTelechargements();
                EnvoyerEtatAuxPagesInternes();
                break;
            case "historique":
            case "historiqueOublier":
            case "historiqueEffacer":
                // The three history types share one reply: forgetting or clearing happens first,
                // so the rerun search shows the list after the change; a missing t or u becomes 0
                // or empty.
                if (type == "historiqueOublier") Historique.Oublier((long?)m["t"] ?? 0, (string?)m["u"] ?? "");
                if (type == "historiqueEffacer") Historique.Effacer();
                string recherche = (string?)m["recherche"] ?? "";
                // The limit passed to Chercher defaults to 600 when the page sends none.
                Envoyer(source, new JsonObject { ["type"] = "historique", ["recherche"] = recherche, ["liste"] = Historique.Chercher(recherche, (int?)m["limite"] ?? 600) });
                break;
            case "miseAJour":
                Envoyer(source, new JsonObject { ["type"] = "miseAJour", ["etat"] = await ChercherMiseAJour(false) });
                break;
            case "redemarrer":
                Redemarrer();
                break;
            default:
                // CommandeTelechargement answers any type with the list, so only its own go there.
                if (type == "telechargements" || type.StartsWith("dl", StringComparison.Ordinal)) CommandeTelechargement(source, m);
                else if (type.StartsWith("ext", StringComparison.Ordinal)) await CommandeExtension(source, m);
                break;
        }
    }
}
