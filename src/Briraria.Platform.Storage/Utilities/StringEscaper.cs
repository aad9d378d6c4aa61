using System;
using System.Text;

namespace Briraria.Platform.Storage.Utilities;

/// <summary>
/// Кодирует и декодирует строку, удаляя символы которые передаются
/// </summary>
public class StringEscaper
{
    /// <summary>
    /// Символ, который указывает что это кодированная строка
    /// </summary>
    public const char CharacterToEncodeRemovingString = '.';

    private static void CheckArguments(string removeString, char escapeChar)
    {
        if (removeString == escapeChar.ToString())
        {
            throw new ArgumentOutOfRangeException(nameof(removeString));
        }
        if (removeString == CharacterToEncodeRemovingString.ToString())
        {
            throw new ArgumentOutOfRangeException(nameof(removeString));
        }
        if (escapeChar == CharacterToEncodeRemovingString)
        {
            throw new ArgumentOutOfRangeException(nameof(escapeChar));
        }
    }

    /// <summary>
    /// Кодирует строку  
    /// </summary>
    /// <param name="source"> Кодируемая строка </param>
    /// <returns> Условно закодированная строка </returns>
    public static string Encode(string source, string removeString = "|",
        char escapeChar = '=')
    {
        CheckArguments(removeString, escapeChar);
        return source
            .Replace($"{escapeChar}", $"{escapeChar}{escapeChar}")
            .Replace(removeString, $"{escapeChar}{CharacterToEncodeRemovingString}");
    }

    /// <summary>
    /// Декодирует строку  
    /// </summary>
    /// <param name="source"> Кодированная строка </param>
    /// <returns> Исходная строка </returns>
    public static string Decode(string source, string removeString = "|",
        char escapeChar = '=')
    {
        CheckArguments(removeString, escapeChar);
        var result = new StringBuilder();
        for (int i = 0; i < source.Length; i++)
        {
            if (i < source.Length - 1 && source[i] == escapeChar && source[i + 1] == escapeChar)
            {
                result.Append(escapeChar);
                i += 1;
            }
            else if (i < source.Length - 1 && source[i] == escapeChar && source[i + 1] == CharacterToEncodeRemovingString)
            {
                result.Append(removeString);
                i += 1;
            }
            else
            {
                result.Append(source[i]);
            }
        }
        return result.ToString();
    }
}
