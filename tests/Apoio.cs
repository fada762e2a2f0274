using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

// Uma janela por vez: o registro, a configuração e o tema são do processo todo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lordania.Testes;

/// <summary>O que os testes têm em comum: a thread da interface, as páginas da loja servidas em
/// 127.0.0.1, o navegador (programas falsos no PATH) e o estado zerado.</summary>
internal static class Apoio
{
    public static readonly string ArquivoDeConfiguracao = Path.Combine(Configuracao.Pasta, "configuracao.json");
    private static readonly BlockingCollection<Action> Fila = new();
    private static readonly HttpListener Servidor = new();
    private static readonly string Programas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "programas");
    private static readonly string Abertos = Programas + ".abertos";

    /// <summary>A raiz da loja de teste; cada página tem o título "Página /caminho", menos /sem-titulo,
    /// e /devagar demora um segundo.</summary>
    public static readonly string Loja;

    static Apoio()
    {
        // A configuração e o registro do Mono (em $HOME) nunca são os do usuário: o comando do README
        // aponta os dois para uma pasta temporária.
        if (!Configuracao.Pasta.StartsWith(Path.GetTempPath()) ||
            !Environment.GetFolderPath(Environment.SpecialFolder.Personal).StartsWith(Path.GetTempPath()))
            throw new InvalidOperationException("Rode os testes pelo comando do README (HOME e XDG_DATA_HOME temporários).");

        // A interface toda numa thread só, com o contexto do Windows Forms, como no programa.
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var acao in Fila.GetConsumingEnumerable())
                acao();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Loja = $"http://127.0.0.1:{((IPEndPoint)livre.LocalEndpoint).Port}/";
        livre.Stop();
        Servidor.Prefixes.Add(Loja);
        Servidor.Start();
        new Thread(() =>
        {
            while (true)
            {
                var pedido = Servidor.GetContext();
                var caminho = pedido.Request.Url.AbsolutePath;
                if (caminho == "/devagar")
                    Thread.Sleep(1000);
                var titulo = caminho == "/sem-titulo" ? "" : $"<title>Página {caminho}</title>";
                var corpo = Encoding.UTF8.GetBytes($"<html><head>{titulo}</head><body>Texto de {caminho}</body></html>");
                pedido.Response.ContentType = "text/html; charset=utf-8";
                pedido.Response.OutputStream.Write(corpo, 0, corpo.Length);
                pedido.Response.Close();
            }
        }) { IsBackground = true }.Start();

        Directory.CreateDirectory(Programas);
        Environment.SetEnvironmentVariable("PATH", Programas + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Primeira partida: sem arquivo de configuração e sem valor na chave Run.</summary>
    public static void Zerar()
    {
        File.Delete(ArquivoDeConfiguracao);
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
        run?.DeleteValue("Lordania", throwOnMissingValue: false);
    }

    /// <summary>Roda o teste na thread da interface; no fim, as janelas que ele abriu somem.</summary>
    public static void Rodar(Action teste)
    {
        var fim = new TaskCompletionSource<bool>();
        Fila.Add(() =>
        {
            try { teste(); fim.SetResult(true); }
            catch (Exception ex) { fim.SetException(ex); }
            finally
            {
                foreach (var janela in Application.OpenForms.Cast<Form>().ToList())
                    janela.Dispose();
            }
        });
        fim.Task.GetAwaiter().GetResult();
    }

    /// <summary>Deixa a interface trabalhar até a condição valer.</summary>
    public static void Esperar(Func<bool> condicao)
    {
        var limite = DateTime.UtcNow.AddSeconds(20);
        while (!condicao())
        {
            if (DateTime.UtcNow > limite)
                throw new TimeoutException("A condição esperada não chegou a valer.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>A janela como Programa.Main a cria.</summary>
    public static Janela Abrir(params string[] args) =>
        new(Opcoes.Ler(args), new EventWaitHandle(false, EventResetMode.AutoReset));

    /// <summary>Mostra a janela, como Application.Run, e espera o título da página chegar.</summary>
    public static Janela Mostrar(Janela janela, string titulo)
    {
        janela.Show();
        Esperar(() => janela.Text == titulo);
        return janela;
    }

    public static Janela AbrirNaLoja(string caminho = "loja") =>
        Mostrar(Abrir("--url", Loja + caminho), "Página /" + caminho);

    /// <summary>Uma janela cuja página não é da loja: a de sem conexão (about:blank).</summary>
    public static Janela AbrirSemConexao() =>
        Mostrar(Abrir("--url", "http://127.0.0.1:1/"), "Lordania - sem conexão");

    public static WebView2 Web(Form janela) => Campo<WebView2>(janela, "web");

    public static T Campo<T>(object dono, string nome) =>
        (T)dono.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dono);

    public static ToolStripMenuItem Item(Janela janela, string texto) =>
        Campo<NotifyIcon>(janela, "bandeja").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == texto);

    /// <summary>Os endereços, entre os dados, que a ação mandou para o navegador (ao menos um).
    /// O Mono daqui não chama o xdg-open: abrir um endereço procura o próprio endereço como
    /// programa no PATH. Cada endereço ganha lá um programa que anota a si mesmo.</summary>
    public static string[] NoNavegador(Action acao, params string[] enderecos)
    {
        foreach (var endereco in enderecos)
        {
            var programa = Programas + "/" + endereco;
            Directory.CreateDirectory(Path.GetDirectoryName(programa)!);
            File.WriteAllText(programa, $"#!/bin/sh\necho '{endereco}' >> '{Abertos}'\n");
            Process.Start("chmod", $"+x \"{programa}\"")!.WaitForExit();
        }
        File.Delete(Abertos);
        acao();
        Esperar(() => File.Exists(Abertos));
        Thread.Sleep(300);
        return File.ReadAllLines(Abertos);
    }
}
