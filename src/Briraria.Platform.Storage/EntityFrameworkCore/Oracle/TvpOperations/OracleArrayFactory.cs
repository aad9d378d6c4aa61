/*
 * Hands the Oracle client empty arrays of a requested length, one typed as T and one of
 * OracleUdtStatus, with T fixed by a concrete subclass.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    public abstract class OracleArrayFactory<T> : IOracleArrayTypeFactory
    {
        public Array CreateArray(int numElems)
        {
            return new T[numElems];
        }

        public Array CreateStatusArray(int numElems)
        {
            return new OracleUdtStatus[numElems];
        }
    }
}
