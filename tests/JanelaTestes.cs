/*
 * Drives the main window and its helper windows against the local test store on the interface
 * thread. The public CoreWebView2 methods play the page's part: opening windows, posting messages,
 * asking permissions, going full screen and closing. Assertions read private fields such as
 * destino, carregando, bandeja and the control's html by reflection. Each test waits with
 * Apoio.Esperar wherever a fetch has to finish first.
 */
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Lordania.Testes;

public class JanelaTestes
{
    public JanelaTestes() => Apoio.Zerar();

    [Fact]
    public void AbreCentradaMostraAbrindoEDepoisAPaginaComSeuTitulo() => Apoio.Rodar(() =>
    {
        // /devagar holds its response for one second, so the loading label can be checked while
        // the page is still on its way.
        var janela = Apoio.Abrir("--url", Apoio.Loja + "devagar");
        janela.Show();
        var carregando = Apoio.Campo<Label>(janela, "carregando");
        Assert.True(carregando.Visible);
        Assert.Equal("Abrindo o Lordania…", carregando.Text);
        var area = Screen.PrimaryScreen.WorkingArea;
        Assert.Equal(FormStartPosition.CenterScreen, janela.StartPosition);
        // The expected size is 1280×820, capped at the working area minus 80 pixels each way; a
        // 1024×768 working area gives 944×688.
        Assert.Equal(new Size(Math.Min(1280, area.Width - 80), Math.Min(820, area.Height - 80)), janela.Size);

        // The label should hide only once the page arrives, and the caption then comes from the
        // page's title element.
        Apoio.Esperar(() => !carregando.Visible);
        Assert.Equal("Página /devagar", janela.Text);
    });

    [Fact]
    public void EnderecosDaLojaFicamNaJanelaEOsDeForaVaoAoNavegador() => Apoio.Rodar(() =>
    {
        var janela = Apoio.AbrirNaLoja();
        var nucleo = Apoio.Web(janela).CoreWebView2;
        // The outside address is expected to reach the system browser while the core's Source
        // stays on the store page.
        Assert.Equal(["https://outro.example/pagina"], Apoio.NoNavegador(() => nucleo.Navigate("https://outro.example/pagina"), "https://outro.example/pagina"));
        Assert.Equal(Apoio.Loja + "loja", nucleo.Source);
        // The private destino field is expected to keep the last address kept in the window, still
        // the store page.
        Assert.Equal(new Uri(Apoio.Loja + "loja"), Apoio.Campo<Uri>(janela, "destino"));

        // Um subdomínio da loja fica na janela (aqui, sem rede, termina na página de sem conexão).
        nucleo.Navigate("https://compras.lordania.app.br/carrinho");
        // destino is expected to change before the fetch fails, so the offline page can offer that
        // address, quoted in its html, to retry.
        Assert.Equal(new Uri("https://compras.lordania.app.br/carrinho"), Apoio.Campo<Uri>(janela, "destino"));
        Apoio.Esperar(() => janela.Text == "Lordania - sem conexão");
        Assert.Contains("\"https://compras.lordania.app.br/carrinho\"", Apoio.Campo<string>(Apoio.Web(janela), "html"));
        // A host that only ends with the store's name, with no dot before it, must not count as
        // the store.
        Assert.False(Janela.EDaLordania(new Uri("https://falsalordania.app.br/")));
    });

