/*
 * Finds which products use a chosen detail. The constructor fills a combo box with details.
 * Clicking search reads the selected value as a detail id and loads the matching rows from the
 * v_products_by_details view into a grid. Both queries open their own connection with the
 * connection string set at login and report errors in a message box.
 */
using System;
using System.Data;
using System.Windows.Controls;
using Npgsql;
using System.Windows;

namespace WpfApp1.Views
{
    public partial class SearchProductsView:System.Windows.Controls.UserControl
    {
        private static string ConnectionString => LoginWindow.ConnectionString;

        public SearchProductsView()
        {
            InitializeComponent();

            LoadDetails();
        }

        private void LoadDetails()
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    // DISTINCT applies to the id and name pair together, so it removes only exact
                    // duplicate pairs. Two details that share a name but have different ids both
                    // appear.
                    string query = @"
                    SELECT DISTINCT
                        detail_id,
                        detail_name
                    FROM draritro_ia.details
                    ORDER BY detail_name;
                ";

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, connection))
                    {
                        DataTable table = new DataTable();

                        adapter.Fill(table);

                        // The search handler expects the combo box's SelectedValue to be the
                        // chosen row's detail_id and converts it with Convert.ToInt32.
                        DetailsComboBox.ItemsSource = table.DefaultView;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка загрузки списка деталей:\n" + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Filters the view by its detail_id column, which is not in the select list, and sorts by
        /// product, then by operation.
        /// </summary>
        private void LoadProductsByDetail(int detailId)
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    string query = @"
                        SELECT
                            ""Изделие"",
                            ""Деталь"",
                            ""Метод обработки"",
                            ""Операция"",
                            ""Количество"",
                            ""Норма времени"",
                            ""Общее время""
                        FROM draritro_ia.v_products_by_details
                        WHERE detail_id = @detail_id
                        ORDER BY ""Изделие"", ""Операция"";
                    ";

                    using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@detail_id", detailId);

                        // The adapter built from the command reuses its bound parameter and its
                        // open connection, so Fill runs the filtered query.
                        using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(command))
                        {
                            DataTable table = new DataTable();
                            adapter.Fill(table);

                            ProductsByDetailsDataGrid.ItemsSource = table.DefaultView;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка загрузки изделий по детали:\n" + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected there is no search and no message, and the grid keeps its
            // previous results.
            if (DetailsComboBox.SelectedValue == null)
                return;

            int detailId = Convert.ToInt32(DetailsComboBox.SelectedValue);

            LoadProductsByDetail(detailId);
        }
    }
}
