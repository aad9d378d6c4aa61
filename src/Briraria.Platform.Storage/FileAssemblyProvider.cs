/*
 * Loads an assembly from a file path, either directly with Assembly.LoadFrom or through a new
 * AssemblyLoadContext created on each call, and cleans up sibling directories that hold older
 * copies of an assembly. The three flags are fixed at construction; UseAssemblyContext returns a
 * new provider that changes only the context flag. Load failures are logged and rethrown, while
 * delete failures are logged as warnings and skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

using Briraria.Platform.Common;

using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Реализация <see cref="IAssemblyProvider"/>, которая загружает сборку, из файла.
	/// </summary>
	public class FileAssemblyProvider : IAssemblyProvider
	{
		#region Fields

		private readonly bool _isCollectible;
		private readonly ILogger<FileAssemblyProvider> _logger;
		private readonly bool _useAssemblyContext;
		private readonly bool _useStream;

		#endregion

		#region ~Ctors

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="FileAssemblyProvider"/>.
		/// </summary>
		/// <param name="logger">Объект <see cref="ILogger"/>.</param>
		/// <param name="useAssemblyContext">Загружать сборку в отдельный <see cref="AssemblyLoadContext"/>.</param>
		/// <param name="isCollectible">Признак выгружаемого контекста загрузки.</param>
		/// <param name="useStream">Загружать сборку из потока в памяти.</param>
		public FileAssemblyProvider(ILogger<FileAssemblyProvider> logger, bool useAssemblyContext = true, bool isCollectible = false, bool useStream = false)
		{
			_logger = logger;
			_useAssemblyContext = useAssemblyContext;
			_isCollectible = isCollectible;
			_useStream = useStream;
		}

		#endregion

		#region Implementation of IAssemblyProvider

		/// <inheritdoc />
		public Assembly LoadAssemblyFrom(string path)
		{
			try
			{
				Assembly assembly;
				if (_useAssemblyContext)
				{
					// Each call gets its own unnamed context, so loading the same path twice
					// yields two separate Assembly instances.
					var context = new AssemblyLoadContext(null, _isCollectible);
					if (_useStream)
					{
						// The whole file is read into memory and loaded from the stream, so the
						// context is not given the file path.
						using var stream = new MemoryStream(File.ReadAllBytes(path));
						assembly = context.LoadFromStream(stream);
					}
					else
						assembly = context.LoadFromAssemblyPath(path);

					if (_isCollectible)
						context.Unload();
				}
				else
					assembly = Assembly.LoadFrom(path);

				return assembly;
			}
			catch (Exception exception)
			{
				_logger.LogError(exception, nameof(LoadAssemblyFrom));
				// A bare rethrow keeps the original stack trace after logging.
				throw;
			}
		}

		/// <inheritdoc />
		public void DeleteObsoleteAssemblies(DirectoryInfo parent, DirectoryInfo actual, string assemblyName)
		{
			// Only directories other than actual, whose names parse as a Guid and which contain a
			// file matching assemblyName, are selected; ToArray fixes the list before any deletion
			// starts.
			var deletingDirectories = parent
				.GetDirectories()
				.Where(d=> d.Name != actual.Name)
				.Where(d => Guid.TryParse(d.Name, out _))
				.Where(d => d.EnumerateFiles(assemblyName).Any())
				.ToArray();

			foreach (var directory in deletingDirectories)
				try
				{
					// Recursive delete; if it throws, the error is logged and the loop moves on to
					// the next directory.
					directory.Delete(true);
				}
				catch (Exception e)
				{
					_logger.LogWarning(e, nameof(DeleteObsoleteAssemblies));
				}
		}

		/// <inheritdoc />
		public IAssemblyProvider UseAssemblyContext(bool useAssemblyContext = true) =>
			new FileAssemblyProvider(_logger, useAssemblyContext, _isCollectible, _useStream);

		#endregion
	}
}
