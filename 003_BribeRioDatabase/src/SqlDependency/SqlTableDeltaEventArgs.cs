/*
 * Carries the row ids of one table change, grouped as inserted, updated and deleted. Null lists
 * are replaced by empty ones, so consumers never see null. TotalChanges adds the three counts, so
 * 2 inserted and 1 deleted give 3.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.Database.SqlDependency
{
    public sealed class SqlTableDeltaEventArgs : EventArgs
    {
        public SqlTableDeltaEventArgs(
            string tableName,
            List<int> inserted,
            List<int> updated,
            List<int> deleted)
        {
            TableName = tableName;
            InsertedIds = inserted ?? new List<int>();
            UpdatedIds = updated ?? new List<int>();
            DeletedIds = deleted ?? new List<int>();
        }

        public string TableName { get; }
        public IReadOnlyList<int> InsertedIds { get; }
        public IReadOnlyList<int> UpdatedIds { get; }
        public IReadOnlyList<int> DeletedIds { get; }

        public int TotalChanges => InsertedIds.Count + UpdatedIds.Count + DeletedIds.Count;
    }
}
