using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nornetix.Feedback.Service;

namespace Nornetix.Feedback.ViewModels;

/// <summary>Filter for the ideas list.</summary>
public enum IdeaFilter { All, Open, Planned, Done, Mine }

/// <summary>Sort order for the ideas list.</summary>
public enum IdeaSort { MostVotes, Newest }
