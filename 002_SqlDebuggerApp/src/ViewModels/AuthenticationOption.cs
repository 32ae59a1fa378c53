using System.Text.Json;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using CommunityToolkit.Mvvm.ComponentModel;
using Nornetix.Feedback;
using Microsoft.Win32;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;
using SqlDebugger.Engine;

namespace SqlDebugger.App.ViewModels;

/// <summary>
/// Pairs an authentication mode with the label shown when choosing how to connect; record equality
/// compares both.
/// </summary>
public sealed record AuthenticationOption(AuthenticationMode Mode, string Label);
