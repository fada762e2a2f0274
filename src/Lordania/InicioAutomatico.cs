using Microsoft.Win32;

namespace Lordania;

/// <summary>
/// Início automático com o Windows. Fora do pacote, usa a chave Run da conta, com o .exe
/// atual e a bandeira --bandeja. Dentro do pacote, usa o StartupTask (Pacote).
/// </summary>
internal static class InicioAutomatico
{
    private const string Chave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Nome = "Lordania";

    /// <summary>O comando completo gravado no registro: o .exe atual com --bandeja.</summary>
    private static string Comando => $"\"{System.Windows.Forms.Application.ExecutablePath}\" --bandeja";

    /// <summary>Fora do pacote: há valor no registro; dentro, o que o Windows diz.</summary>
    public static Task<bool> Ativo()
    {
        if (Pacote.Instalado)
            return Pacote.InicioAutomaticoAtivo();

        using var chave = Registry.CurrentUser.OpenSubKey(Chave, writable: false);
        // Only a string value counts as on; a value of another kind reads as off.
        return Task.FromResult(chave?.GetValue(Nome) is string);
    }

    /// <summary>Liga: fora do pacote grava no registro; dentro, pede ao Windows.</summary>
    public static Task<bool> Ativar()
    {
        if (Pacote.Instalado)
            return Pacote.LigarInicioAutomatico();

        // CreateSubKey opens the Run key or creates it, so the value can always be written here.
        using var chave = Registry.CurrentUser.CreateSubKey(Chave, writable: true);
        chave.SetValue(Nome, Comando, RegistryValueKind.String);
        return Task.FromResult(true);
    }

    /// <summary>Desliga: fora do pacote o valor do registro some; dentro, pede ao Windows.</summary>
    public static Task Desativar()
    {
        if (Pacote.Instalado)
            return Pacote.DesligarInicioAutomatico();

        using var chave = Registry.CurrentUser.OpenSubKey(Chave, writable: true);
        // Missing key or value is fine: turning off something already off does nothing.
        chave?.DeleteValue(Nome, throwOnMissingValue: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Se o .exe mudou de lugar e o registro ainda aponta o antigo, regrava o comando atual.
    /// Só toca no registro quando está ativado e diferente. Dentro do pacote não faz nada.
    /// </summary>
    public static void Corrigir()
    {
        if (Pacote.Instalado)
            return;

        using var chave = Registry.CurrentUser.OpenSubKey(Chave, writable: true);
        // Rewrites only an existing, different entry, so this never turns starting with Windows on
        // by itself.
        if (chave?.GetValue(Nome) is string atual && atual != Comando)
            chave.SetValue(Nome, Comando, RegistryValueKind.String);
    }
}
