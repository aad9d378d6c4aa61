/*
 * Lets the Oracle client create new instances of custom type T through its parameterless
 * constructor.
 */
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    public abstract class OracleTypeFactory<T> : IOracleCustomTypeFactory
        where T : IOracleCustomType, new()
    {
        public IOracleCustomType CreateObject()
        {
            return new T();
        }
    }
}
