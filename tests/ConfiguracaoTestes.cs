/*
 * Checks that the window's box and maximized state survive a restart through the configuration
 * file, and that an off-screen box or a cut-off file falls back to the defaults.
 */
using System.Drawing;
using Xunit;

namespace Lordania.Testes;

public class ConfiguracaoTestes
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with no configuration file
    /// and no Run value.
    /// </summary>
    public ConfiguracaoTestes() => Apoio.Zerar();

    [Fact]
    public void CaixaEMaximizadaSaoGuardadasERestauradas() => Apoio.Rodar(() =>
    {
        var caixa = new Rectangle(60, 50, 1000, 700);
        var janela = Apoio.AbrirNaLoja();
        janela.Bounds = caixa;
        Apoio.Item(janela, "Sair").PerformClick();
        Assert.Equal(Retangulo.De(caixa), Configuracao.Carregar().Janela);
        var outra = Apoio.Abrir();
        Assert.Equal(FormStartPosition.Manual, outra.StartPosition);
        Assert.Equal(caixa, outra.Bounds);

        // Sem gerenciador de janelas no Xvfb, maximizar não pega: o estado vem do arquivo.
        new Configuracao { Janela = Retangulo.De(caixa), Maximizada = true }.Salvar();
        Assert.Equal(FormWindowState.Maximized, Apoio.Abrir().WindowState);
    });

    [Fact]
    public void CaixaForaDasTelasCentraEArquivoEstragadoDaOPadrao() => Apoio.Rodar(() =>
    {
        // A box at 20000,20000 lies off every screen, so it is expected to be dropped in favour of
        // centring.
        new Configuracao { Janela = new Retangulo(20000, 20000, 800, 600) }.Salvar();
        Assert.Equal(FormStartPosition.CenterScreen, Apoio.Abrir().StartPosition);

        // The JSON stops mid-object, so Carregar is expected to give the defaults, and
        // AvisouBandeja reads false even though true came before the cut.
        File.WriteAllText(Apoio.ArquivoDeConfiguracao, """{"AvisouBandeja": true, "Janela": """);
        Assert.False(Configuracao.Carregar().AvisouBandeja);
    });
}
