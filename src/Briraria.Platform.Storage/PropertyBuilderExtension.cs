/*
 * Configures an Entity Framework Core property's column from mapping settings. Build takes the
 * column type given in the settings, or asks a provider-specific column type provider for one. It
 * then sets row version, fixed length, unicode, precision and the column type, and finally
 * attaches a value converter chosen by HasConversion. The column type is upper-cased partway
 * through, so the precision parsing, the Oracle number checks and HasConversion all compare
 * against upper-case literals. The remaining public methods only attach named annotations to the
 * property.
 */
using Briraria;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.ColumnType;
using Briraria.Platform.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System;

namespace Briraria.Platform.Storage
{
    public static class PropertyBuilderExtension
    {
        public static PropertyBuilder<TProperty> Build<TProperty>(
            this PropertyBuilder<TProperty> propertyBuilder,
            IModelOptionsExtension modelOptionsExtension,
            HbmProviderType providerType,
            DataType dataType,
            string[] types,
            bool version,
            int length,
            int precision,
            int scale,
            bool fixedLength,
            bool columnNotNull,
            bool unicode,
            HbmTimezoneType timezone,
            HbmAccuracyType accuracy)
        {
            // types[0] is the default column type for all providers, and types[(int)providerType +
            // 1] overrides it for one provider; for a provider whose integer value is 1, types[2]
            // is checked, so the array must reach that index.
            string columnType = types[0];
            var type = (int)providerType + 1;
            if (types[type] != null)
            {
                columnType = types[type];
            }

            // Only when neither slot is set is the type generated by the provider, and only then
            // is a maximum length applied.
            if (columnType == null)
            {
                // the providers know the storage types only: currency, ANSI strings, ids and time spans map onto them
                var storageType = dataType switch
                {
                    DataType.Currency => DataType.Decimal,
                    DataType.AnsiString => DataType.String,
                    DataType.TimeAsTimeSpan => DataType.TimeSpan,
                    DataType.Id => DataType.Int64,
                    _ => dataType
                };
                // AnsiString is mapped to String for the provider but always asks for a
                // non-unicode column, even if unicode is true.
                columnType = GetColumnProvider(providerType)
                    .GetColumnType(storageType, version, length, precision, scale, fixedLength, unicode && dataType != DataType.AnsiString, timezone, accuracy);
                propertyBuilder.HasMaxLength(dataType, version, length);
            }
            else if (providerType == HbmProviderType.Npgsql)
            {
                // On Npgsql an explicit "timestamp" or "time" in any case is rewritten to the
                // "without time zone" form; types generated by the provider are not touched here.
                if (string.Equals(columnType, "timestamp", StringComparison.InvariantCultureIgnoreCase))
                {
                    columnType = "timestamp without time zone";
                }

                if (string.Equals(columnType, "time", StringComparison.InvariantCultureIgnoreCase))
                {
                    columnType = "time without time zone";
                }
            }

            if (version)
            {
                propertyBuilder.IsRowVersion();
            }

            if (dataType == DataType.String)
            {
                if (fixedLength)
                {
                    propertyBuilder.IsFixedLength(true);
                }
            }

            if (dataType == DataType.String || dataType == DataType.Xml)
            {
                if (unicode)
                {
                    propertyBuilder.IsUnicode();
                }
            }

            // From here on the type is upper case, which the literal comparisons below and in
            // HasConversion depend on.
            columnType = columnType.ToUpperInvariant();

            int propPrecision;
            int propScale;
            // Currency takes both precision and scale, so "NUMBER(19,4)" gives precision 19 and
            // scale 4; Decimal, Double and Single below take the precision only.
            if (dataType == DataType.Currency && TryParseColumnType(columnType, out propPrecision, out propScale))
            {
                propertyBuilder.HasPrecision(propPrecision, propScale);
            }

            if (dataType == DataType.Decimal || dataType == DataType.Double || dataType == DataType.Single)
            {
                if (TryParseColumnType(columnType, out propPrecision, out propScale))
                {
                    propertyBuilder.HasPrecision(propPrecision);
                }
            }


            // An IMAGE column drops the "MaxLength" annotation that HasMaxLength may have set
            // earlier.
            if (string.Equals(columnType, "IMAGE", StringComparison.InvariantCultureIgnoreCase))
            {
                propertyBuilder.Metadata.RemoveAnnotation("MaxLength");
            }

            // For Oracle decimal or floating types stored as NUMBER(1) to NUMBER(4), no column
            // type is set.
            var oracleBool = providerType == HbmProviderType.Oracle &&
                             (dataType == DataType.Decimal || dataType == DataType.Double ||
                              dataType == DataType.Single) &&
                             (columnType == "NUMBER(1)" || columnType == "NUMBER(2)" || columnType == "NUMBER(3)" ||
                              columnType == "NUMBER(4)");

            // This check applies to every provider: an Id stored as NUMBER(1) to NUMBER(5) also
            // gets no column type.
            var oracleId = dataType == DataType.Id &&
                           (columnType == "NUMBER(1)" || columnType == "NUMBER(2)" || columnType == "NUMBER(3)" ||
                            columnType == "NUMBER(4)" || columnType == "NUMBER(5)");
            if (!oracleBool && !oracleId)
            {
                // Oracle keeps the upper-case type name, while the other providers receive it in
                // lower case.
                if (providerType == HbmProviderType.Oracle)
                {
                    propertyBuilder.HasColumnType(columnType);
                }
                else
                {
                    propertyBuilder.HasColumnType(columnType.ToLowerInvariant());
                }
            }

            propertyBuilder.HasConversion(providerType, dataType, columnType, timezone);

            return propertyBuilder;
        }

