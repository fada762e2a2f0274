using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordania;

/// <summary>Preferências pequenas do programa, gravadas em JSON na pasta local do usuário.</summary>
internal sealed class Configuracao
{
    public static readonly string Pasta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lordania");
    /// <summary>
    /// WebView2 data lives under the same per-user folder as the settings file.
    /// </summary>
    public static readonly string PastaDados = Path.Combine(Pasta, "WebView2");

    private static readonly string Arquivo = Path.Combine(Pasta, "configuracao.json");
    /// <summary>
    /// Null fields such as Janela are left out of the file and read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public Retangulo? Janela { get; set; }
    public bool Maximizada { get; set; }
    public bool InicioAutomaticoConfigurado { get; set; }

    /// <summary>Já mostramos a explicação de o fechar esconder o editor. Aparece uma vez.</summary>
    public bool AvisouBandeja { get; set; }

    /// <summary>
    /// Never throws for a missing, unreadable or corrupt file; the caller always gets defaults to
    /// work with.
    /// </summary>
    public static Configuracao Carregar()
    {
        try
        {
            if (File.Exists(Arquivo))
                return JsonSerializer.Deserialize<Configuracao>(File.ReadAllText(Arquivo), Json) ?? new Configuracao();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Preferência estragada: recomeça do padrão em vez de impedir o editor de abrir.
        }

        return new Configuracao();
    }

    public void Salvar()
    {
        try
        {
            // The folder may not exist on first run; WriteAllText does not create it.
            Directory.CreateDirectory(Pasta);
            File.WriteAllText(Arquivo, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Se o Windows não deixar gravar agora, o editor ainda abre na posição padrão.
        }
    }
}

/// <summary>Retângulo gravável em JSON sem depender do tipo de desenho do Windows.</summary>
internal sealed record Retangulo(int X, int Y, int Largura, int Altura)
{
    public System.Drawing.Rectangle ParaRectangle() => new(X, Y, Largura, Altura);

    public static Retangulo De(System.Drawing.Rectangle r) => new(r.X, r.Y, r.Width, r.Height);
}
