/*
 * Extends the EF Core migration history repository with a method that returns an update script as
 * text.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface IHistoryRepositoryEx : IHistoryRepository
{
	string GetUpdateScript();
}
