/*
 * Pairs an AuthenticationMode with its display label in an immutable record compared by value, so
 * two options with the same mode and label are equal.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Nornetix.Feedback;
using Microsoft.Win32;
using SqlDebugger.App.Models;
using SqlDebugger.App.Services;

namespace SqlDebugger.App.ViewModels;

public sealed record AuthenticationOption(AuthenticationMode Mode, string Label);
