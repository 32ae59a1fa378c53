using System.Windows;
using Wpf.Ui.Controls;

namespace SqlDebugger.App.Views;

public partial class FeedbackWindow : FluentWindow
{
    public FeedbackWindow()
    {
        InitializeComponent();
    }
}
