using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lordania;

/// <summary>A janela do Lordania: hospeda a loja num controle WebView2.
///
/// O que a torna um aplicativo de verdade:
///   - uma janela com nome, ícone, tamanho próprio e posição lembrada;
///   - confere se o endereço ainda é do Lordania: o que for de fora abre no navegador de sempre;
///   - o X manda a janela para a bandeja em vez de fechar;
///   - a barra de título acompanha a cor que a página pede;
///   - sem conexão, a tela diz isso, em vez de aparecer uma página em branco.</summary>
internal sealed partial class Janela : Form
{
    // As cores da loja. O Fundo é o que aparece ANTES da página - o "Abrindo..." e, se a rede
    // cair, a tela de contorno -, então tem que ser o mesmo da loja.
    private static readonly Color Fundo = ColorTranslator.FromHtml("#FAF7F2");
    private static readonly Color Escuro = ColorTranslator.FromHtml("#2F4034");
    private static readonly Color Salvia = ColorTranslator.FromHtml("#7A8B6F");

    /// <summary>O que é da LORDANIA: o que estiver aqui abre DENTRO do aplicativo; o resto, no
    /// navegador. O login do Google e o pagamento do Mercado Pago também ficam aqui dentro.</summary>
    private static readonly string[] DominiosDaLordania =
    [
        "lordania.app.br",
        "pridavan.com.br",
        "pridavan.workers.dev",             // o endereço pela rota do Cloudflare
        "app.example",                          // o endereço de produção (Opcoes.Producao)
        "localhost", "127.0.0.1",
        "accounts.google.com",                  // o login do Google
        "supabase.co",                          // a base da loja
        "mercadopago.com.br", "mercadopago.com", "mercadolivre.com.br", "mercadolibre.com",
    ];

    private readonly Opcoes opcoes;
    private readonly Configuracao config;
    private readonly WebView2 web;
    private readonly Label carregando;
    private readonly NotifyIcon bandeja;
    private readonly ToolStripMenuItem itemInicioAutomatico;

    private bool podeAparecer;
    private bool saindo;
    private bool webIniciado;
    private (FormWindowState Estado, Rectangle Caixa)? estadoAntesDaTelaCheia;
    // Antes da página carregar, é o endereço do comando; depois, é o da última navegação da loja.
    private Uri destino;

    public Janela(Opcoes opcoes, EventWaitHandle pedidoDeMostrar)
    {
        this.opcoes = opcoes;
        destino = opcoes.Endereco;
        config = Configuracao.Carregar();
        // Com a bandeja ligada, quem abre o programa é o ícone; sem ela, a janela aparece de uma vez.
        podeAparecer = !opcoes.Bandeja;

        Text = "Lordania";
        Icon = IconeDaLordania();
        ShowIcon = false;
        BackColor = Fundo;
        AutoScaleMode = AutoScaleMode.None;
        MinimumSize = Escalar(new Size(900, 600));
        PosicionarJanela();

        // Enquanto o navegador embutido abre, a janela não fica em branco: mostra que está
        // carregando, na cor da loja.
        carregando = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Abrindo o Lordania…",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Salvia,
            BackColor = Fundo,
            Font = new Font("Segoe UI", 12)
        };

