using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace DataLayer
{
    /// <summary>
    /// Works on one archive database. The .mdb files are SQLite databases, since the Access
    /// engine does not exist on Linux.
    /// </summary>
    public class DBHelper : IDisposable
    {
        private SqliteConnection _connection;

        /// <param name="fileName">Full path of the database file.</param>
        public DBHelper(string fileName)
        {
            _connection = new SqliteConnection("Data Source=" + fileName);
            _connection.Open();
        }

        public void InsertNewCategory(string name)
        {
            using (SqliteCommand command = new SqliteCommand("INSERT INTO Category (Name) VALUES (@name)", _connection))
            {
                command.Parameters.AddWithValue("@name", name);
                command.ExecuteNonQuery();
            }
        }

        public IList<Category> GetCategories()
        {
            List<Category> categories = new List<Category>();
            using (SqliteCommand command = new SqliteCommand("SELECT Name FROM Category ORDER BY CategoryId", _connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    categories.Add(new Category { Name = reader.GetString(0) });
                }
            }
            return categories;
        }

        /// <summary>
        /// Closes the database file; it may be called more than once.
        /// </summary>
        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }
    }
}