    [Fact]
    public void NovaJanelaDeForaVaiAoNavegadorEDaLojaAbreUmaAuxiliar() => Apoio.Rodar(() =>
    {
        var janela = Apoio.AbrirNaLoja();
        var nucleo = Apoio.Web(janela).CoreWebView2;
        // A new-window request for an outside address is expected to open the browser and create
        // no JanelaAuxiliar.
        Assert.Equal(["https://fora.example/x"], Apoio.NoNavegador(() => nucleo.PedirNovaJanela("https://fora.example/x"), "https://fora.example/x"));
        Assert.Empty(Application.OpenForms.OfType<JanelaAuxiliar>());

        nucleo.PedirNovaJanela(Apoio.Loja + "ajuda");
        Apoio.Esperar(() => Application.OpenForms.OfType<JanelaAuxiliar>().Any(a => a.Text == "Página /ajuda"));
        var auxiliar = Application.OpenForms.OfType<JanelaAuxiliar>().Single();
        // The helper is expected 40 pixels in from each side of the main window: a main window at
        // 0,0 sized 1000×700 gives a helper at 40,40 sized 920×620.
        Assert.Equal(new Rectangle(janela.Left + 40, janela.Top + 40, janela.Width - 80, janela.Height - 80), auxiliar.Bounds);

        // Da auxiliar, o pedido segue as mesmas regras; um documento sem título recebe o padrão.
        auxiliar.Nucleo.PedirNovaJanela(Apoio.Loja + "sem-titulo");
        // /sem-titulo serves no title element, so DocumentTitle comes back empty and the default
        // caption is expected.
        Apoio.Esperar(() => Application.OpenForms.OfType<JanelaAuxiliar>().Any(a => a.Text == "Documento · Lordania"));
        auxiliar.Nucleo.PedirFechar();
        // PedirFechar raises WindowCloseRequested synchronously, so disposal can be checked
        // straight away.
        Assert.True(auxiliar.IsDisposed);
    });

    [Fact]
    public void SemConexaoMostraAPaginaDaCasaComOEnderecoParaTentarDeNovo() => Apoio.Rodar(() =>
    {
        var janela = Apoio.AbrirSemConexao();
        Assert.False(Apoio.Campo<Label>(janela, "carregando").Visible);
        // Port 1 on loopback refuses the connection, and the offline page is expected to carry a
        // script that goes back to the original address.
        Assert.Contains("location.href = \"http://127.0.0.1:1/\"", Apoio.Campo<string>(Apoio.Web(janela), "html"));
    });

    [Fact]
    public void NavegacaoSubstituidaNaoEFaltaDeConexao() => Apoio.Rodar(() =>
    {
        var janela = Apoio.Abrir("--url", "http://127.0.0.1:1/");
        janela.Show();
        var nucleo = Apoio.Web(janela).CoreWebView2;
        var titulos = new List<string>();
        var terminadas = 0;
        nucleo.DocumentTitleChanged += (_, _) => titulos.Add(nucleo.DocumentTitle);
        nucleo.NavigationCompleted += (_, _) => terminadas++;
        // Each Navigate bumps the core's counter: the window's first fetch (number 1) ends after
        // this one (number 2) has started, so it reports OperationCanceled rather than an error.
        // Two completions arrive, and no offline page is expected, since that page would add a
        // second title.
        nucleo.Navigate(Apoio.Loja + "loja");
        Apoio.Esperar(() => terminadas >= 2);
        Assert.Equal(["Página /loja"], titulos);
    });

    [Fact]
    public void TemaDeUmaPaginaDaLojaRecoloreEValeParaNovasJanelas() => Apoio.Rodar(() =>
    {
        // The remembered colour is shared by the whole process, so the test first sets a known
        // starting value.
        BarraDeTitulo.Lembrar(Color.White, false);
        const string tema = """{"tipo":"tema","fundo":"#203040","escuro":true}""";
        // The offline page is not a store page, so its theme message is expected to be ignored and
        // the colour to stay white.
        Apoio.Web(Apoio.AbrirSemConexao()).CoreWebView2.MandarMensagem(tema);
        Assert.Equal(Color.White.ToArgb(), BarraDeTitulo.Cor.ToArgb());

        var janela = Apoio.AbrirNaLoja();
        Apoio.Web(janela).CoreWebView2.MandarMensagem(tema);
        // #203040 reads as red 0x20, green 0x30, blue 0x40.
        var cor = Color.FromArgb(0x20, 0x30, 0x40).ToArgb();
        Assert.Equal(cor, janela.BackColor.ToArgb());
        Assert.Equal(cor, Apoio.Web(janela).DefaultBackgroundColor.ToArgb());
        Assert.True(BarraDeTitulo.Escuro);

        Apoio.Web(janela).CoreWebView2.PedirNovaJanela(Apoio.Loja + "ajuda");
        Apoio.Esperar(() => Application.OpenForms.OfType<JanelaAuxiliar>().Any());
        // A helper opened after the theme message is expected to start with the same colour.
        Assert.Equal(cor, Application.OpenForms.OfType<JanelaAuxiliar>().Single().BackColor.ToArgb());
    });

