/*
 * Builds the main window for a logged-in user and fills three tabs with the search, products and
 * dictionaries views; only the products view gets the role, which it uses to control editing.
 */
using System.Windows;
using WpfApp1.Views;

namespace WpfApp1
{
    public partial class MainWindow:System.Windows.Window
    {
        private readonly string _userRole;

        public MainWindow(string userRole)
        {
            InitializeComponent();

            _userRole = userRole;

            SearchProductsView searchProductsView = new SearchProductsView();
            SearchProductsTab.Content = searchProductsView;

            ProductsView productsView = new ProductsView(_userRole);
            ProductsTab.Content = productsView;

            DictionariesView dictionariesView = new DictionariesView();
            DictionariesTab.Content = dictionariesView;
        }
    }
}
