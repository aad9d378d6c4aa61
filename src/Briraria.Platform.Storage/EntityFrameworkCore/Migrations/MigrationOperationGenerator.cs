using System.Collections.Generic;
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Briraria.Platform.Common.Algorithms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public static class MigrationOperationGenerator
{
	public static IEnumerable<MigrationOperation> Generate(
		IReadOnlyList<MigrationOperation> operations,
		IModel model,
		HbmProviderType providerType)
	{
		var hbmModel = model?.GetHbmModel();

		if (hbmModel == null) yield break;

		if (operations.Count == 1 && operations.First() is CreateTableOperation op && op.Name == "__EFMigrationsHistory")
			yield break;

		var relationalModel = model.GetRelationalModel();

		foreach (var view in relationalModel.Views)
		{
			var entityType = model.GetEntityTypes().FirstOrDefault(e => AreCompatible(e, view));

			if (entityType != null)
			{
				var viewSchema = entityType.GetViewSchema();
				var viewName = entityType.GetViewName();

				var subselect = (string)entityType.FindAnnotation("Subselect")?.Value;

				if (!string.IsNullOrWhiteSpace(subselect))
				{
					var createText = $"CREATE VIEW \"{viewName}\" AS {subselect}";

					if (!string.IsNullOrWhiteSpace(viewSchema))
						createText = $"CREATE VIEW \"{viewSchema}\".\"{viewName}\" AS {subselect}";

					if (providerType == HbmProviderType.PostgreSQL)
					{
						if (string.IsNullOrWhiteSpace(viewSchema))
						{
							var sql = $"DROP VIEW IF EXISTS \"{viewName}\"";

							yield return new SqlOperation { Sql = sql };
						}
						else
						{
							var sql = $"DROP VIEW IF EXISTS \"{viewSchema}\".\"{viewName}\"";

							yield return new SqlOperation { Sql = sql };
						}
					}
					else if (providerType == HbmProviderType.Oracle)
					{
						var sql =
							$@"
begin
  execute immediate 'drop view ""{view.Name}""';
exception when others then
  if sqlcode != -942 then
     raise;
  end if;
end;
";

						yield return new SqlOperation { Sql = sql };
					}
					else if (providerType == HbmProviderType.SqlServer)
					{
						if (string.IsNullOrWhiteSpace(viewSchema))
						{
							var sql =
								$@"
IF OBJECT_ID('{viewName}', 'V') IS NOT NULL
    DROP VIEW {viewName}";

							yield return new SqlOperation { Sql = sql };
						}
						else
						{
							var sql =
								$@"
IF OBJECT_ID('{viewSchema}.{viewName}', 'V') IS NOT NULL
    DROP VIEW {viewSchema}.{viewName}";

							yield return new SqlOperation { Sql = sql };
						}
					}

					yield return new SqlOperation { Sql = createText };
				}
			}
		}

		var providerSpecifiedDatabaseObjects = hbmModel.hibernatemapping
			.SelectMany(m => m.DatabaseObjects)
			.Where(d => d.Items.OfType<HbmDialectScope>().Any(s => s.type == providerType))
			.ToArray();

		var topologicallySortedDatabaseObjects = providerSpecifiedDatabaseObjects
			.TopologicalSort(databaseObject =>
			{
				var dependencies = new List<HbmDatabaseObject>();

				foreach (var hbmDependency in databaseObject.Items.OfType<HbmDependency>())
				{
					foreach (var o in providerSpecifiedDatabaseObjects.Where(obj => obj != databaseObject))
					{
						if (string.Equals(o.name, hbmDependency.name, StringComparison.InvariantCultureIgnoreCase))
						{
							dependencies.Add(o);
						}
					}
				}

				return dependencies;
			})
			.ToArray();


		// Zieloperation erstellen
		// e. g. Drop VIEW etc.
		foreach (var databaseObject in topologicallySortedDatabaseObjects.Reverse())
		{
			var text = databaseObject.FindDropText();

			if (string.IsNullOrWhiteSpace(text)) continue;

			yield return new SqlOperation { Sql = text };
		}

		foreach (var databaseObject in topologicallySortedDatabaseObjects)
		{
			var text = databaseObject.FindCreateText();

			if (string.IsNullOrWhiteSpace(text)) continue;


			yield return new SqlOperation { Sql = text };
		}
	}

	private static bool AreCompatible(IEntityType entityType, IView view)
	{
		var viewName = entityType.GetViewName();

		if (string.IsNullOrWhiteSpace(viewName)) return false;

		if (string.IsNullOrWhiteSpace(view.Name)) return false;

		if (!string.Equals(entityType.GetViewSchema(), view.Schema,
			    StringComparison.InvariantCultureIgnoreCase))
			return false;

		if (!string.Equals(viewName, view.Name, StringComparison.InvariantCultureIgnoreCase))
			return false;

		return true;
	}
}
