/*
 * Keeps the user's own categories in one category table, each row tagged with its owner's e-mail
 * so that several users can share one .sdf file. The constructor opens the connection and it stays
 * open for the manager's whole life. Every method builds its command through StoreCommand with
 * name, value pairs.
 */
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;

namespace GarraNor
{
    /// <summary>
    /// The user's own categories, kept per ZalneRio e-mail in the given .sdf file. Their ids
    /// follow the built-in ones (0 to 4).
    /// </summary>
    public class CategoryManager
    {
        private readonly SqlCeConnection connection;

        public CategoryManager(string sdfPath)
        {
            bool exists = File.Exists(sdfPath);
            connection = new SqlCeConnection("Data Source=" + sdfPath);
            connection.Open();
            // The table is created only for a new file, so an existing store keeps its rows.
            if (!exists)
                Command("Create table category (id int not null PRIMARY KEY, name nvarchar(256) not null, email nvarchar(256) not null)").ExecuteNonQuery();
        }

        public List<CategoryObject> GetUserCategoryObjects(string email)
        {
            List<CategoryObject> categories = new List<CategoryObject>();
            // Rows of other e-mails are skipped; when the user has none the list comes back empty.
            SqlCeDataReader reader = Command("SELECT id, name FROM category WHERE email = @email", "@email", email).ExecuteReader();
            while (reader.Read())
                categories.Add(new CategoryObject(System.Convert.ToInt32(reader["id"]), (string)reader["name"]));
            return categories;
        }

        /// <summary>
        /// Rename and delete find the row by id alone, whatever its e-mail.
        /// </summary>
        public void RenameCategory(string newName, int categoryId)
        {
            Command("UPDATE category SET name = @name WHERE id = @id", "@name", newName, "@id", categoryId).ExecuteNonQuery();
        }

        public void DeleteCategory(int categoryId)
        {
            Command("DELETE FROM category WHERE id = @id", "@id", categoryId).ExecuteNonQuery();
        }

        private SqlCeCommand Command(string sql, params object[] parameters)
        {
            return StoreCommand.Create(connection, sql, parameters);
        }
    }
}
