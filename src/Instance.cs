using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Garvadex;

/// <summary>
/// Le passage d'une adresse d'un Garvadex à l'autre : chaque fenêtre écoute sur la boucle locale,
/// et note son port dans instances/&lt;pid&gt; du dossier des données.
/// </summary>
internal static class Instance
{
    static string Dossier => Path.Combine(Parametres.Dossier, "instances");

    /// <summary>Les autres Garvadex de ce dossier de données, par pid.</summary>
    public static IEnumerable<int> Autres() => Directory.Exists(Dossier)
        ? Directory.GetFiles(Dossier).Select(f => int.TryParse(Path.GetFileName(f), out int pid) ? pid : 0).Where(pid => pid != 0 && pid != Environment.ProcessId)
        : [];

    /// <summary>
    /// Donne au processus pid une adresse (plusieurs : une par ligne ; aucune : un nouvel onglet) ;
    /// vrai s'il l'a prise.
    /// </summary>
    public static bool Envoyer(int pid, string adresse)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(Path.Combine(Dossier, pid.ToString()))));
            client.ReceiveTimeout = 5000;
            var flux = client.GetStream();
            var octets = Encoding.UTF8.GetBytes(adresse);
            flux.Write(octets, 0, octets.Length);
            // Closing the sending half tells the receiver the text is complete.
            client.Client.Shutdown(SocketShutdown.Send);
            return flux.ReadByte() == 1;
        }
        // A file left by a process that is gone, or a process that no longer answers: not taken.
        catch { return false; }
    }

    /// <summary>Écoute pour cette fenêtre tant qu'elle est ouverte ; ce qui arrive va à Recevoir.</summary>
    public static void Ecouter(Navigateur nav)
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        string fichier = Path.Combine(Dossier, Environment.ProcessId.ToString());
        Directory.CreateDirectory(Dossier);
        File.WriteAllText(fichier, ((IPEndPoint)ecoute.LocalEndpoint).Port.ToString());
        nav.FormClosed += (_, _) => { ecoute.Stop(); File.Delete(fichier); };
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = ecoute.AcceptTcpClient(); }
                catch { return; }   // Stop : la fenêtre est fermée
                // One connection that fails doesn't stop the listening.
                using (client)
                    try
                    {
                        var flux = client.GetStream();
                        string[] adresses = new StreamReader(flux, Encoding.UTF8).ReadToEnd().Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                        nav.BeginInvoke(new Action(() => nav.Recevoir(adresses)));
                        flux.WriteByte(1);
                    }
                    catch { }
            }
        }) { IsBackground = true }.Start();
    }
}
