// SUBSTITUTO (stand-in) do runtime Edge WebView2 e do pacote Microsoft.Web.WebView2.
// O WebView2 de verdade é um navegador que só roda no Windows, com o runtime do Edge; aqui não há
// motor de navegador. Este substituto tem só os membros que o Lordania usa, com as assinaturas do
// pacote real: busca a página por HTTP, lê o título, mostra o texto da página e dispara os eventos
// na thread da interface. O que o script da página ou um clique faria (janela nova, mensagem,
// permissão, tela cheia, fechar) vira um método público de CoreWebView2, para testes e ensaios.
// No Windows o programa usa o pacote real (src/Lordania.csproj).

using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>A versão do substituto; sem runtime (a pasta do WEBVIEW2_BROWSER_EXECUTABLE_FOLDER
        /// não existe), a exceção do pacote real.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            var pasta = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(pasta) && !Directory.Exists(pasta))
                throw new WebView2RuntimeNotFoundException($"Não há runtime do WebView2 em {pasta}.");
            return "0.0.0.0 (substituto)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null)
                Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, ServerUnreachable, Timeout, ConnectionAborted, ConnectionReset, Disconnected,
        CannotConnect, HostNameNotResolved, OperationCanceled,
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Notifications, ClipboardRead, Autoplay }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Feito = new();
        public void Complete() => Feito.TrySetResult(true);
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
    }

    public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        internal CoreWebView2Deferral Adiamento;
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() => Adiamento ??= new CoreWebView2Deferral();
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }

    public class CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind) : EventArgs
    {
        public string Uri { get; } = uri;
        public CoreWebView2PermissionKind PermissionKind { get; } = permissionKind;
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri, string initiatingOrigin) : EventArgs
    {
        public string Uri { get; } = uri;
        public string InitiatingOrigin { get; } = initiatingOrigin;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Cliente = new();
        // Recebe o HTML da página mostrada, para o controle pintar o texto.
        private readonly Action<string> aoMostrar;
        // Conta as navegações: a que termina depois de outra ter começado foi substituída.
        private int navegacoes;

        internal CoreWebView2(Action<string> aoMostrar) => this.aoMostrar = aoMostrar;

        public CoreWebView2Settings Settings { get; } = new();
        public string DocumentTitle { get; private set; } = "";
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<object> WindowCloseRequested;

        public async void Navigate(string uri)
        {
            var endereco = new Uri(uri);
            var inicio = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel)
                return;

            if (endereco.Scheme != System.Uri.UriSchemeHttp && endereco.Scheme != System.Uri.UriSchemeHttps)
            {
                // mailto:, tel: e afins: quem abre é o sistema, se a página deixar.
                var origem = System.Uri.TryCreate(Source, UriKind.Absolute, out var atual) ? atual.GetLeftPart(UriPartial.Authority) : "";
                var lancar = new CoreWebView2LaunchingExternalUriSchemeEventArgs(uri, origem);
                LaunchingExternalUriScheme?.Invoke(this, lancar);
                try { if (!lancar.Cancel) Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { /* nada no sistema abre esse endereço */ }
                return;
            }

            var numero = ++navegacoes;
            string html = null;
            var erro = CoreWebView2WebErrorStatus.Unknown;
            try { html = await Cliente.GetStringAsync(endereco); }
            catch (TaskCanceledException) { erro = CoreWebView2WebErrorStatus.Timeout; }
            catch (HttpRequestException ex) { erro = ErroDe(ex); }

            // O await volta para a thread da interface: os eventos saem de lá, como no WebView2.
            if (numero != navegacoes)
                NavigationCompleted?.Invoke(this, new(false, CoreWebView2WebErrorStatus.OperationCanceled));
            else if (html == null)
                NavigationCompleted?.Invoke(this, new(false, erro));
            else
                Mostrar(endereco.ToString(), html);
        }

        internal void NavegarParaTexto(string html)
        {
            navegacoes++;
            Mostrar("about:blank", html);
        }

        private void Mostrar(string fonte, string html)
        {
            Source = fonte;
            var titulo = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = WebUtility.HtmlDecode(titulo.Groups[1].Value);
            aoMostrar(html);
            DocumentTitleChanged?.Invoke(this, null);
            NavigationCompleted?.Invoke(this, new(true, CoreWebView2WebErrorStatus.Unknown));
        }

        // Sob o Mono, a falha de conexão chega como HttpRequestException sobre um SocketException.
        private static CoreWebView2WebErrorStatus ErroDe(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
                if (e is SocketException s)
                    return s.SocketErrorCode switch
                    {
                        SocketError.ConnectionRefused => CoreWebView2WebErrorStatus.CannotConnect,
                        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => CoreWebView2WebErrorStatus.HostNameNotResolved,
                        SocketError.TimedOut => CoreWebView2WebErrorStatus.Timeout,
                        SocketError.ConnectionReset => CoreWebView2WebErrorStatus.ConnectionReset,
                        SocketError.ConnectionAborted => CoreWebView2WebErrorStatus.ConnectionAborted,
                        SocketError.NetworkUnreachable or SocketError.HostUnreachable => CoreWebView2WebErrorStatus.ServerUnreachable,
                        _ => CoreWebView2WebErrorStatus.Unknown,
                    };
            return CoreWebView2WebErrorStatus.Unknown;
        }

        // ----- o que a página faria: só no substituto, para testes e ensaios -----

        /// <summary>Um window.open da página: pede a janela nova e, se o pedido recebeu uma view,
        /// ela navega para o endereço depois de liberado o adiamento.</summary>
        public async Task PedirNovaJanela(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, e);
            if (e.Adiamento != null)
                await e.Adiamento.Feito.Task;
            e.NewWindow?.Navigate(uri);
        }

        /// <summary>Um chrome.webview.postMessage da página atual.</summary>
        public void MandarMensagem(string json) => WebMessageReceived?.Invoke(this, new(Source, json));

        /// <summary>A página atual pede uma permissão; devolve o estado que o manipulador deixou.</summary>
        public CoreWebView2PermissionState PedirPermissao(CoreWebView2PermissionKind tipo)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs(Source, tipo);
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        /// <summary>Um elemento da página entra (true) ou sai (false) da tela cheia.</summary>
        public void MudarTelaCheia(bool ativa)
        {
            ContainsFullScreenElement = ativa;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        /// <summary>Um window.close da página.</summary>
        public void PedirFechar() => WindowCloseRequested?.Invoke(this, null);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>O controle: pinta o texto da página atual, sem as marcas.</summary>
    public class WebView2 : Control
    {
        // O HTML da página atual; o texto que se vê sai dele na hora de pintar.
        private string html = "";

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(pagina => { html = pagina; Invalidate(); });
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent) => CoreWebView2.NavegarParaTexto(htmlContent);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var semMarcas = Regex.Replace(html, @"<(script|style|title)[^>]*>.*?</\1>|<[^>]+>", " ",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var texto = Regex.Replace(WebUtility.HtmlDecode(semMarcas), @"\s+", " ").Trim();
            TextRenderer.DrawText(e.Graphics, texto, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
