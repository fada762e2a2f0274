/*
 * Checks the startup entry under the current user's Run key: the first start writes it, the tray
 * menu item switches it and shows its state, a removal made outside the program holds on later
 * starts, and a value pointing at another executable is rewritten.
 */
using Microsoft.Win32;
using Xunit;

namespace Lordania.Testes;

public class InicioAutomaticoTestes
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The exact string the Run value must hold: the quoted path of the running executable followed
    /// by --bandeja.
    /// </summary>
    private static readonly string Comando = $"\"{Application.ExecutablePath}\" --bandeja";

    public InicioAutomaticoTestes() => Apoio.Zerar();

    /// <summary>
    /// Returns null when either the key or the value is missing, so Assert.Null covers both cases.
    /// </summary>
    private static object Valor()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(Run);
        return chave?.GetValue("Lordania");
    }

    [Fact]
    public void PrimeiraPartidaLigaEAMarcaDoMenuSegueOValor() => Apoio.Rodar(() =>
    {
        var item = Apoio.Item(Apoio.Abrir(), "Iniciar com o Windows");
        Assert.Equal(Comando, Valor());
        Assert.True(Configuracao.Carregar().InicioAutomaticoConfigurado);
        Assert.True(item.Checked);

        item.PerformClick();
        Assert.Null(Valor());
        Assert.False(item.Checked);
        item.PerformClick();
        Assert.Equal(Comando, Valor());

        // Desligado por fora: a marca acompanha quando o menu abre, e a partida seguinte não religa.
        using (var chave = Registry.CurrentUser.OpenSubKey(Run, writable: true))
            chave!.DeleteValue("Lordania");
        var menu = (ContextMenuStrip)item.Owner;
        menu.Show(System.Drawing.Point.Empty);
        Assert.False(item.Checked);
        menu.Hide();
        Assert.False(Apoio.Item(Apoio.Abrir(), "Iniciar com o Windows").Checked);
        Assert.Null(Valor());
    });

    [Fact]
    public void PartidaSeguinteRegravaOValorQueApontaOutroExe() => Apoio.Rodar(() =>
    {
        // With InicioAutomaticoConfigurado already true this is not a first start, yet the stale
        // path is still expected to be replaced by Comando.
        new Configuracao { InicioAutomaticoConfigurado = true }.Salvar();
        using (var chave = Registry.CurrentUser.CreateSubKey(Run))
            chave.SetValue("Lordania", "\"/antigo/Lordania.exe\" --bandeja");
        Apoio.Abrir();
        Assert.Equal(Comando, Valor());
    });
}
