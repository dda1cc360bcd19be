/*
 * Orders strings the way the Windows shell does by handing both to the native StrCmpLogicalW from
 * shlwapi.dll, so digit runs compare by numeric value.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CryptoProvider.Goskey.Requests;

/// <summary>
/// Естественный порядок строк, как в Проводнике: "Запрос 2" перед "Запрос 10".
/// </summary>
internal sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string x, string y);

    public int Compare(string x, string y)
    {
        // Null arguments compare as empty strings.
        return StrCmpLogicalW(x ?? string.Empty, y ?? string.Empty);
    }
}
