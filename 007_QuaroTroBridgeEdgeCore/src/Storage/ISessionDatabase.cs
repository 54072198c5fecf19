/*
 * Exposes a SQLite database's file path, connection opening and schema setup.
 */
using Microsoft.Data.Sqlite;

namespace QuaroTro.Bridge.Edge.Core.Storage;

public interface ISessionDatabase
{
    string DatabasePath { get; }

    SqliteConnection OpenConnection();
    void EnsureSchema();
}