    [Fact]
    public void PermissoesEEsquemasSoParaPaginasDaLoja() => Apoio.Rodar(() =>
    {
        var loja = Apoio.Web(Apoio.AbrirNaLoja()).CoreWebView2;
        var fora = Apoio.Web(Apoio.AbrirSemConexao()).CoreWebView2;
        foreach (var tipo in new[] { CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionKind.Camera,
                     CoreWebView2PermissionKind.Notifications, CoreWebView2PermissionKind.ClipboardRead,
                     CoreWebView2PermissionKind.Autoplay })
        {
            // Store pages are expected to get Allow for the five listed kinds, and a page outside
            // the store to keep Default.
            Assert.Equal(CoreWebView2PermissionState.Allow, loja.PedirPermissao(tipo));
            Assert.Equal(CoreWebView2PermissionState.Default, fora.PedirPermissao(tipo));
        }
        // An unlisted kind stays Default even for a store page.
        Assert.Equal(CoreWebView2PermissionState.Default, loja.PedirPermissao(CoreWebView2PermissionKind.UnknownPermission));

        // A program is made for all three addresses, so any launch would show up. Only tel: from a
        // store page is expected to reach the system; mailto: from outside the store and ftp: are
        // expected to be blocked.
        Assert.Equal(["tel:+5511999999999"], Apoio.NoNavegador(() =>
        {
            fora.Navigate("mailto:loja@example.com");
            loja.Navigate("ftp://arquivos.example/x");
            loja.Navigate("tel:+5511999999999");
        }, "mailto:loja@example.com", "ftp://arquivos.example/x", "tel:+5511999999999"));
    });

    [Fact]
    public void TelaCheiaCobreOMonitorSemBordaESairRestauraACaixa() => Apoio.Rodar(() =>
    {
        var janela = Apoio.AbrirNaLoja();
        var caixa = janela.Bounds = new Rectangle(70, 60, 1000, 700);
        var nucleo = Apoio.Web(janela).CoreWebView2;

        nucleo.MudarTelaCheia(true);
        Assert.Equal(FormBorderStyle.None, janela.FormBorderStyle);
        Assert.Equal(FormWindowState.Normal, janela.WindowState);
        // Full screen is expected as a borderless Normal window covering the monitor bounds, not
        // as a maximized one.
        Assert.Equal(Screen.FromControl(janela).Bounds, janela.Bounds);

        nucleo.MudarTelaCheia(false);
        Assert.Equal(FormBorderStyle.Sizable, janela.FormBorderStyle);
        Assert.Equal(FormWindowState.Normal, janela.WindowState);
        // Leaving full screen is expected to bring back the box the window had on entry.
        Assert.Equal(caixa, janela.Bounds);
    });

    [Fact]
    public void OXRecolheParaABandejaEOMenuAbreESai() => Apoio.Rodar(() =>
    {
        var janela = Apoio.AbrirNaLoja();
        // Close is expected to hide the window rather than dispose it, and to record that the tray
        // notice was given.
        janela.Close();
        Assert.False(janela.IsDisposed);
        Assert.False(janela.Visible);
        Assert.True(Configuracao.Carregar().AvisouBandeja);

        Apoio.Item(janela, "Abrir o Lordania").PerformClick();
        Assert.True(janela.Visible);
        Apoio.Item(janela, "Sair").PerformClick();
        Assert.True(janela.IsDisposed);
        Assert.False(Apoio.Campo<NotifyIcon>(janela, "bandeja").Visible);
    });

    [Fact]
    public void BandejaCarregaEscondidaEASegundaChamadaMostra() => Apoio.Rodar(() =>
    {
        // O mesmo evento com nome que Programa.Main cria; o Mono só o divide dentro do processo.
        const string nome = "Lordania.Nutricao.Janela.Mostrar";
        var janela = new Janela(Opcoes.Ler(["--bandeja", "--url", Apoio.Loja + "loja"]),
            new EventWaitHandle(false, EventResetMode.AutoReset, nome));
        janela.Show();
        Apoio.Esperar(() => janela.Text == "Página /loja");
        Assert.False(janela.Visible);

        // A second handle opened under the same name signals the window's event, as a second start
        // of the program would.
        new EventWaitHandle(false, EventResetMode.AutoReset, nome).Set();
        Apoio.Esperar(() => janela.Visible);
    });
}
