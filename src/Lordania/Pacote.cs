/*
 * Works out once, when the class is first used, whether the process runs inside an app package, by
 * asking kernel32 for its package name; if that API is missing, the process counts as not
 * packaged. The auto-start members are fixed: they report auto-start as off and change nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Lordania;

/// <summary>
/// Se o programa instalado é o da Microsoft Store ou o "programa de verdade".
/// </summary>
internal static class Pacote
{
    private const string TarefaDeInicio = "LordaniaInicio";
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int tamanho, char[] nome);

    private static bool Detectar()
    {
        try
        {
            var tamanho = 0;
            // A zero size and a null buffer only probe the call. Any result other than
            // APPMODEL_ERROR_NO_PACKAGE counts as packaged, including a buffer-too-small error.
            return GetCurrentPackageFullName(ref tamanho, null) != APPMODEL_ERROR_NO_PACKAGE;
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            return false; // Windows 7: a API da Store nem existe lá.
        }
    }

    public static readonly bool Instalado = Detectar();

    public static bool AbertaPeloInicioAutomatico()
    {
        return false;
    }

    public static Task<bool> InicioAutomaticoAtivo()
    {
        return Task.FromResult(false);
    }

    public static Task<bool> LigarInicioAutomatico()
    {
        return Task.FromResult(false);
    }

    public static Task DesligarInicioAutomatico()
    {
        return Task.CompletedTask;
    }
}
