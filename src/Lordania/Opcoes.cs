using System;

namespace Lordania;

/// <summary>
/// <para>O que o outro programa nos manda quando nos abre.</para>
/// <para>Hoje é um recado só: não apareça, fique na bandeja (o programa é chamado com
/// <c>--bandeja</c>). Endereço diferente do de produção existe para teste, e só endereços
/// http ou https são aceitos.</para>
/// </summary>
internal sealed record Opcoes(bool Bandeja, Uri Endereco)
{
    /// <summary>O endereço de onde vem o programa do cliente.</summary>
    public static readonly Uri Producao = new("https://app.example/app");

    /// <summary>
    /// Later arguments win: a second --url replaces the first, and an unknown argument is skipped
    /// without error.
    /// </summary>
    public static Opcoes Ler(string[] args)
    {
        var bandeja = false;
        var endereco = Producao;

        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--bandeja") bandeja = true;
            else if ((args[i] == "--url") && (i + 1 < args.Length))
            {
                // The value after --url is consumed even when rejected; a relative or non-http(s)
                // address keeps the production one.
                if (Uri.TryCreate(args[++i], UriKind.Absolute, out var v) &&
                    (v.Scheme == Uri.UriSchemeHttp || v.Scheme == Uri.UriSchemeHttps))
                    endereco = v;
            }
        }

        // Aberto pelo início automático, fica quieto na bandeja.
        if (Pacote.AbertaPeloInicioAutomatico()) bandeja = true;

        // Bandeja may be true from the auto-start check even without --bandeja.
        return new Opcoes(bandeja, endereco);
    }
}
