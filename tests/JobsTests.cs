/*
 * Tests check the SQL that the application's windows send to PostgreSQL. Query lifts each
 * statement out of a window's source file, and Run executes it with name/value parameter pairs
 * through Fill, Scalar or Execute. Each test inserts its own rows under GUID-suffixed names or
 * random ids, so it can find them among existing data. It then checks the returned rows, the
 * affected-row counts or the PostgreSQL error code.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

namespace WpfApp1.Tests
{
    // Окна WPF здесь не запускаются: тесты отправляют в базу из DBWORK_CONNECTION
    // тот же SQL, что и окна, читая его из их файлов в src/, с теми же параметрами.
    public class JobsTests
    {
        /// <summary>
        /// The variable is read once, when the class is first used, so a missing variable fails
        /// every test before any of them runs.
        /// </summary>
        private static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("DBWORK_CONNECTION")
            ?? throw new InvalidOperationException("Не задана переменная DBWORK_CONNECTION.");

        private static string Query(string file, string marker)
        {
            // The path climbs four levels from the build output directory to the folder that holds
            // src.
            string source = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../src", file));

            // The pattern matches C# verbatim literals, in which a doubled quote stands for one
            // quote, and then undoes that doubling. Single throws if no literal contains the
            // marker, or if more than one does, so each marker must be unique within its file. The
            // marker match is case-sensitive.
            return Regex.Matches(source, "@\"((?:[^\"]|\"\")*)\"")
                .Select(match => match.Groups[1].Value.Replace("\"\"", "\""))
                .Single(query => query.Contains(marker));
        }

        /// <summary>
        /// Parameters come as a flat list of name, value, name, value. An odd count throws at i +
        /// 1. Each call opens and disposes its own connection, so no two statements share a
        /// transaction.
        /// </summary>
        private static T Run<T>(string query, Func<NpgsqlCommand, T> action, object[] parameters)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();

                using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                {
                    for (int i = 0; i < parameters.Length; i += 2)
                    {
                        command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                    }

                    return action(command);
                }
            }
        }

        private static DataTable Fill(string query, params object[] parameters)
        {
            return Run(query, command =>
            {
                DataTable table = new DataTable();
                // The connection is already open, so the adapter only runs the command and loads
                // its rows into the table.
                new NpgsqlDataAdapter(command).Fill(table);
                return table;
            }, parameters);
        }

        /// <summary>
        /// Returns the first column of the first row. The sign-in test relies on getting null when
        /// no row matches.
        /// </summary>
        private static object? Scalar(string query, params object[] parameters)
        {
            return Run(query, command => command.ExecuteScalar(), parameters);
        }

        private static int Execute(string query, params object[] parameters)
        {
            return Run(query, command => command.ExecuteNonQuery(), parameters);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so names stay unique across runs.
        /// </summary>
        private static string UniqueName(string prefix)
        {
            return prefix + " " + Guid.NewGuid().ToString("N");
        }

        private static int AddProduct(string productName)
        {
            // The unboxing cast requires the returned id to arrive as an int.
            return (int)Scalar(
                "INSERT INTO draritro_ia.products (product_name) VALUES (@name) RETURNING product_id;",
                "@name", productName)!;
        }

        private static int AddMethod(string methodName, string accuracy)
        {
            return (int)Scalar(
                "INSERT INTO draritro_ia.processing_methods (method_name, achievable_accuracy) VALUES (@name, @accuracy) RETURNING method_id;",
                "@name", methodName, "@accuracy", accuracy)!;
        }

        /// <summary>
        /// The caller chooses detail_id. The search test reuses one id for several rows with
        /// different products and operations.
        /// </summary>
        private static void AddDetail(int detailId, string detailName, int productId, int methodId, int operation, int quantity, decimal timeNorm)
        {
            Execute(
                @"INSERT INTO draritro_ia.details (detail_id, detail_name, product_id, method_id, operation_number, quantity, time_norm)
                  VALUES (@id, @name, @product, @method, @operation, @quantity, @norm);",
                "@id", detailId, "@name", detailName, "@product", productId, "@method", methodId,
                "@operation", operation, "@quantity", quantity, "@norm", timeNorm);
        }

        private static DataRow[] RowsWhere(DataTable table, string column, object value)
        {
            // Equals compares the boxed values by type as well as by value, so an int value never
            // matches a long column.
            return table.Rows.Cast<DataRow>().Where(row => Equals(row[column], value)).ToArray();
        }

        [Fact]
        public void SignIn_ReturnsRoleForRightPasswordOnly()
        {
            string login = UniqueName("user");
            Execute(
                "INSERT INTO draritro_ia.app_users (login, password_hash, role_name) VALUES (@login, encode(sha256(convert_to(@password, 'UTF8')), 'hex'), 'admin');",
                "@login", login, "@password", "пароль");
            string query = Query("LoginWindow.xaml.cs", "app_users");

            string rightHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("пароль")));
            string wrongHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("другой")));

            Assert.Equal("admin", Scalar(query, "@login", login, "@password_hash", rightHash));
            // A wrong hash matches no row, so ExecuteScalar yields null rather than a role.
            Assert.Null(Scalar(query, "@login", login, "@password_hash", wrongHash));
        }

        [Fact]
        public void Products_AddUpdateDeleteChangeTheList()
        {
            string file = "Views/ProductsView.xaml.cs";
            string select = Query(file, "SELECT");
            string name = UniqueName("Изделие");
            string newName = UniqueName("Изделие");

            // The markers SELECT, INSERT, UPDATE and DELETE must each appear in exactly one
            // literal of the view's file.
            Assert.Equal(1, Execute(Query(file, "INSERT"), "@product_name", name));
            int productId = (int)RowsWhere(Fill(select), "product_name", name).Single()["product_id"];

            Assert.Equal(1, Execute(Query(file, "UPDATE"), "@product_id", productId, "@product_name", newName));
            Assert.Equal(newName, RowsWhere(Fill(select), "product_id", productId).Single()["product_name"]);

            Assert.Equal(1, Execute(Query(file, "DELETE"), "@product_id", productId));
            Assert.Empty(RowsWhere(Fill(select), "product_id", productId));

            // Повторное удаление и изменение не находят изделие
            Assert.Equal(0, Execute(Query(file, "DELETE"), "@product_id", productId));
            Assert.Equal(0, Execute(Query(file, "UPDATE"), "@product_id", productId, "@product_name", name));
        }

        [Fact]
        public void Products_DeleteOfProductUsedByDetailFailsWithForeignKeyError()
        {
            int productId = AddProduct(UniqueName("Изделие"));
            // The detail references the product, so the product can no longer be deleted.
            AddDetail(Random.Shared.Next(1, int.MaxValue), "Вал", productId, AddMethod(UniqueName("Метод"), "IT7"), 10, 1, 1m);

            PostgresException error = Assert.Throws<PostgresException>(
                () => Execute(Query("Views/ProductsView.xaml.cs", "DELETE"), "@product_id", productId));

            // 23503 is the SQLSTATE code for a foreign key violation.
            Assert.Equal("23503", error.SqlState);
        }

        [Fact]
        public void Search_ListsEachDetailOnceAndFindsItsProducts()
        {
            string file = "Views/SearchProductsView.xaml.cs";
            int detailId = Random.Shared.Next(1, int.MaxValue - 1);
            string detailName = UniqueName("Деталь");
            // The prefixes sort the first product ahead of the second by name.
            string firstProduct = "А " + UniqueName("Изделие");
            string secondProduct = "Б " + UniqueName("Изделие");
            int methodId = AddMethod(UniqueName("Метод"), "IT8");
            int firstId = AddProduct(firstProduct);
            AddDetail(detailId, detailName, firstId, methodId, 20, 3, 1.5m);
            AddDetail(detailId, detailName, firstId, methodId, 10, 2, 0.25m);
            AddDetail(detailId, detailName, AddProduct(secondProduct), methodId, 5, 4, 2m);
            // This detail shares the first product, and the detail_id filter must leave it out of
            // the results.
            AddDetail(detailId + 1, UniqueName("Деталь"), firstId, methodId, 10, 1, 1m);

            // Three rows share detailId, yet the DISTINCT list must show that id once.
            Assert.Single(RowsWhere(Fill(Query(file, "DISTINCT")), "detail_id", detailId));

            DataRow[] found = Fill(Query(file, "v_products_by_details"), "@detail_id", detailId).Rows.Cast<DataRow>().ToArray();

            // The expected order is by product, then by operation. The first product's operations
            // 10 and 20 come before the second product's operation 5.
            Assert.Equal(new[] { firstProduct, firstProduct, secondProduct }, found.Select(row => row["Изделие"]));
            Assert.Equal(new object[] { 10, 20, 5 }, found.Select(row => row["Операция"]));
            Assert.All(found, row => Assert.Equal(detailName, row["Деталь"]));
            // Total time is quantity times the time norm: 2 × 0.25 = 0.50, 3 × 1.5 = 4.5, and 4 ×
            // 2 = 8.
            Assert.Equal(new[] { 0.50m, 4.5m, 8m }, found.Select(row => (decimal)row["Общее время"]));
        }

        [Fact]
        public void Dictionaries_ShowDetailsAndMethods()
        {
            string file = "Views/DictionariesView.xaml.cs";
            int detailId = Random.Shared.Next(1, int.MaxValue);
            string productName = UniqueName("Изделие");
            string methodName = UniqueName("Метод");
            int methodId = AddMethod(methodName, "IT6");
            AddDetail(detailId, "Втулка", AddProduct(productName), methodId, 30, 5, 1.2m);

            DataRow detail = RowsWhere(Fill(Query(file, "v_details_dictionary")), "Код детали", detailId).Single();
            // Skip(1) drops the detail code that was matched on. The last value, 6.0, is 5 × 1.2.
            Assert.Equal(
                new object[] { "Втулка", productName, methodName, 30, "IT6", 5, 1.2m, 6.0m },
                detail.ItemArray.Skip(1));

            DataRow method = RowsWhere(Fill(Query(file, "processing_methods")), "method_id", methodId).Single();
            // Skip(1) drops method_id, leaving the name and the achievable accuracy.
            Assert.Equal(new object[] { methodName, "IT6" }, method.ItemArray.Skip(1));
        }
    }
}
