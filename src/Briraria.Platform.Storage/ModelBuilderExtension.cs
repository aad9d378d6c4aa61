using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Обеспечивает методы расширения, облегчающие конфигурирование объекта <see cref="ModelBuilder" />.
	/// </summary>
	public static class ModelBuilderExtension
	{
		/// <summary>
		/// Установка пользовательского нейминга для имен таблиц, индексов, ключей и схем базы данных.
		/// </summary>
		/// <param name="modelBuilder">Исходный объект <see cref="ModelBuilder" />.</param>
		/// <param name="useProviderNaming">Признак использования именования поставщика.</param>
		[System.Obsolete("Use " + nameof(DbContextOptionsBuilder) + "." + nameof(DbContextOptionBuilderExtension.UseProviderNaming) + "(bool useProviderNaming = true) instead.")]
		public static ModelBuilder UseProviderNaming(this ModelBuilder modelBuilder, bool useProviderNaming = true)
		{
			// Sets the flag on the whole model under the same "UseProviderNaming" key that the
			// per-entity overload uses.
			modelBuilder.Model.SetAnnotation("UseProviderNaming", useProviderNaming);
			return modelBuilder;
		}
	}
}
