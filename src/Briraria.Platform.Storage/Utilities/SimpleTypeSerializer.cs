/*
 * Turns an array of simple values into one pipe-separated string of type-name and value pairs, and
 * back again, so that each value keeps its type. SerializeValue writes the enum member name, the
 * separator, then the value in a culture-invariant form, and Serialize joins these pairs with the
 * same separator. Deserialize splits the whole string and reads the tokens two at a time through
 * DeserializeValue, which maps each name back to a parser. Strings pass through StringEscaper so
 * that the separator never appears inside a value and cannot shift the pairing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Briraria.Platform.Storage.Utilities;

/// <summary>
/// Реализация сериализации простых типов в строку для раннее сохраненной записи истории
/// </summary>
public static class SimpleTypeSerializer
{
    private const string Separator = "|";
    private const string DateTimeFormat = "O";

    /// <summary>
    /// Members are written and read by name, so renaming one stops previously serialized strings
    /// that use the old name from being read.
    /// </summary>
    private enum SimpleTypeDiscriminator
    {
        Bool,
        Byte,
        DateTime,
        Decimal,
        Double,
        Guid,
        Int,
        Long,
        Short,
        String,
        TimeSpan,
        Null
    }

    private static string SerializeValue(object value)
    {
        // Example: the int 5 gives "Int|5".
        Func<SimpleTypeDiscriminator, string, string> WriteKeyValuesPair = (discriminator, t) => $"{discriminator}{Separator}{t}";
        if (value is Guid)
        {
            var v = (Guid)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Guid, v.ToString());
        }
        if (value is bool)
        {
            var v = (bool)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Bool, v.ToString());
        }
        if (value is byte)
        {
            var v = (byte)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Byte, v.ToString(CultureInfo.InvariantCulture));
        }
        if (value is DateTime)
        {
            var v = (DateTime)value;
            // The round-trip "O" format keeps the DateTime kind and full precision, and ParseExact
            // with RoundtripKind reads it back.
            return WriteKeyValuesPair(SimpleTypeDiscriminator.DateTime, v.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
        }
        if (value is decimal)
        {
            var v = (decimal)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Decimal, v.ToString(CultureInfo.InvariantCulture));
        }
        if (value is double)
        {
            var v = (double)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Double, v.ToString(CultureInfo.InvariantCulture));
        }
        if (value is long)
        {
            var v = (long)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Long, v.ToString(CultureInfo.InvariantCulture));
        }
        if (value is int)
        {
            var v = (int)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Int, v.ToString(CultureInfo.InvariantCulture));
        }
        if (value is short)
        {
            var v = (short)value;
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Short, v.ToString(CultureInfo.InvariantCulture));
        }
        if (value is string text)
        {
            // Example: "a|b" is encoded as "a=.b", giving "String|a=.b", so the value holds no
            // separator.
            return WriteKeyValuesPair(SimpleTypeDiscriminator.String, StringEscaper.Encode(text, Separator));
        }
        if (value is TimeSpan)
        {
            var v = (TimeSpan)value;
            // Stored as the tick count, an exact integer that long.Parse reads back.
            return WriteKeyValuesPair(SimpleTypeDiscriminator.TimeSpan, v.Ticks.ToString(CultureInfo.InvariantCulture));
        }

        // Reached only for null, because every type test above fails for a null value; it writes
        // "Null|" with an empty value token.
        if (value == null)
        {
            return WriteKeyValuesPair(SimpleTypeDiscriminator.Null, string.Empty);
        }

        // Any other type, such as float or char, throws here.
        throw new NotImplementedException("Тип " + value.GetType().FullName + " не поддерживается методом.");
    }

    private static object DeserializeValue(string valueInString, string discriminator)
    {
        // Enum.TryParse matches the member names written by SerializeValue; an unrecognised name
        // throws.
        if (!Enum.TryParse(typeof(SimpleTypeDiscriminator), discriminator, out object? t))
        {
            throw new Exception("Дискриминатор типа " + discriminator + " не распознан.");
        }
        var discriminatorKey = (SimpleTypeDiscriminator)t;
        if (discriminatorKey == SimpleTypeDiscriminator.Null)
        {
            // The null-forgiving operator only silences the nullable warning; the array element is
            // null.
            return null!;
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Guid)
        {
            return Guid.Parse(valueInString);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Bool)
        {
            return bool.Parse(valueInString);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Byte)
        {
            return byte.Parse(valueInString, CultureInfo.InvariantCulture);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.DateTime)
        {
            return DateTime.ParseExact(valueInString, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Decimal)
        {
            return decimal.Parse(valueInString, CultureInfo.InvariantCulture);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Double)
        {
            return double.Parse(valueInString, CultureInfo.InvariantCulture);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Long)
        {
            return long.Parse(valueInString, CultureInfo.InvariantCulture);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Int)
        {
            return int.Parse(valueInString, CultureInfo.InvariantCulture);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.Short)
        {
            return short.Parse(valueInString, CultureInfo.InvariantCulture);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.String)
        {
            return StringEscaper.Decode(valueInString, Separator);
        }
        if (discriminatorKey == SimpleTypeDiscriminator.TimeSpan)
        {
            long ticks = long.Parse(valueInString, CultureInfo.InvariantCulture);
            return new TimeSpan(ticks);
        }
        throw new NotImplementedException($"Дискриминатор {discriminatorKey} не поддерживается методом.");
    }

    /// <summary>
    /// Метод сериализации простых типов списка объектов в строку
    /// </summary>
    /// <param name="values"> Список объектов объектов </param>
    /// <returns> Строка сериализованных объектов </returns>
    public static string Serialize(object[] values)
    {
        List<string> tokens = new List<string>();

        foreach (var value in values)
        {
            tokens.Add(SerializeValue(value));
        }

        // Example: [5, "a|b", null] gives "Int|5|String|a=.b|Null|".
        return string.Join(Separator, tokens);
    }

    /// <summary>
    /// Метод десериализации строки в массив объектов 
    /// </summary>
    /// <param name="serializedArray"> Строка с сериализованными объектами </param>
    /// <returns> Список объектов </returns>
    public static object[] Deserialize(string serializedArray)
    {
        // Null or empty input gives an empty array, which matches Serialize of an empty array
        // returning an empty string.
        if (String.IsNullOrEmpty(serializedArray))
        {
            return [];
        }

        string[] splitData = serializedArray.Split(Separator);
        List<object> values = new List<object>();

        // Tokens come as name and value pairs, so i steps by two. The example above splits into
        // six tokens, read as (Int, 5), (String, a=.b) and (Null, empty). An odd token count makes
        // splitData[i + 1] throw IndexOutOfRangeException.
        for (int i = 0; i < splitData.Length; i += 2)
        {
            values.Add(DeserializeValue(splitData[i + 1], splitData[i]));
        }
        return values.ToArray();
    }
}
