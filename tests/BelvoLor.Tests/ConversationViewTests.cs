using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.ViewModels.Inbox;
using BelvoLor.Desktop.Views;

namespace BelvoLor.Tests;

/// <summary>The conversation jobs, each run through the built ConversationView over the demo server.</summary>
public class ConversationViewTests
{
    [AvaloniaFact]
    public async Task A_reply_sent_with_Enter_stands_in_the_history_and_in_the_view()
    {
        var (shell, vm, view) = await OpenAsync();

        var composer = Named<TextBox>(view, "ComposerBox");
        composer.Text = "Ich sehe mir das an.";
        composer.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Ui.Until(() => vm.Messages[^1].IsSent);

        var history = await shell.Context.Api.GetConversationHistoryAsync(Demo.Handoff, 1, 500);
        Assert.Equal("Ich sehe mir das an.", history.Items[^1].Content);
        Assert.True(Ui.Shows(view, "Ich sehe mir das an."));
    }

    internal static async Task<(TestShell Shell, ConversationViewModel Vm, ConversationView View)> OpenAsync(string id = Demo.Handoff)
    {
        var shell = await TestShell.AgentAsync();
        var vm = new ConversationViewModel(id, shell.Context, _ => { });
        var view = new ConversationView { DataContext = vm };
        new Window { Width = 1280, Height = 900, Content = view }.Show();
        await vm.LoadAsync();
        Ui.Flush();
        return (shell, vm, view);
    }

    internal static T Named<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(c => c.Name == name);
}

/// <summary>Driving a built view as the user would.</summary>
internal static class Ui
{
    /// <summary>Runs what is queued on the UI thread and lays the windows out.</summary>
    public static void Flush()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits for the demo server's answers to come back to the UI thread.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            Flush();
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    /// <summary>Whether the view shows the text, laid out as it is now.</summary>
    public static bool Shows(Control root, string text)
    {
        Flush();
        return root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);
    }

    /// <summary>Clicks the visible button with that text, as a pointer or a screen reader would.</summary>
    public static void Click(Control root, string text)
    {
        var button = root.GetLogicalDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && (Equals(b.Content, text) || Avalonia.Automation.AutomationProperties.GetName(b) == text));
        Assert.True(button.IsEffectivelyEnabled, text);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Flush();
    }
}
