using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Semi.Avalonia;

namespace BelvoLor.Desktop;

/// <summary>
/// The application. Semi.Avalonia is the base theme; the app's resources (colour tokens, sizes,
/// the default font) and its button themes sit in Resources, which are looked up before Semi's,
/// so they override its tokens; the style classes of the views get their look from AppStyles.
/// </summary>
public class App : Application
{
    public override void Initialize()
    {
        var semi = new SemiTheme();
        Styles.Add(semi);

        var theme = new ResourceDictionary();
        XamlIlPopulateTrampoline.Populate(null!, theme);
        Resources.MergedDictionaries.Add(theme);

        // AppButtonBase builds on Semi's own Button theme, taken from Semi before the app's
        // implicit Button theme is added.
        semi.TryGetResource(typeof(Button), null, out var semiButton);
        var buttons = new ResourceDictionary();
        nh.AddButtonThemes(buttons, (ControlTheme)semiButton!);
        Resources.MergedDictionaries.Add(buttons);

        Styles.Add(new AppStyles());
    }
}
