/*
 * Shows two reference tables: details with their processing data from the v_details_dictionary
 * view, and processing methods from processing_methods. Both load once in the constructor. Each
 * loader opens its own short connection with the connection string set at login, fills a DataTable
 * and binds its DefaultView to a grid. Each loader catches its own errors and shows a message, so
 * a failure in one still lets the other grid load.
 */
using System.Windows;
using System.Data;
using Npgsql;
using System.Windows.Controls;

namespace WpfApp1.Views
{
    public partial class DictionariesView:System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Read on each access rather than copied, so it reflects whatever LoginWindow last
        /// assigned.
        /// </summary>
        private static string ConnectionString => LoginWindow.ConnectionString;

        public DictionariesView()
        {
            InitializeComponent();

            LoadDetails();
            LoadMethods();
        }

        private void LoadDetails()
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    // The column names are quoted Cyrillic identifiers. The doubled quotes in the
                    // verbatim string produce the double quotes PostgreSQL needs to match those
                    // names exactly.
                    string query = @"
                        SELECT
                            ""Код детали"",
                            ""Деталь"",
                            ""Изделие"",
                            ""Метод обработки"",
                            ""№ операции"",
                            ""Точность обработки"",
                            ""Количество"",
                            ""Норма времени"",
                            ""Общее время""
                        FROM draritro_ia.v_details_dictionary
                        ORDER BY ""Код детали"";
                    ";

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, connection))
                    {
                        DataTable table = new DataTable();

                        // Fill runs the query on the already open connection and builds one
                        // DataTable column per selected field, with rows in detail-code order.
                        adapter.Fill(table);

                        DetailsDataGrid.ItemsSource = table.DefaultView;
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Ошибка загрузки справочника деталей:\n" + ex.Message,
                    "Ошибка",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
        }
        /// <summary>
        /// Follows the same pattern as LoadDetails but reads the base table ordered by method_id,
        /// so the grid columns carry the raw snake_case names.
        /// </summary>
        private void LoadMethods()
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    string query = @"
                        SELECT
                            method_id,
                            method_name,
                            achievable_accuracy
                        FROM draritro_ia.processing_methods
                        ORDER BY method_id;
                    ";

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, connection))
                    {
                        DataTable table = new DataTable();

                        adapter.Fill(table);

                        MethodsDataGrid.ItemsSource = table.DefaultView;
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Ошибка загрузки справочника методов обработки:\n" + ex.Message,
                    "Ошибка",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
        }
    }
}
