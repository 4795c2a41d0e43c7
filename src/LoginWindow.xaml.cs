/*
 * Checks a login and password against the app_users table and, on a match, opens the main window
 * with that user's role. The click handler trims both inputs, hashes the password and sets the
 * shared connection string, then runs one parameterized query on the login and hash pair. Every
 * view later reads this static ConnectionString, so a login attempt must run before any view is
 * created.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using System.Windows;

namespace WpfApp1
{
    public partial class LoginWindow : System.Windows.Window
    {
        // Строка подключения к базе данных для текущей сессии
        public static string ConnectionString { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();

            btnLogin.Click += BtnLogin_Click;
            btnExit.Click += BtnExit_Click;
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 bytes as lowercase hex, two characters per byte,
        /// so always 64 characters. The query compares it as a plain string, so stored
        /// password_hash values must use the same format.
        /// </summary>
        private string GetSha256Hash(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = sha256.ComputeHash(inputBytes);

                StringBuilder stringBuilder = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    stringBuilder.Append(b.ToString("x2"));
                }

                return stringBuilder.ToString();
            }
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string login = LoginTextBox.Text.Trim(); //login - текст из поля ввода логина, пароль из поля ввода пароля.
            // Trimming happens before hashing, so a password typed with surrounding spaces hashes
            // the same as without them.
            string password = PasswordBox.Password.Trim();

            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            {
                System.Windows.MessageBox.Show("Введите логин и пароль."); //проверка на пустой ввод, если что не так выводим ошибку.
                return;
            }
            string passwordHash = GetSha256Hash(password);

            // Set on every click, before the query runs, because the views read it through
            // LoginWindow.ConnectionString when MainWindow creates them.
            ConnectionString = Environment.GetEnvironmentVariable("DBWORK_CONNECTION") ?? "Host=db-server.example;Port=5432;Database=dbwork;Username=draritro_ia;Password=<password>"; //строка подключения из DBWORK_CONNECTION, иначе статическая.

            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
                {
                    connection.Open();

                    string query = @"
                        SELECT role_name
                        FROM draritro_ia.app_users
                        WHERE login = @login
                          AND password_hash = @password_hash;
                    ";

                    using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@login", login);
                        command.Parameters.AddWithValue("@password_hash", passwordHash);
                        
                        // ExecuteScalar yields the first column of the first row, or null when no
                        // row matches the login and hash pair.
                        object? result = command.ExecuteScalar();

                        if (result == null)
                        {
                            System.Windows.MessageBox.Show(
                                "Неверный логин или пароль.",
                                "Ошибка входа",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Error
                            );
                            return;
                        }

                        // A matching row whose role_name is NULL comes back as DBNull rather than
                        // null, so it passes the check above and gives an empty role here.
                        string userRole = result.ToString();

                        MainWindow mainWindow = new MainWindow(userRole);
                        mainWindow.Show();

                        this.Close();
                    }
                }
            }
            catch (Exception ex) //ловим ошибку
            {
                // Any exception in the try is shown under this database-connection text, including
                // one thrown while MainWindow is being built.
                System.Windows.MessageBox.Show(
                    "Ошибка подключения к базе данных:\n" + ex.Message,
                    "Ошибка",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close(); //выходим
        }
    }
}
