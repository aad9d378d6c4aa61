/*
 * A table hint that renders itself to SQL text through the provider's SQL generation helper.
 */
using Microsoft.EntityFrameworkCore.Storage;

namespace Thinktecture.EntityFrameworkCore;

public interface ITableHint
{
    string ToString(ISqlGenerationHelper sqlGenerationHelper);
}
