// Stands in for the Edge WebView2 renderer (Microsoft.Web.WebView2 package), which can't run here.
// It runs no script. This file: enums, event arguments and the small value classes.
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2CapturePreviewImageFormat { Png = 0 }
public enum CoreWebView2DownloadInterruptReason { UserCanceled = 26 }
public enum CoreWebView2DownloadState { InProgress = 0, Interrupted = 1, Completed = 2 }
public enum CoreWebView2FaviconImageFormat { Png = 0 }
public enum CoreWebView2HostResourceAccessKind { Deny = 0, DenyCors = 2 }
public enum CoreWebView2KeyEventKind { KeyDown = 0, SystemKeyDown = 2 }
public enum CoreWebView2MemoryUsageTargetLevel { Normal = 0, Low = 1 }
public enum CoreWebView2PreferredColorScheme { Auto = 0, Dark = 2 }
public enum CoreWebView2TrackingPreventionLevel { None = 0, Balanced = 2, Strict = 3 }
public enum CoreWebView2WebResourceContext { All = 0 }

public class WebView2RuntimeNotFoundException : Exception
{
    internal WebView2RuntimeNotFoundException() : base("WebView2 runtime not found") { }
}

public class CoreWebView2Deferral : IDisposable
{
    readonly TaskCompletionSource<bool> fin = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal CoreWebView2Deferral() { }
    internal Task Fin => fin.Task;
    public void Complete() => fin.TrySetResult(true);
    void IDisposable.Dispose() => Complete();
}

// The deferrals an event's handlers asked for; the stand-in waits for all of them.
sealed class Reports
{
    readonly List<CoreWebView2Deferral> liste = [];
    internal CoreWebView2Deferral Nouveau() { var d = new CoreWebView2Deferral(); liste.Add(d); return d; }
    internal Task Tous() => Task.WhenAll(liste.Select(d => d.Fin));
}

public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
{
    internal CoreWebView2AcceleratorKeyPressedEventArgs(CoreWebView2KeyEventKind genre, uint touche) { KeyEventKind = genre; VirtualKey = touche; }
    public bool Handled { get; set; }
    public CoreWebView2KeyEventKind KeyEventKind { get; }
    public uint VirtualKey { get; }
}

public class CoreWebView2BasicAuthenticationResponse
{
    internal CoreWebView2BasicAuthenticationResponse() { }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
}

public class CoreWebView2BasicAuthenticationRequestedEventArgs : EventArgs
{
    readonly Reports reports = new();
    internal CoreWebView2BasicAuthenticationRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public CoreWebView2BasicAuthenticationResponse Response { get; } = new();
    public bool Cancel { get; set; }
    public CoreWebView2Deferral GetDeferral() => reports.Nouveau();
    internal Task Attendre() => reports.Tous();
}

public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
{
    internal CoreWebView2BrowserProcessExitedEventArgs() { }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation op) { DownloadOperation = op; ResultFilePath = op.ResultFilePath; }
    public bool Cancel { get; set; }
    public CoreWebView2DownloadOperation DownloadOperation { get; }
    public bool Handled { get; set; }
    public string ResultFilePath { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok) => IsSuccess = ok;
    public bool IsSuccess { get; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public bool Cancel { get; set; }
    public string Uri { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    readonly Reports reports = new();
    internal CoreWebView2NewWindowRequestedEventArgs(string uri, CoreWebView2WindowFeatures traits) { Uri = uri; WindowFeatures = traits; }
    public CoreWebView2Deferral GetDeferral() => reports.Nouveau();
    internal Task Attendre() => reports.Tous();
    public bool Handled { get; set; }
    public CoreWebView2 NewWindow { get; set; }
    public string Uri { get; }
    public CoreWebView2WindowFeatures WindowFeatures { get; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs() { }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    public string Uri { get; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new(uri);
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2WebResourceResponse
{
    readonly string entetes;
    internal CoreWebView2WebResourceResponse(Stream contenu, int statut, string entetes)
    { Content = contenu; StatusCode = statut; this.entetes = entetes ?? ""; }
    public Stream Content { get; }
    public int StatusCode { get; }
    // Headers come as "Name: value" lines.
    internal string? Entete(string nom) => entetes.Split('\n').Select(l => l.Split([':'], 2))
        .FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals(nom, StringComparison.OrdinalIgnoreCase))?[1].Trim();
}

public class CoreWebView2WindowFeatures
{
    public CoreWebView2WindowFeatures(uint? largeur = null, uint? hauteur = null)
    { HasSize = largeur != null && hauteur != null; Width = largeur ?? 0; Height = hauteur ?? 0; }
    public bool HasSize { get; }
    public uint Width { get; }
    public uint Height { get; }
}

public class CoreWebView2ProcessInfo
{
    internal CoreWebView2ProcessInfo(int id) => ProcessId = id;
    public int ProcessId { get; }
}

public class CoreWebView2Settings
{
    internal CoreWebView2Settings() { }
    /// <summary>
    /// Both start true here; in WebView2 password autosave starts off, while general autofill
    /// starts on.
    /// </summary>
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
}

public class CoreWebView2ControllerOptions
{
    internal CoreWebView2ControllerOptions() { }
    public bool IsInPrivateModeEnabled { get; set; }
}

// Only named by CoreWebView2EnvironmentOptions' constructor; the stand-in registers no scheme.
public class CoreWebView2CustomSchemeRegistration
{
    public CoreWebView2CustomSchemeRegistration(string schemeName) { }
}

public class CoreWebView2EnvironmentOptions
{
    /// <summary>
    /// Only the browser arguments and language are kept; the compatible browser version and the
    /// single sign-on flag are dropped, where WebView2 keeps them as properties and honours them.
    /// </summary>
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null,
        bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
    { AdditionalBrowserArguments = additionalBrowserArguments; Language = language; }
    public string AdditionalBrowserArguments { get; set; }
    public bool AreBrowserExtensionsEnabled { get; set; }
    public string Language { get; set; }
}
