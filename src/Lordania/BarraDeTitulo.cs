using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Lordania;

/// <summary>
/// Faixa de topo da janela, pintada pelo DWM com a cor do tema do editor.
/// Silenciosa onde o sistema não suporta: a janela continua certa, só não ganha a cor.
/// </summary>
internal static class BarraDeTitulo
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int atributo, ref int valor, int tamanho);

    /// <summary>A cor atual da faixa.</summary>
    public static Color Cor { get; private set; } = ColorTranslator.FromHtml("#FAF7F2");

    /// <summary>Se o tema atual é escuro: a faixa então usa o modo escuro do DWM.</summary>
    public static bool Escuro { get; private set; }

    /// <summary>Guarda a cor e o tom escuro/claro: vale para as janelas que abrirem depois.</summary>
    public static void Lembrar(Color cor, bool escuro)
    {
        Cor = cor;
        Escuro = escuro;
    }

    /// <summary>Pinta a faixa da janela com a cor mais recente recebida do editor.</summary>
    public static void Aplicar(Form janela) => Aplicar(janela, Cor, Escuro);

    /// <summary>Pinta a faixa com a cor dada, em 0x00BBGGRR como o DWM quer.</summary>
    public static void Aplicar(Form janela, Color cor, bool escuro)
    {
        // Before the handle exists there is no window for the DWM to paint; reading Handle here
        // would create it early.
        if (!janela.IsHandleCreated)
            return;

        var hwnd = janela.Handle;
        // Colour packed as 0x00BBGGRR: R in the low byte, B shifted 16. Example: #FAF7F2 gives
        // 0x00F2F7FA.
        var bgr = cor.R | (cor.G << 8) | (cor.B << 16);
        var modoEscuro = escuro ? 1 : 0;
        // O texto da faixa contrasta com ela: branco no tema escuro, preto no claro.
        var texto = escuro ? 0x00FFFFFF : 0x00000000;

        try
        {
            // Dark mode goes first so the caption, border and text colours set next are what stays
            // painted.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref modoEscuro, 4);
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref bgr, 4);
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref bgr, 4);
            DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref texto, 4);
        }
        catch (Exception)
        {
            // Win10 antigo não conhece cor de faixa nem claro/escuro com essa API.
        }
    }

    /// <summary>
    /// Lê a mensagem de tema do editor ("tipo": "tema", com "fundo" e "escuro").
    /// Devolve false se não for uma mensagem de tema válida; o que faltar fica como estava.
    /// </summary>
    public static bool LerMensagem(string json, out Color cor, out bool escuro)
    {
        // Start from the remembered values so a message missing "fundo" or "escuro" leaves that
        // part unchanged.
        cor = Cor;
        escuro = Escuro;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                return false;
            // A missing or non-string "tipo" fails here, and GetString on a non-string throws into
            // the catch below.
            if (!raiz.TryGetProperty("tipo", out var tipo) || tipo.GetString() != "tema")
                return false;

            if (raiz.TryGetProperty("fundo", out var fundoElemento) && fundoElemento.ValueKind == JsonValueKind.String)
            {
                var fundo = fundoElemento.GetString() ?? "";
                // Only #RRGGBB reaches FromHtml; named colours, three-digit or alpha forms keep
                // the previous colour.
                if (Regex.IsMatch(fundo, "^#[0-9a-fA-F]{6}$"))
                    cor = ColorTranslator.FromHtml(fundo);
            }

            // Only a real JSON boolean is taken; "true" as a string or 1 keep the previous value.
            if (raiz.TryGetProperty("escuro", out var escuroElemento)
                && (escuroElemento.ValueKind == JsonValueKind.True || escuroElemento.ValueKind == JsonValueKind.False))
                escuro = escuroElemento.GetBoolean();

            return true;
        }
        catch (Exception)
        {
            // Malformed JSON ends here as not-a-theme-message; the out values keep the remembered
            // colour and tone.
            return false;
        }
    }
}
