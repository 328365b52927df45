using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using BelvoLor.Client.Models;
using BelvoLor.Client.Services;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
}
