/*
 * Checks rules that need no window: command-line parsing, validation of theme messages and
 * detection of a missing WebView2 runtime.
 */
using System.Drawing;
using System.Reflection;
using Xunit;

namespace Lordania.Testes;

public class RegrasTestes
{
    [Fact]
    public void UrlSoHttpOuHttpsAUltimaValeEOValorEConsumido()
    {
        // With repeated --url options the last valid one wins, and a scheme other than HTTP or
        // HTTPS falls back to Opcoes.Producao.
        Assert.Equal(new Uri("https://b.example/"), Opcoes.Ler(["--url", "http://a.example/", "--url", "https://b.example/"]).Endereco);
        Assert.Equal(Opcoes.Producao, Opcoes.Ler(["--url", "ftp://a.example/"]).Endereco);
        // --url takes the next argument even when it looks like an option, so --bandeja is
        // swallowed here; unknown options are skipped.
        Assert.False(Opcoes.Ler(["--url", "--bandeja"]).Bandeja);
        Assert.True(Opcoes.Ler(["--outra", "--bandeja"]).Bandeja);
    }

    [Fact]
    public void MensagemDeTemaSoValeCompletaEBemFormada()
    {
        var antes = Color.FromArgb(1, 2, 3);
        BarraDeTitulo.Lembrar(antes, false);
        // Cut-off JSON, a bare string, another tipo and a tipo that is not a string are each
        // expected to be rejected.
        Assert.False(BarraDeTitulo.LerMensagem("{\"tipo\":", out _, out _));
        Assert.False(BarraDeTitulo.LerMensagem("\"tema\"", out _, out _));
        Assert.False(BarraDeTitulo.LerMensagem("""{"tipo":"outro","fundo":"#000000"}""", out _, out _));
        Assert.False(BarraDeTitulo.LerMensagem("""{"tipo":1}""", out _, out _));

        // Cor fora de #RRGGBB e "escuro" que não é booleano ficam como estavam.
        Assert.True(BarraDeTitulo.LerMensagem("""{"tipo":"tema","fundo":"#fff","escuro":"true"}""", out var cor, out var escuro));
        Assert.Equal(antes, cor);
        Assert.False(escuro);
        Assert.True(BarraDeTitulo.LerMensagem("""{"tipo":"tema","fundo":"#0A0B0C","escuro":true}""", out cor, out escuro));
        Assert.Equal(Color.FromArgb(10, 11, 12).ToArgb(), cor.ToArgb());
        Assert.True(escuro);
    }

    [Fact]
    public void SemRuntimeDoWebView2OProgramaAvisaEmVezDeAbrir()
    {
        // WebView2Instalado is private, so it is reached by reflection; with the folder variable
        // unset it is expected to report true.
        var instalado = typeof(Programa).GetMethod("WebView2Instalado", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.True((bool)instalado.Invoke(null, null));
        // A missing folder makes GetAvailableBrowserVersionString throw
        // WebView2RuntimeNotFoundException, and false is expected; finally clears the variable for
        // later tests.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nao/existe");
        try { Assert.False((bool)instalado.Invoke(null, null)); }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
    }
}