        web = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Fundo
        };

        Controls.Add(web);
        Controls.Add(carregando);
        carregando.BringToFront();

        itemInicioAutomatico = new ToolStripMenuItem("Iniciar com o Windows") { CheckOnClick = true };
        itemInicioAutomatico.Click += (_, _) => AlternarInicioAutomatico();

        var itemAbrir = new ToolStripMenuItem("Abrir o Lordania");
        itemAbrir.Font = new Font(itemAbrir.Font, FontStyle.Bold);
        itemAbrir.Click += (_, _) => Mostrar();

        var itemNavegador = new ToolStripMenuItem("Abrir no navegador");
        // Na página sem conexão a view está em about:blank: vale a última página da loja.
        itemNavegador.Click += (_, _) => AbrirNoNavegador(web.Source is { Scheme: "http" or "https" } fonte ? fonte : destino);

        var itemSair = new ToolStripMenuItem("Sair");
        itemSair.Click += (_, _) => Sair();

        var menu = new ContextMenuStrip();
        menu.Items.AddRange([itemAbrir, itemNavegador, new ToolStripSeparator(), itemInicioAutomatico,
                             new ToolStripSeparator(), itemSair]);
        // O que está marcado pode ter sido mexido no Gerenciador de Tarefas ou nas configurações do
        // Windows depois de a janela abrir: confere na hora em que o menu aparece.
        menu.Opening += (_, _) => AtualizarItemInicioAutomatico();

        bandeja = new NotifyIcon
        {
            Icon = Icon,
            Text = "Lordania",
            ContextMenuStrip = menu,
            Visible = true
        };
        bandeja.DoubleClick += (_, _) => Mostrar();
        bandeja.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Mostrar(); };

        ConfigurarInicioAutomatico();
        EscutarSegundaChamada(pedidoDeMostrar);

        HandleCreated += (_, _) => BarraDeTitulo.Aplicar(this);
        // Both HandleCreated handlers run on every handle creation; the webIniciado flag in
        // IniciarWebView keeps the browser from being set up twice if the handle is recreated.
        HandleCreated += async (_, _) => await IniciarWebView();

        // With the tray on, the window stays hidden, so its handle would never be created and the
        // store would not start loading; forcing the handle here starts WebView2 in the
        // background, and the page is ready when the icon opens the window.
        if (opcoes.Bandeja)
            CreateHandle();
    }

    private Size Escalar(Size s)
    {
        // Example: at 144 DPI the factor is 1.5 and 900×600 becomes 1350×900; the cast to int
        // truncates.
        // The screen's DPI is read without creating the form's handle, which would start the view early.
        using var tela = Graphics.FromHwnd(IntPtr.Zero);
        var fator = tela.DpiX / 96f;
        return new Size((int)(s.Width * fator), (int)(s.Height * fator));
    }

    private async Task IniciarWebView()
    {
        if (webIniciado)
            return;
        webIniciado = true;

        try
        {
            // Os dados do navegador (cache, login, campos lembrados) ficam na pasta de dados do programa.
            var ambiente = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Configuracao.PastaDados,
                options: new CoreWebView2EnvironmentOptions { Language = "pt-BR" });

            // Kept before EnsureCoreWebView2Async so auxiliary windows share the same environment
            // and therefore the same login and cache; if creation throws, this can still hold an
            // environment whose view never started.
            ambienteDoWebView = ambiente;
            await web.EnsureCoreWebView2Async(ambiente);
        }
        catch (Exception ex)
        {
            carregando.Text = $"Não foi possível iniciar o navegador embutido.\n\n{ex.Message}";
            carregando.ForeColor = Escuro;
            return;
        }

        var nucleo = web.CoreWebView2;

        AjustesComuns(nucleo);

        // Os campos de e-mail e senha se lembram no navegador.
        nucleo.Settings.IsPasswordAutosaveEnabled = true;
        nucleo.Settings.IsGeneralAutofillEnabled = true;

        nucleo.DocumentTitleChanged += (_, _) => AtualizarTitulo();
        nucleo.WebMessageReceived += (_, e) => AoReceberMensagem(e);

        nucleo.NavigationStarting += AoComecarNavegacao;
        nucleo.NavigationCompleted += AoTerminarNavegacao;

        nucleo.NewWindowRequested += (_, e) => AoPedirNovaJanela(e);
        nucleo.ContainsFullScreenElementChanged += (_, _) => TelaCheia(nucleo.ContainsFullScreenElement);

        nucleo.Navigate(destino.ToString());
    }

    // Uma janela auxiliar (pedido de nova janela abaixo) usa o mesmo ambiente da janela principal.
    private CoreWebView2Environment? ambienteDoWebView;

    /// <summary>O que precisa valer em toda janela com uma view do Chromium, a principal e as
    /// auxiliares.</summary>
    public static void AjustesComuns(CoreWebView2 nucleo)
    {
        var ajustes = nucleo.Settings;
        ajustes.IsStatusBarEnabled = false;
        ajustes.AreDefaultScriptDialogsEnabled = true;
        ajustes.AreBrowserAcceleratorKeysEnabled = true;

        nucleo.PermissionRequested += (_, e) =>
        {
            // Para as páginas da Lordania, microfone, câmera, notificações, área de transferência e
            // reprodução automática ficam liberados; o resto segue o padrão.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var origem) && EDaLordania(origem))
                e.State = e.PermissionKind is CoreWebView2PermissionKind.Microphone or
                                              CoreWebView2PermissionKind.Camera or
                                              CoreWebView2PermissionKind.Notifications or
                                              CoreWebView2PermissionKind.ClipboardRead or
                                              CoreWebView2PermissionKind.Autoplay
                    ? CoreWebView2PermissionState.Allow
                    : e.State;
        };

        // mailto, tel e whatsapp só abrem se a página é a própria Lordania. O resto é recusado.
        nucleo.LaunchingExternalUriScheme += (_, e) =>
        {
            // An origin that does not parse counts as not from the store, so the launch is
            // cancelled.
            var aCasa = Uri.TryCreate(e.InitiatingOrigin, UriKind.Absolute, out var origem) && EDaLordania(origem);
            var esquema = Uri.TryCreate(e.Uri, UriKind.Absolute, out var destino)
                ? destino.Scheme.ToLowerInvariant() : "";
            // "is" binds tighter than "&&", so this reads aCasa && (esquema is one of the three);
            // a launch from outside the store is always cancelled, whatever the scheme.
            e.Cancel = !(aCasa && esquema is "mailto" or "tel" or "whatsapp");
        };
    }

    private void TelaCheia(bool ativa)
    {
        if (ativa)
        {
            // The state is saved before the border and state change; if the order were reversed,
            // leaving full screen would restore the borderless box instead of the real window.
            estadoAntesDaTelaCheia = (WindowState, Bounds);
            FormBorderStyle = FormBorderStyle.None;
            // A maximized window ignores Bounds, so it goes to Normal first and then covers the
            // whole monitor, taskbar included.
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
        }
        else if (estadoAntesDaTelaCheia is var (estado, caixa))
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            // Bounds goes back before WindowState: if a maximized window were set first, the box
            // would end up as its restore size and not as its visible position.
            Bounds = caixa;
            WindowState = estado;
            estadoAntesDaTelaCheia = null;
        }
    }

    private void AoComecarNavegacao(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            return;

        // tel:, mailto:, whatsapp: e afins vêm por aqui tanto quanto as páginas.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return;

        if (EDaLordania(uri))
        {
            // Only store addresses update destino, so the offline page and "Abrir no navegador"
            // point to the last store page, never to an outside site.
            destino = uri;
            return;
        }

        // Um link para outro site não abre dentro do programa: abre no navegador de sempre, e a
        // loja fica como estava.
        e.Cancel = true;
        AbrirNoNavegador(uri);
    }

    private void AoTerminarNavegacao(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            carregando.Visible = false;
            return;
        }

        // Every error except OperationCanceled hides the label, so a failed page never stays
        // behind "Abrindo o Lordania…".
        switch (e.WebErrorStatus)
        {
            // Abandonar uma navegação substituída por outra não é erro: a página de verdade aparece
            // logo em seguida.
            case CoreWebView2WebErrorStatus.OperationCanceled:
                break;

            case CoreWebView2WebErrorStatus.ServerUnreachable
                or CoreWebView2WebErrorStatus.CannotConnect or CoreWebView2WebErrorStatus.HostNameNotResolved
                or CoreWebView2WebErrorStatus.Timeout or CoreWebView2WebErrorStatus.ConnectionAborted
                or CoreWebView2WebErrorStatus.ConnectionReset or CoreWebView2WebErrorStatus.Disconnected:
                // Sem conexão: uma página da casa, com botão para tentar de novo, em vez da página
                // de erro do Chromium.
                carregando.Visible = false;
                // NavigateToString does not raise NavigationStarting with an http address, so
                // destino stays as the page that failed and the retry button goes back there.
                web.NavigateToString(PaginaSemConexao(destino));
                break;

            default:
                carregando.Visible = false;
                break;
        }
    }

    // Todo link que pede para abrir em outra janela passa por aqui. O que é de fora vai para o
    // navegador; o que é da Lordania abre numa janela auxiliar do próprio programa.
    private async void AoPedirNovaJanela(CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Links that are not http or https, or do not parse, also fall through to the auxiliary
        // window, not to the browser.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
            !EDaLordania(uri))
        {
            e.Handled = true;
            AbrirNoNavegador(uri);
            return;
        }

        // The deferral holds the request open while the auxiliary view is created asynchronously;
        // Complete always runs in finally, even on failure, or the page would wait forever.
        var adiamento = e.GetDeferral();
        JanelaAuxiliar? auxiliar = null;
        try
        {
            // Hidden in the tray, Bounds no longer reflects the window; RestoreBounds gives the
            // last normal box to place the new window 40 px in from.
            auxiliar = new JanelaAuxiliar(Icon, Visible ? Bounds : RestoreBounds, Fundo);
            // Passes this same method along, so a new window asked from an auxiliary window
            // follows the same rules as one from the main window.
            await auxiliar.Preparar(ambienteDoWebView!, AoPedirNovaJanela);
            e.NewWindow = auxiliar.Nucleo;
            e.Handled = true;
            auxiliar.Show();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // O pedido passou do prazo ou a view sumiu no meio do caminho: a janela auxiliar, que
            // não chegou a aparecer, é descartada, e o deferral é liberado.
            auxiliar?.Dispose();
        }
        finally { adiamento.Complete(); }
    }

    // Um endereço é da Lordania se o host é um dos domínios da lista ou um subdomínio dele.
    public static bool EDaLordania(Uri uri)
    {
        var host = uri.Host;
        foreach (var nome in DominiosDaLordania)
            if (host.Equals(nome, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + nome, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static void AbrirNoNavegador(Uri uri)
    {
        // Só endereços http e https vão para o navegador.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return;

        try { Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { /* sem navegador na máquina: o link some */ }
    }

    /// <summary>A página interna que aparece quando a rede cai, com o endereço para tentar de
    /// novo - embutida como recurso, porque acontece justamente quando não há rede.</summary>
    private static string PaginaSemConexao(Uri destino)
    {
        // Without the "sem-conexao.html" resource, the ! turns into an exception here, inside the
        // navigation handler.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("sem-conexao.html")!;
        using var leitor = new StreamReader(stream);
        // Endereço como string de JavaScript: "\" e aspas escapados.
        var json = destino.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"");
        return leitor.ReadToEnd().Replace("{{URL}}", json);
    }

    private void AoReceberMensagem(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A barra de título conversa com a página; os sites de fora, não.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var origem) || !EDaLordania(origem))
            return;

        string json;
        // WebMessageAsJson can throw during the call; the message is then ignored.
        try { json = e.WebMessageAsJson; }
        catch (Exception) { return; }

        if (!BarraDeTitulo.LerMensagem(json, out var cor, out var escuro))
            return;

        BarraDeTitulo.Lembrar(cor, escuro);
        BarraDeTitulo.Aplicar(this, cor, escuro);

        // Enquanto a página carrega, a cor que aparece é a que a página pediu.
        BackColor = cor;
        web.DefaultBackgroundColor = cor;
    }

    private void AtualizarTitulo()
    {
        var titulo = web.CoreWebView2?.DocumentTitle?.Trim();
        Text = string.IsNullOrEmpty(titulo) ? "Lordania" : titulo;
    }

    // ----- janela e bandeja -------------------------------------------------

    protected override void SetVisibleCore(bool value) =>
        // Com a bandeja ligada, a janela nasce oculta e só aparece quando a pessoa quis (Mostrar()).
        base.SetVisibleCore(podeAparecer && value);

    private void Mostrar()
    {
        podeAparecer = true;
        if (!Visible)
            Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = config.Maximizada ? FormWindowState.Maximized : FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    private void Recolher()
    {
        GuardarPosicao();
        Hide();

        if (!config.AvisouBandeja)
        {
            config.AvisouBandeja = true;
            config.Salvar();
            bandeja.ShowBalloonTip(8000, "O Lordania continua aberta",
                "Ela fica aqui, perto do relógio. Clique no ícone para voltar, ou use Sair para encerrar.",
                ToolTipIcon.None);
        }
    }

    private void Sair()
    {
        saindo = true;
        GuardarPosicao();
        config.Salvar();
        bandeja.Visible = false;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // O X só recolhe a janela para a bandeja; fechar de verdade é pelo Sair.
        if (e.CloseReason == CloseReason.UserClosing && !saindo)
        {
            e.Cancel = true;
            Recolher();
            return;
        }

        GuardarPosicao();
        // GuardarPosicao does nothing when the window is hidden, so closing from the tray saves
        // the position recorded when it was hidden.
        config.Salvar();
        bandeja.Visible = false;
        bandeja.Dispose();
        base.OnFormClosing(e);
    }

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        GuardarPosicao();
    }

    // Onde a janela estava da última vez, desde que ainda haja monitor nesse lugar.
    private void PosicionarJanela()
    {
        // A saved position that no longer overlaps any monitor's working area is dropped, so the
        // window does not open off the screen.
        if (config.Janela is { } salva && salva.ParaRectangle() is { } caixa &&
            Screen.AllScreens.Any(t => t.WorkingArea.IntersectsWith(caixa)))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = caixa;
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1366, 768);
            var ideal = Escalar(new Size(1280, 820));
            // Ideal 1280×820 at 96 DPI, 1600×1025 at 120 DPI, but always 80 px smaller than the
            // working area: on a 1366×728 area it becomes 1280×648.
            Size = new Size(Math.Min(ideal.Width, area.Width - 80), Math.Min(ideal.Height, area.Height - 80));
        }

        if (config.Maximizada)
            WindowState = FormWindowState.Maximized;
    }

    private void GuardarPosicao()
    {
        if (!Visible)
            return;

        config.Maximizada = WindowState == FormWindowState.Maximized;
        // RestoreBounds é o tamanho de quando a janela não está maximizada; só guarda se for real.
        var caixa = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (caixa.Width > 0 && caixa.Height > 0)
            config.Janela = Retangulo.De(caixa);
    }

    // ----- iniciar com o Windows -------------------------------------------

    private async void AlternarInicioAutomatico()
    {
        try
        {
            if (itemInicioAutomatico.Checked)
            {
                // Ativar returning false is not an error; it can be a refusal by Windows, shown as
                // information.
                if (!await InicioAutomatico.Ativar())
                    MessageBox.Show(this,
                        "O Windows não deixou o Lordania religar o início automático. " +
                        "Ligue em Configurações › Aplicativos › Inicialização.",
                        "Lordania", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                await InicioAutomatico.Desativar();
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                       or IOException or System.Runtime.InteropServices.COMException)
        {
            MessageBox.Show(this,
                $"Não foi possível alterar o início automático. O Windows não permitiu " +
                $"gravar a configuração.\n\n{ex.Message}",
                "Lordania", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Runs even after failure, so the check mark goes back to whatever start with Windows is
        // actually doing.
        AtualizarItemInicioAutomatico();
    }

    /// <summary>Na primeira vez, liga o início com o Windows e anota isso; nas seguintes, só corrige
    /// o caminho do .exe se ele mudou de lugar.</summary>
    private async void ConfigurarInicioAutomatico()
    {
        try
        {
            if (!config.InicioAutomaticoConfigurado)
            {
                await InicioAutomatico.Ativar();
                config.InicioAutomaticoConfigurado = true;
                config.Salvar();
            }
            else
                InicioAutomatico.Corrigir();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                       or IOException or System.Runtime.InteropServices.COMException)
        {
            // O Windows não deixou mexer agora: a janela abre mesmo assim, sem aviso na partida.
        }

        AtualizarItemInicioAutomatico();
    }

    /// <summary>A marca do menu segue o que o início automático está de fato fazendo.</summary>
    private async void AtualizarItemInicioAutomatico() =>
        itemInicioAutomatico.Checked = await InicioAutomatico.Ativo();

    // ----- segunda chamada -------------------------------------------------

    /// <summary>Rodar o Lordania de novo não cria outra janela: a outra instância avisa esta pelo
    /// sinal, e ela aparece com a loja como estava.</summary>
    private void EscutarSegundaChamada(EventWaitHandle pedido)
    {
        new Thread(() =>
        {
            while (true)
            {
                // An auto-reset or manual signal wakes this loop once per set; Mostrar runs on the
                // UI thread via BeginInvoke.
                pedido.WaitOne();
                // IsDisposed is read from the background thread; between this check and
                // BeginInvoke the form can close, which is why InvalidOperationException also ends
                // the thread.
                if (IsDisposed) return;
                try { BeginInvoke(Mostrar); }
                catch (InvalidOperationException) { return; }  // o programa fechou no meio do caminho
            }
        }) { IsBackground = true, Name = "Lordania.SegundaChamada" }.Start();
    }

    // ----- ícone ------------------------------------------------------------

    private static Icon IconeDaLordania()
    {
        using var fluxo = Assembly.GetExecutingAssembly().GetManifestResourceStream("lordania.ico");
        // Without the embedded icon, the standard application icon is used, on the window and in
        // the tray.
        return fluxo is null ? SystemIcons.Application : new Icon(fluxo);
    }
}

/// <summary>Janela avulsa que hospeda a view de um pedido de nova janela do WebView2, com a
/// barra de título na cor da loja.</summary>
internal sealed class JanelaAuxiliar : Form
{
    public CoreWebView2 Nucleo => web.CoreWebView2;

    private readonly WebView2 web = new() { Dock = DockStyle.Fill };

    public JanelaAuxiliar(Icon icone, Rectangle referencia, Color fundo)
    {
        Text = "Lordania";
        Icon = icone;
        ShowIcon = false;
        BackColor = BarraDeTitulo.Cor;
        HandleCreated += (_, _) => BarraDeTitulo.Aplicar(this);
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        // 40 px in from each side: for a 1280×820 reference, the window comes out as 1200×740.
        Bounds = new Rectangle(referencia.X + 40, referencia.Y + 40,
            referencia.Width - 80, referencia.Height - 80);
        web.DefaultBackgroundColor = BarraDeTitulo.Cor;
        Controls.Add(web);
    }

    public async Task Preparar(CoreWebView2Environment ambiente,
        Action<CoreWebView2NewWindowRequestedEventArgs> aoPedirNovaJanela)
    {
        // The handle is created before the view so that EnsureCoreWebView2Async has a window to
        // attach to while the form has not been shown yet.
        CreateHandle();
        await web.EnsureCoreWebView2Async(ambiente);

        var nucleo = web.CoreWebView2;
        Janela.AjustesComuns(nucleo);

        nucleo.DocumentTitleChanged += (_, _) =>
        {
            var titulo = nucleo.DocumentTitle?.Trim();
            // Um documento aberto de um blob recebe o título padrão.
            if (nucleo.Source.StartsWith("blob:", StringComparison.Ordinal))
                titulo = "Documento · Lordania";
            Text = string.IsNullOrEmpty(titulo) ? "Documento · Lordania" : titulo;
        };
        nucleo.WindowCloseRequested += (_, _) => Close();
        nucleo.NewWindowRequested += (_, e) => aoPedirNovaJanela(e);
    }
}
