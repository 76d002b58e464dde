using System;
using System.Windows;

namespace BraviVan.Launcher.Wpf;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // This awaits on the UI thread, so view model updates resume there.
        Loaded += async (_, _) => await viewModel.InitializeAsync();
        // This fires every time the window regains focus. The view model throttles these
        // refreshes.
        Activated += async (_, _) => await viewModel.RefreshPublicContentOnFocusAsync();
        // Disposing cancels the view model's loops, refreshes and any game wait.
        Closed += (_, _) => viewModel.Dispose();
        // The window steps aside while the game runs and comes back when it ends.
        viewModel.GameStarted += (_, _) => WindowState = WindowState.Minimized;
        viewModel.GameEnded += (_, _) =>
        {
            WindowState = WindowState.Normal;
            Activate();
        };
    }

    private void OnOpenDisplaySettings(object sender, RoutedEventArgs e) => _viewModel.DisplaySettings.Open();
}
