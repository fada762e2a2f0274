#nullable enable

using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Lordania;

internal static class Programa
{
    private const string Canal = "Lordania.Nutricao.Janela";

    [STAThread]
    private static void Main(string[] args)
    {
        var opcoes = Opcoes.Ler(args);

        // Only the first process gets ownership; the name is shared machine-wide in the session,
        // so a second launch sees primeiroAberto false.
        using var mutex = new Mutex(true, Canal, out var primeiroAberto);
        // Auto-reset, so each Set wakes the running window once and then clears.
        using var chamado = new EventWaitHandle(false, EventResetMode.AutoReset, Canal + ".Mostrar");

        if (!primeiroAberto)
        {
            // O usuário tentou abrir o Lordania de novo, ou a bandeja chamou de novo: a
            // janela que já existe é a que importa, ela mostra a si mesma de dentro, com
            // calma, em vez de abrir um segundo programa por cima do primeiro.
            chamado.Set();
            // The second copy exits without reading its own options; its --url and --bandeja are
            // ignored.
            return;
        }

        // Checked only in the first copy, after the mutex is taken, so a later launch still
        // signals instead of warning again.
        if (!WebView2Instalado())
        {
            AvisarSemWebView2();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new Janela(opcoes, chamado));
        // Keeps the mutex reachable until the window closes, so ownership is not lost to
        // collection mid-run.
        GC.KeepAlive(mutex);
    }

    private static bool WebView2Instalado()
    {
        // An empty or missing version string means no usable runtime.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    private static void AvisarSemWebView2()
    {
        // WebView2 já vem no Windows 11 e no Windows 10 atualizado; quem não tem é quem
        // desligou as atualizações, e aí o remédio é a página da Microsoft, não um
        // programa nosso que tenta instalar outro programa por baixo do pano.
        var quer = MessageBox.Show(
            "O Lordania precisa do Microsoft Edge WebView2, que faz parte do Windows mas não foi encontrado neste computador.\n\nQuer abrir a página da Microsoft para instalá-lo? Leva um minuto e não pede reinício.",
            "Lordania", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (quer == DialogResult.Yes)
            Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
    }
}
