/*
 * Turns a sequence of key records into an XML document shaped ROWSET/ROW/Item1..ItemN and passes
 * it as an Oracle XmlType input parameter, which the XMLTABLE query built by
 * OracleXmlTvpQueryProvider reads. Each value is first rewritten as text that the query's column
 * types and conversions can parse. Guids become hex, DateTime values use the provider's string
 * format, numbers use the session's decimal separator, and booleans become 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.Extensions.ObjectPool;
using Oracle.ManagedDataAccess.Client;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    public class OracleXmlTvpParameterFactory : ITvpParameterFactory
    {
        private readonly IOracleNumberFormatProvider _numberFormatProvider;
        private readonly ObjectPool<StringBuilder> _stringBuilderPool;

        public OracleXmlTvpParameterFactory(ObjectPool<StringBuilder> stringBuilderPool,
            IOracleNumberFormatProvider numberFormatProvider)
        {
            _stringBuilderPool = stringBuilderPool;
            _numberFormatProvider = numberFormatProvider;
        }

        public DbParameter Create<T>(IEnumerable<T> enumerable, string name) 
            where T : class, IKeyRecord
        {
            var xml = ToXml(enumerable);
            return new OracleParameter(name, OracleDbType.XmlType, xml, ParameterDirection.Input);
        }

        private string ToXml<T>(IEnumerable<T> enumerable) where T : class, IKeyRecord
        {
            // Select binds to the per-record ToXml overload. An empty sequence gives an empty
            // ROWSET and therefore no rows.
            var xElement = new XElement("ROWSET", 
                enumerable.Select(ToXml));
            // DisableFormatting writes the document without indentation or line breaks.
            return xElement.ToString(SaveOptions.DisableFormatting);
        }

        private XElement ToXml<T>(T keyRecord) where T: class, IKeyRecord
        {
            var values = new List<object>();
            // This is looked up for every record, and after the first call the provider serves it
            // from its cache.
            var numberFormat = _numberFormatProvider.NumberFormat();

            for(var i = 0; i < keyRecord.Length; i++)
            {
                var value = keyRecord.GetValue(i);
                switch (value)
                {
                    case Guid guid:
                        // The result is 32 hex characters that HEXTORAW turns into RAW in the
                        // query's SELECT list.
                        value = OracleGuidToStringConverter.Convert(guid, _stringBuilderPool);
                        break;
                    case DateTime dateTime:
                        // The text carries seven fractional digits, and TO_TIMESTAMP reads it back
                        // with the matching mask.
                        value = dateTime.ToString(OracleXmlTvpQueryProvider.DateTimeToStringFormat);
                        break;
                    case decimal decimalValue:
                        // Numbers use the session's decimal character so that the NUMBER and
                        // BINARY_* columns parse them. For example, 1.5 is written as "1,5" when
                        // the session's decimal character is a comma.
                        value = decimalValue.ToString(numberFormat);
                        break;
                    case double doubleValue:
                        value = doubleValue.ToString(numberFormat);
                        break;
                    case float floatValue:
                        value = floatValue.ToString(numberFormat);
                        break;
                    case bool boolValue:
                        // Booleans become 1 or 0 to fit the NUMBER(1) column.
                        value = boolValue ? 1 : 0;
                        break;
                    case byte[] bytes:
                        // The bytes become uppercase hex text for the RAW(16) column.
                        value = Convert.ToHexString(bytes);
                        break;
                }
                // Values of other types, such as int or string, are added unchanged and XElement
                // converts them to text.
                values.Add(value);
            }

            // Elements are named by position, so index 0 becomes Item1, matching PATH 'ItemN' in
            // the generated query.
            var xElements = values
                .Select((v, i) => new XElement("Item" + (i + 1), v));

            return new XElement("ROW", xElements);
        }
    }
}
