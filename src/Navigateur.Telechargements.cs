/*
 * Tracks WebView2 downloads for the browser window. Each download that starts is taken over, kept
 * in a static list with its progress and state, and sent as JSON to every tab showing the
 * downloads page. The saved history is read once from a JSON file, before the first new download
 * or command. Finished entries are written back after each final state or edit, except in private
 * mode. Commands from the page find an entry by id and act on its live operation while it still
 * has one.
 */
using System.Diagnostics;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Garvadex;

internal sealed partial class Navigateur : Form
{
	internal sealed record SourceAudio(Microsoft.Web.WebView2.Core.CoreWebView2 Vue, Func<string> Titre, Action Aller);

	internal sealed record Source(string Id, string Nom, string Fichier);

	/// <summary>
	/// One entry in the list. Id is reassigned on every load and is not saved. Etat is one of
	/// "encours", "pause", "fini", "annule" or "interrompu". Operation is set only while the
	/// download runs in this session.
	/// </summary>
	private sealed class Telechargement
	{
		public int Id;
		public long Recu;
		public long Total;
		/// <summary>
		/// Start time in Unix milliseconds.
		/// </summary>
		public long Debut;
		public CoreWebView2DownloadOperation? Operation;
		public string Nom = "";
		public string Chemin = "";
		public string Url = "";
		public string Etat = "encours";
		public string Groupe = "";
	}

	private static readonly string DossierFichiers = Path.Combine(Parametres.Dossier, "fichiers");

	private static readonly (string cle, string titre, string url, string glyphe)[] Services =
	{
		("cloud", "GARVADEX CLOUD", "https://studio.example/mes-sons", "\uE753"),
		("messages", "Messages GARVADEX", "https://studio.example/messages", "\uE8BD"),
		("discord", "Discord", "https://discord.com/app", "\uE8F2"),
	};

	private static readonly (string, string, bool)[] Daws =
	{
		("FL64", "FL Studio", true),
		("FL", "FL Studio", true),
		("Ableton Live", "Ableton Live", false),
		("reaper", "REAPER", true),
		("Cubase", "Cubase", false),
		("Studio One", "Studio One", false),
		("Bitwig Studio", "Bitwig Studio", false),
		("ProTools", "Pro Tools", false),
		("Reason", "Reason", false),
		("Cakewalk", "Cakewalk", false),
		("Ardour", "Ardour", false),
		("LMMS", "LMMS", true),
		("Renoise", "Renoise", false),
	};