        /// <summary>
        /// Strips NUMBER, DECIMAL and the parentheses, then splits on commas: "DECIMAL(18,2)"
        /// becomes ["18","2"] and returns 18 and 2. "NUMBER(10)" returns precision 10 with the
        /// preset scale 7. "FLOAT" fails to parse and returns false.
        /// </summary>
        private static bool TryParseColumnType(string upperColumnType, out int precision, out int scale)
        {
            precision = 22;
            scale = 7;
            var types = upperColumnType.Replace("NUMBER", "")
                                       .Replace("DECIMAL", "")
                                       .Replace("(", "")
                                       .Replace(")", "")
                                       .Split(",");

            var count = types.Length;
            if (count is 1 or 2
                && int.TryParse(types[0], out precision))
            {
                if (types.Length == 1)
                {
                    return true;
                }

                if (int.TryParse(types[1], out scale))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// AnsiString gets a maximum length only when it is not a row version, String always gets
        /// one, and every other type is left unchanged.
        /// </summary>
        private static PropertyBuilder<TProperty> HasMaxLength<TProperty>(this PropertyBuilder<TProperty> propertyBuilder,
            DataType dataType, bool version, int length)
        {
            return dataType switch
            {
                DataType.AnsiString => version
                    ? propertyBuilder
                    : propertyBuilder.HasMaxLength(length),
                DataType.String => propertyBuilder.HasMaxLength(length),
                _ => propertyBuilder
            };
        }

        /// <summary>
        /// Expects the upper-cased column type from Build.
        /// </summary>
        private static PropertyBuilder<TProperty> HasConversion<TProperty>(this PropertyBuilder<TProperty> propertyBuilder,
            HbmProviderType providerType, DataType dataType, string columnType, HbmTimezoneType timezone)
        {
            // On Npgsql, a Time property with a local time zone cannot use a TIMESTAMP WITH TIME
            // ZONE column.
            if (providerType == HbmProviderType.Npgsql && dataType == DataType.Time && columnType == "TIMESTAMP WITH TIME ZONE" && timezone == HbmTimezoneType.Local)
            {
                throw new NotSupportedException($"Если в разметке указан локальный часовой пояс, то тип столбца не может быть \"{columnType}\"");
            }

            // The entity and property names are passed into the date and time converters below.
            var entityName = propertyBuilder.Metadata.DeclaringEntityType.Name;
            var propertyName = propertyBuilder.Metadata.Name;
            // On Oracle, CLOB, NCLOB and LONG columns for AnsiString, Text, Xml and Guid get a
            // bytes-to-string converter. On Npgsql, an XID AnsiString and any Binary column other
            // than BYTEA get a bytes-to-long converter. DateTime always gets a converter and Time
            // gets one per provider. TimeAsTimeSpan stays as is for TIME and INTERVAL types and is
            // otherwise stored as ticks.
            return dataType switch
            {
                DataType.AnsiString => providerType == HbmProviderType.Npgsql
                    ? columnType == "XID"
                        ? propertyBuilder.HasConversion(new BytesToLongConverter())
                        : propertyBuilder
                    : providerType == HbmProviderType.Oracle
                        ? columnType switch
                        {
                            "CLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                            "NCLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                            "LONG" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                            _ => propertyBuilder
                        }
                        : propertyBuilder,
                DataType.Text => providerType == HbmProviderType.Oracle
                    ? columnType switch
                    {
                        "CLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        "NCLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        "LONG" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        _ => propertyBuilder
                    }
                    : propertyBuilder,
                DataType.Binary => providerType == HbmProviderType.Npgsql
                    ? columnType switch
                    {
                        "BYTEA" => propertyBuilder,
                        "OID" => propertyBuilder.HasConversion(new BytesToLongConverter()),
                        _ => propertyBuilder.HasConversion(new BytesToLongConverter())
                    }
                    : propertyBuilder,
                DataType.DateTime => providerType == HbmProviderType.Npgsql
                    ? propertyBuilder.HasConversion(new NpgsqlDateConverter(entityName, propertyName, columnType))
                    : propertyBuilder.HasConversion(new DateConverter(entityName, propertyName)),
                DataType.Time => providerType switch
                {
                    HbmProviderType.Oracle => propertyBuilder.HasConversion(new OracleDateTimeTimezoneConverter(
                        entityName, propertyName, timezone, columnType)),
                    HbmProviderType.Npgsql => propertyBuilder.HasConversion(new NpgsqlDateTimeTimezoneConverter(
                        entityName, propertyName, timezone, columnType)),
                    HbmProviderType.SqlServer => propertyBuilder.HasConversion(
                        new SqlServerDateTimeTimezoneConverter(entityName, propertyName, timezone, columnType)),
                    _ => propertyBuilder
                },
                DataType.Boolean => propertyBuilder,
                DataType.Decimal => providerType == HbmProviderType.Oracle
                    ? columnType switch
                    {
                        "NUMBER(1)" => propertyBuilder.HasPrecision(1),
                        "NUMBER(4)" => propertyBuilder.HasPrecision(4),
                        _ => propertyBuilder
                    }
                    : propertyBuilder,
                DataType.Xml => providerType == HbmProviderType.Oracle
                    ? columnType switch
                    {
                        "CLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        "NCLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        "LONG" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        _ => propertyBuilder
                    }
                    : propertyBuilder,
                DataType.Json => propertyBuilder,
                DataType.TimeAsTimeSpan => columnType switch
                {
                    "INTERVAL DAY TO SECOND" => propertyBuilder,
                    "INTERVAL DAY(2) TO SECOND(6)" => propertyBuilder,
                    "TIME" => propertyBuilder,
                    _ when columnType != null && columnType.Contains("INTERVAL") => propertyBuilder,
                    "TIME WITHOUT TIME ZONE" => propertyBuilder,
                    _ => propertyBuilder.HasConversion(new TimeSpanToTicksConverter())
                },
                DataType.Guid => providerType == HbmProviderType.Oracle
                    ? columnType switch
                    {
                        "CLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        "NCLOB" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        "LONG" => propertyBuilder.HasConversion(new BytesToStringConverter()),
                        _ => propertyBuilder
                    }
                    : propertyBuilder,
                _ => propertyBuilder
            };
        }

        /// <summary>
        /// Build calls this only when no explicit column type exists; an unknown provider throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static IColumnTypeProvider GetColumnProvider(HbmProviderType providerType)
        {
            return providerType switch
            {
                HbmProviderType.SqlServer => SqlServerColumnTypeProvider.Default,
                HbmProviderType.Npgsql => NpgsqlColumnTypeProvider.Default,
                HbmProviderType.Oracle => OracleColumnTypeProvider.Default,
                _ => throw new ArgumentOutOfRangeException(nameof(providerType), providerType, null)
            };
        }

        /// <summary>
        /// Stores the flag under the "CaseSensitive" annotation; it is true when no value is given.
        /// </summary>
        public static PropertyBuilder<TProperty> CaseSensitive<TProperty>(
            this PropertyBuilder<TProperty> propertyBuilder, bool value = true)
        {
            return propertyBuilder.HasAnnotation("CaseSensitive", value);
        }

        /// <summary>
        /// Stores the given reference text under the "UpperPropertyRef" annotation.
        /// </summary>
        public static PropertyBuilder<TProperty> UpperPropertyRef<TProperty>(this PropertyBuilder<TProperty> propertyBuilder, string upperPropertyRef)
        {
            return propertyBuilder.HasAnnotation("UpperPropertyRef", upperPropertyRef);
        }

        /// <summary>
        /// Stores the generator name under the "Generator" annotation.
        /// </summary>
        public static PropertyBuilder<TProperty> UseGenerator<TProperty>(this PropertyBuilder<TProperty> propertyBuilder, string generator)
        {
            return propertyBuilder.HasAnnotation("Generator", generator);
        }

        /// <summary>
        /// Stores the flag under the "UseProviderNaming" annotation.
        /// </summary>
        public static PropertyBuilder<TProperty> UseProviderNaming<TProperty>(this PropertyBuilder<TProperty> propertyBuilder, bool value)
        {
            return propertyBuilder.HasAnnotation("UseProviderNaming", value);
        }

    }
}
