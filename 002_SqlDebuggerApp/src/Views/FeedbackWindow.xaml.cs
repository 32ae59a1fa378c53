using System.Windows;
using Wpf.Ui.Controls;

namespace SqlDebugger.App.Views;

public partial class FeedbackWindow : FluentWindow
{
    public FeedbackWindow()
    {
        InitializeComponent();
        // The page loads its data when it is first shown; a page handed to the open window loads here.
        DataContextChanged += (_, e) => { if (IsLoaded) (e.NewValue as Nornetix.Feedback.ViewModels.FeedbackPageViewModel)?.LoadForTabAsync(); };
    }
}