	// Les lignes de accueil/pubs.txt, sans les vides ni les commentaires (#).
	private static readonly Lazy<string[]> Pubs = new(() =>
	{
		// Any read error, such as a missing file, yields an empty list.
		try
		{
			return File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "accueil", "pubs.txt"))
				.Select(l => l.Trim())
				.Where(l => l.Length > 0 && !l.StartsWith('#'))
				.ToArray();
		}
		catch
		{
			return Array.Empty<string>();
		}
	});

	private static readonly string DossierExtensions = Path.Combine(Parametres.Dossier, "extensions");

	private static readonly (string, string, bool)[] Navigateurs =
	{
		("Chrome", @"%LOCALAPPDATA%\Google\Chrome\User Data", true),
		("Edge", @"%LOCALAPPDATA%\Microsoft\Edge\User Data", true),
		("Brave", @"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data", true),
		("Vivaldi", @"%LOCALAPPDATA%\Vivaldi\User Data", true),
		("Opera", @"%APPDATA%\Opera Software\Opera Stable", false),
		("Opera GX", @"%APPDATA%\Opera Software\Opera GX Stable", false),
	};

	private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

	private static readonly Ligne Trait = new Ligne { Filet = true };

	private static readonly string[] Videos = { ".mp4", ".m4v", ".mkv", ".mov", ".webm", ".ogv" };

	/// <summary>
	/// Matches YouTube watch and shorts links, youtu.be links and TikTok links with a path, in any
	/// letter case.
	/// </summary>
	private static readonly Regex Video = new(
		@"^https://((www|m|music)\.)?youtube\.com/(watch\?|shorts/)|^https://youtu\.be/|^https://((www|m|vm|vt)\.)?tiktok\.com/.+",
		RegexOptions.IgnoreCase);

	private static readonly (string rubrique, string id, string titre, string glyphe)[] OutilsGarvadex =
	{
		("Abonnement", "cut", "GARVADEX CUT", "\uE714"),
		("Analyser", "bpm-tonalite", "BPM et tonalité", "\uE9D2"),
		("Analyser", "volume-lufs", "Volume avant sortie", "\uE767"),
		("Analyser", "comparer-mix", "Comparer à une référence", "\uE8AB"),
		("Analyser", "split", "IA SPLIT", "\uE8C6"),
		("Analyser", "stems", "Stems et packs de prods", "\uE8F1"),
		("Analyser", "transfert-playlist", "Transfert de playlist", "\uE8D6"),
		("Analyser", "popularite", "Popularité", "\uE734"),
		("Tempo et notes", "tap-tempo", "Tap tempo", "\uE916"),
		("Tempo et notes", "delais", "Délais et reverb", "\uE823"),
		("Tempo et notes", "gammes", "Gammes", "\uE8D6"),
		("Voix", "accordeur", "Accordeur", "\uE720"),
		("Voix", "tessiture", "Tessiture", "\uE720"),
		("Fichiers", "convertisseur", "Convertisseur", "\uE8AB"),
		("Fichiers", "decoupe", "Découpe et fondu", "\uE8C6"),
		("Fichiers", "transposition", "Transposer", "\uE8CB"),
		("Fichiers", "envoi", "GARVADEX ENVOI", "\uE724"),
		("Fichiers", "downloader", "Downloader", "\uE896"),
		("Sortie", "revenus-streaming", "Calculateur revenus streaming", "\uE8EF"),
		("Sortie", "partage", "Partage des droits", "\uE716"),
		("Sortie", "checklist-sortie", "Checklist de sortie", "\uE9D5"),
		("Sortie", "presskit", "Presskit", "\uE8A5"),
		("Pro", "devis", "Devis", "\uE8A5"),
	};

	/// <summary>
	/// Static, so every window shares one list and one counter. Ids start at 1 and are never reused
	/// while the process runs.
	/// </summary>
	private static readonly List<Telechargement> telechargements = new();
	private static int prochainTelechargement = 1;

	// Une adresse en .invalid ne mène nulle part : le téléchargement est annulé.
	private static bool AdresseMorte(string url)
		=> Uri.TryCreate(url, UriKind.Absolute, out var a) && a.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase);

	// L'historique des téléchargements, lu une seule fois (jamais en navigation privée).
	private void LireTelechargements()
	{
		// The flag is set before the private check and before parsing. A private window or a
		// broken file is therefore never read again.
		if (telechargementsLus) return;
		telechargementsLus = true;
		if (Prive) return;
		try
		{
			// A missing or malformed file ends in the empty catch, and entries already added stay.
			// A missing "etat" becomes "fini", and entries whose url ends in .invalid are dropped.
			foreach (var d in JsonNode.Parse(File.ReadAllText(FichierTelechargements))!.AsArray())
			{
				if (AdresseMorte((string?)d!["url"] ?? "")) continue;
				telechargements.Add(new Telechargement
				{
					Id = prochainTelechargement++,
					Nom = (string?)d["nom"] ?? "",
					Chemin = (string?)d["chemin"] ?? "",
					Url = (string?)d["url"] ?? "",
					Etat = (string?)d["etat"] ?? "fini",
					Recu = (long?)d["recu"] ?? 0,
					Total = (long?)d["total"] ?? 0,
					Debut = (long?)d["debut"] ?? 0,
					Groupe = (string?)d["groupe"] ?? ""
				});
			}
		}
		catch { }
	}

	// Les 300 derniers téléchargements terminés sont gardés.
	private void SauverTelechargements()
	{
		if (Prive) return;
		try
		{
			var a = new JsonArray();
			// Running or paused entries are never written. Of the rest, only the last 300 in list
			// order (the newest) are kept. With 350 finished entries, the oldest 50 leave the file
			// but stay in memory.
			foreach (var d in telechargements.Where(t => t.Etat != "encours" && t.Etat != "pause").TakeLast(300))
			{
				a.Add(new JsonObject
				{
					["nom"] = d.Nom, ["chemin"] = d.Chemin, ["url"] = d.Url, ["etat"] = d.Etat,
					["recu"] = d.Recu, ["total"] = d.Total, ["debut"] = d.Debut, ["groupe"] = d.Groupe
				});
			}
			Directory.CreateDirectory(Parametres.Dossier);
			File.WriteAllText(FichierTelechargements, a.ToJsonString());
		}
		catch { }
	}

	/// <summary>
	/// Setting Handled hides WebView2's own download UI, so this list is the only view of the
	/// download.
	/// </summary>
	private void SuivreTelechargement(CoreWebView2DownloadStartingEventArgs e)
	{
		// History is loaded first so new entries come after the saved ones and get later ids.
		LireTelechargements();
		e.Handled = true;
		var op = e.DownloadOperation;
		if (AdresseMorte(op.Uri))
		{
			// The .crx file is handed to the extension code by its file name instead of being
			// downloaded.
			e.Cancel = true;
			if (Path.GetExtension(e.ResultFilePath).Equals(".crx", StringComparison.OrdinalIgnoreCase))
				ExtensionDuStore(Path.GetFileName(e.ResultFilePath));
			return;
		}
		var t = new Telechargement
		{
			Id = prochainTelechargement++,
			Operation = op,
			Chemin = e.ResultFilePath,
			Nom = Path.GetFileName(e.ResultFilePath),
			Url = op.Uri,
			Total = (long)(op.TotalBytesToReceive ?? 0),
			Debut = DateTimeOffset.Now.ToUnixTimeMilliseconds()
		};
		telechargements.Add(t);
		op.BytesReceivedChanged += (_, _) =>
		{
			t.Recu = op.BytesReceived;
			t.Total = (long)(op.TotalBytesToReceive ?? 0);
			// Au plus quatre envois par seconde.
			if ((DateTime.Now - derniereProgression).TotalMilliseconds < 250) return;
			derniereProgression = DateTime.Now;
			EnvoyerTelechargements();
		};
		op.StateChanged += (_, _) =>
		{
			t.Recu = op.BytesReceived;
			t.Chemin = op.ResultFilePath;
			t.Nom = Path.GetFileName(op.ResultFilePath);
			// An interruption the user caused is "annule"; any other interruption is "interrompu".
			// Any other state keeps "pause" if a pause set it, otherwise "encours".
			t.Etat = op.State switch
			{
				CoreWebView2DownloadState.Completed => "fini",
				CoreWebView2DownloadState.Interrupted => op.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled ? "annule" : "interrompu",
				_ => t.Etat == "pause" ? "pause" : "encours"
			};
			if (t.Etat == "fini")
				bulle.Montrer("Téléchargé : " + t.Nom, "Ouvrir", () => OuvrirFichier(t.Chemin));
			if (t.Etat is "fini" or "annule" or "interrompu")
			{
				// Clearing Operation ends control of the download. dlRetirer and dlVider only
				// remove entries whose Operation is null.
				t.Operation = null;
				SauverTelechargements();
			}
			EnvoyerTelechargements();
		};
		bulle.Montrer("Téléchargement de " + t.Nom + "…", "Voir", () => OuvrirInterne(PageTelechargements));
		EnvoyerTelechargements();
	}

	// La liste, du plus récent au plus ancien.
	private JsonObject ListeTelechargements()
	{
		var a = new JsonArray();
		// Entries are appended as they start, so reading in reverse gives newest first without
		// changing the list.
		foreach (var d in Enumerable.Reverse(telechargements))
		{
			a.Add(new JsonObject
			{
				["id"] = d.Id, ["nom"] = d.Nom, ["url"] = d.Url, ["etat"] = d.Etat,
				["recu"] = d.Recu, ["total"] = d.Total, ["debut"] = d.Debut, ["groupe"] = d.Groupe,
				["existe"] = d.Etat == "fini" && File.Exists(d.Chemin)
			});
		}
		return new JsonObject { ["type"] = "telechargements", ["liste"] = a };
	}

	// Chaque onglet ouvert sur la page des téléchargements reçoit la liste à jour.
	private void EnvoyerTelechargements()
	{
		var a = ListeTelechargements();
		foreach (var c in Onglets)
		{
			var v = c.Vue?.CoreWebView2;
			// Matching by prefix also catches the page with a query or fragment. Each tab gets its
			// own deep copy of the JSON.
			if (v != null && c.Url.StartsWith(PageTelechargements, StringComparison.OrdinalIgnoreCase))
				Envoyer(v, a.DeepClone().AsObject());
		}
	}

	private static void OuvrirFichier(string chemin)
	{
		try
		{
			// A missing file or a failed launch does nothing. Shell execution opens the file with
			// its associated program.
			if (File.Exists(chemin))
				Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
		}
		catch { }
	}

	private void CommandeTelechargement(CoreWebView2 source, JsonObject m)
	{
		LireTelechargements();
		// A missing id becomes 0, and no entry has id 0, so b is null.
		var b = telechargements.FirstOrDefault(x => x.Id == ((int?)m["id"] ?? 0));
		switch ((string?)m["type"])
		{
			case "dlOuvrir":
				if (b != null) OuvrirFichier(b.Chemin);
				return;
			case "dlDossier":
				try
				{
					// If the file exists, Explorer opens with it selected; otherwise its folder
					// opens. An unknown id opens the default downloads folder.
					if (b != null && File.Exists(b.Chemin))
						Process.Start("explorer.exe", "/select,\"" + b.Chemin + "\"");
					else
						Process.Start(new ProcessStartInfo(b == null ? DossierTelechargements : Path.GetDirectoryName(b.Chemin) ?? "") { UseShellExecute = true });
				}
				catch { }
				return;
			case "dlAnnuler":
				// Only a live download can be cancelled. StateChanged then marks it "annule" and
				// saves.
				b?.Operation?.Cancel();
				return;
			case "dlPause":
				b?.Operation?.Pause();
				// Etat is set here by hand because StateChanged keeps "pause" only when it is
				// already set.
				if (b?.Operation != null)
				{
					b.Etat = "pause";
					EnvoyerTelechargements();
				}
				return;
			case "dlReprendre":
				// Resumes only when WebView2 reports the download can resume.
				if (b?.Operation?.CanResume == true)
				{
					b.Operation.Resume();
					b.Etat = "encours";
					EnvoyerTelechargements();
				}
				return;
			case "dlGroupe":
				if (b != null)
				{
					var g = ((string?)m["groupe"] ?? "").Trim();
					// The group is trimmed and cut to 40 characters; an empty value clears it. A
					// 50-character name keeps its first 40.
					b.Groupe = g.Length > 40 ? g[..40] : g;
					SauverTelechargements();
				}
				// The list is sent even for an unknown id so the page redraws.
				EnvoyerTelechargements();
				return;
			case "dlRetirer":
				// A running download cannot be removed.
				if (b != null && b.Operation == null)
				{
					telechargements.Remove(b);
					SauverTelechargements();
				}
				EnvoyerTelechargements();
				return;
			case "dlVider":
				// Removes every entry except running ones.
				telechargements.RemoveAll(x => x.Operation == null);
				SauverTelechargements();
				EnvoyerTelechargements();
				return;
			default:
				// Any other type, including a plain request for the list, is answered only to the
				// view that sent it.
				Envoyer(source, ListeTelechargements());
				return;
		}
	}
}
