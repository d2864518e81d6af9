/*
 * Code-behind for the contact dialog that MainWindow opens; its cancel button closes the dialog.
 */
using System.Windows;

namespace OkxGridTrader;

public partial class ContactWindow : Window
{
    public ContactWindow() => InitializeComponent();
}
