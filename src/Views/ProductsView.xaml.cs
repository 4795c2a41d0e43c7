/*
 * Lists products and lets an admin add, rename and delete them. The constructor stores the role,
 * disables the edit buttons for the "user" role and loads the grid. Selecting a row copies its id
 * and name into the two text boxes, which then serve as the form for update and delete; add uses
 * only the name box. Each edit handler checks the role again and validates the fields, then runs
 * one parameterized statement on a fresh connection. It reports the outcome and reloads the grid
 * after success.
 */
using System;
using System.Data;
using System.Windows.Controls;
using Npgsql;
using System.Windows;

namespace WpfApp1.Views
{
    public partial class ProductsView:System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Role string passed in from login. It is compared with "user" for button state and with
        /// "admin" for permission, so any other value leaves the buttons enabled while every edit
        /// is refused.
        /// </summary>
        private readonly string _userRole;
        // Строка подключения к базе данных
        private static string ConnectionString => LoginWindow.ConnectionString;

        public ProductsView(string userRole)
        {
            InitializeComponent();

            _userRole = userRole;

            // Button state does not depend on the data, so it is set even if LoadProducts fails
            // and shows its error.
            ConfigureAccess();
            LoadProducts();
        }

        /// <summary>
        /// Reads the whole table again on each call and replaces the grid's ItemsSource with a new
        /// view. The edit handlers call it after each successful change.
        /// </summary>
        private void LoadProducts()
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    string query = @"
                        SELECT
                            product_id,
                            product_name
                        FROM draritro_ia.products
                        ORDER BY product_id;
                    ";

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, connection))
                    {
                        DataTable table = new DataTable();

                        adapter.Fill(table);

                        ProductsDataGrid.ItemsSource = table.DefaultView;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка загрузки изделий:\n" + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Only disables buttons. The handlers repeat the role check, because this covers just the
        /// exact, case-sensitive "user" value.
        /// </summary>
        private void ConfigureAccess()
        {
            if (_userRole == "user")
            {
                AddButton.IsEnabled = false;
                UpdateButton.IsEnabled = false;
                DeleteButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Admin-only. The INSERT supplies only product_name and leaves product_id to the database.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (_userRole != "admin")
            {
                MessageBox.Show(
                    "У вас нет прав на добавление изделий.",
                    "Доступ запрещён",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }
            // Trimming and then checking for whitespace rejects a blank name, and the trimmed
            // value is what gets stored: "  Gear " is saved as "Gear".
            string productName = ProductNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(productName))
            {
                MessageBox.Show(
                    "Введите наименование изделия.",
                    "Проверка данных",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    string query = @"
                    INSERT INTO draritro_ia.products (product_name)
                    VALUES (@product_name);
                ";

                    using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@product_name", productName);

                        // The success message and reload run only if ExecuteNonQuery does not
                        // throw. A database error skips them and lands in the catch below.
                        command.ExecuteNonQuery();

                        MessageBox.Show(
                            "Изделие успешно добавлено.",
                            "Готово",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                        // Only the name box is cleared here, so ProductIdTextBox keeps whatever id
                        // it held.
                        ProductNameTextBox.Clear();
                        LoadProducts();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка добавления изделия:\n" + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Fills the form from the selected row. A null selection, such as the one
        /// ClearProductFields sets, returns early without touching the boxes.
        /// </summary>
        private void ProductsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProductsDataGrid.SelectedItem == null)
            {
                return;
            }

            // Items are DataRowView because ItemsSource is a DataTable's DefaultView, and the
            // column names match the SELECT in LoadProducts.
            if (ProductsDataGrid.SelectedItem is DataRowView selectedRow)
            {
                ProductIdTextBox.Text = selectedRow["product_id"].ToString();
                ProductNameTextBox.Text = selectedRow["product_name"].ToString();
            }
        }

        /// <summary>
        /// Renames the product whose id is in ProductIdTextBox. The checks run in order (role,
        /// selected id, non-blank name), and each one stops with a warning.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_userRole != "admin")
            {
                MessageBox.Show(
                    "У вас нет прав на изменение изделий.",
                    "Доступ запрещён",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            if (string.IsNullOrWhiteSpace(ProductIdTextBox.Text))
            {
                MessageBox.Show(
                    "Выберите изделие для изменения.",
                    "Проверка данных",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            string productName = ProductNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(productName))
            {
                MessageBox.Show(
                    "Введите наименование изделия.",
                    "Проверка данных",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // The id comes from the text box, not the grid row, so it is whatever the box holds
            // when the button is clicked.
            int productId = Convert.ToInt32(ProductIdTextBox.Text);

            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    string query = @"
                    UPDATE draritro_ia.products
                    SET product_name = @product_name
                    WHERE product_id = @product_id;
                ";

                    using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@product_id", productId);
                        command.Parameters.AddWithValue("@product_name", productName);

                        // Zero rows means no product has that id any more, for example one deleted
                        // after it was selected.
                        int rowsAffected = command.ExecuteNonQuery();

                        if (rowsAffected == 0)
                        {
                            MessageBox.Show(
                                "Изделие не найдено.",
                                "Ошибка",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );
                            return;
                        }

                        MessageBox.Show(
                            "Изделие успешно изменено.",
                            "Готово",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                        // The reload shows the new name. ClearProductFields then empties the form
                        // and selection, so the next edit starts from a fresh choice.
                        LoadProducts();
                        ClearProductFields();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка изменения изделия:\n" + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Empties both boxes and the selection. An empty id box is what makes update and delete
        /// ask for a selection first.
        /// </summary>
        private void ClearProductFields()
        {
            ProductIdTextBox.Clear();
            ProductNameTextBox.Clear();
            ProductsDataGrid.SelectedItem = null;
        }

        /// <summary>
        /// Deletes the product in ProductIdTextBox after a Yes/No confirmation. It checks the role,
        /// then the selected id, and any answer other than Yes returns without touching the
        /// database.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_userRole != "admin")
            {
                MessageBox.Show(
                    "У вас нет прав на удаление изделий.",
                    "Доступ запрещён",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            if (string.IsNullOrWhiteSpace(ProductIdTextBox.Text))
            {
                MessageBox.Show(
                    "Выберите изделие для удаления.",
                    "Проверка данных",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            int productId = Convert.ToInt32(ProductIdTextBox.Text);

            // The name is used only in the confirmation text. Deletion goes by id, so an edited
            // name box changes the prompt but not which row is removed.
            string productName = ProductNameTextBox.Text.Trim();

            MessageBoxResult result = MessageBox.Show(
                $"Вы действительно хотите удалить изделие \"{productName}\"?",
                "Подтверждение удаления",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    string query = @"
                    DELETE FROM draritro_ia.products
                    WHERE product_id = @product_id;
                ";

                    using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@product_id", productId);

                        // Zero rows means the id matched nothing, so there is no success message
                        // and no reload.
                        int rowsAffected = command.ExecuteNonQuery();

                        if (rowsAffected == 0)
                        {
                            MessageBox.Show(
                                "Изделие не найдено.",
                                "Ошибка",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );
                            return;
                        }

                        MessageBox.Show(
                            "Изделие успешно удалено.",
                            "Готово",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                        LoadProducts();
                        ClearProductFields();
                    }
                }
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.ForeignKeyViolation)
            {
                // The filter picks out foreign key violations, meaning another table still
                // references this product. This catch sits before the general catch, as C#
                // requires for a more specific exception type.
                MessageBox.Show(
                    "Нельзя удалить изделие, потому что оно используется в таблице деталей.\n\n" +
                    "Сначала удалите или измените связанные детали.",
                    "Ошибка удаления",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка удаления изделия:\n" + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
    }
}
