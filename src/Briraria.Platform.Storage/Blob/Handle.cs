/*
 * Describes where a large value lives: a path, a "light" entity type whose primary key identifies
 * the row, a "heavy" entity type and property holding the data, and the entity supplying key
 * values. CreateUri reads the Entity Framework model to turn these into a DbUri of schema, table,
 * data column, column type and key columns, choosing the blob kind from the concrete subclass. A
 * string-keyed bag lets HandleExtensions attach extra state such as sources, lengths and stream
 * processors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.Blob
{
    public abstract class Handle
    {
        /// <summary>
        /// Holds per-handle metadata that HandleExtensions reads and writes through the indexer.
        /// </summary>
        private readonly IDictionary<string, object> _dictionary = new Dictionary<string, object>();


        protected Handle( string path, Type lightType, string lightPropertyName, Type heavyType, string heavyPropertyName, IKeyedEntity entity)
        {
            Path = path;
            LightType = lightType;
            LightPropertyName = lightPropertyName;
            HeavyType = heavyType;
            HeavyPropertyName = heavyPropertyName;
            Entity = entity;
        }

        public string Root => LightType.Name;

        public string Path { get; }

        private Type LightType { get; }

        private string LightPropertyName { get; }

        private Type HeavyType { get; }

        private string HeavyPropertyName { get; }

        /// <summary>
        /// Null when no entity was supplied.
        /// </summary>
        public object[] KeyValues => Entity?.KeyValues;

        public IKeyedEntity Entity { get; }

        public object this[string key]
        {
            get
            {
                if (key == null) throw new ArgumentNullException(nameof(key));
                // A missing key leaves value at its default, so the getter returns null rather
                // than throwing.
                _dictionary.TryGetValue(key, out var value);
                return value;
            }
            set
            {
                if (key == null) throw new ArgumentNullException(nameof(key));
                _dictionary[key] = value;
            }
        }

        public override string ToString()
        {
            // Null key values print as an empty list, e.g. "Root=Order, Path=a/b, Values=()"; with
            // keys 5 and 7 it ends "Values=(5, 7)".
            return $"Root={Root}, Path={Path}, Values=({String.Join(", ", KeyValues ?? [])})";
        }

        public DbUri CreateUri(IDbContext db) => CreateUri(db.Model);

        public DbUri CreateUri(IModel model)
        {
            // Subclasses other than the four listed fall back to BlobType.Blob.
            var type = this switch
            {
                BlobHandle _ => BlobType.Blob,
                ClobHandle _ => BlobType.Clob,
                XmlHandle _ => BlobType.Xml,
                JsonHandle _ => BlobType.Json,
                _ => BlobType.Blob
            };

            // Key columns come from the light type while table, data column and column type come
            // from the heavy type; a null type yields a tuple of nulls, so DbUri receives nulls
            // for those parts.
            var (_, _, _, _, pkColumns) = GetDetails(model, LightType, LightPropertyName) ?? (null, null, null, null, null);
            var (tableSchema, tableName, dataColumn, dataColumnType, _) = GetDetails(model, HeavyType, HeavyPropertyName) ?? (null, null, null, null, null);

            return new DbUri(tableName, dataColumn, dataColumnType, pkColumns, KeyValues, type, tableSchema);
        }

        private static (string tableSchema, string tableName, string columnName, string columnType, string[] pkColumns)? GetDetails(IModel model, Type type, string propertyName)
        {
            if (type == null)
                return null;

            var entityType = model.FindEntityTypeEx(type);

            var tableSchema = entityType.GetSchema();
            var tableName = entityType.GetTableName();
            // Column names are resolved against this specific table mapping, since a property can
            // map to different column names in different store objects.
            var storeObject = StoreObjectIdentifier.Table(tableName, tableSchema);

            string[] pkColumn = entityType.FindPrimaryKey().Properties.Select(p => p.GetColumnName(storeObject)).ToArray();

            // An unknown property name gives null for both the data column name and its type.
            var property = entityType.FindProperty(propertyName);
            string dataColumnName = property?.GetColumnName(storeObject);
            var dataColumnType = property?.GetColumnType();

            return (tableSchema, tableName, dataColumnName, dataColumnType, pkColumn);
        }
    }
}
