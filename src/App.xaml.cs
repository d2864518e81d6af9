/*
 * Application entry point; App.xaml's StartupUri opens MainWindow.
 */
using System.Windows;

namespace OkxGridTrader;

public partial class App : Application
{
}
