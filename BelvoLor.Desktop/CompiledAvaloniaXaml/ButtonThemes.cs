/*
 * Builds the app's button themes in code and registers them in a resource dictionary.
 * AddButtonThemes stores that dictionary in the static _owner and adds AppButtonBase on top of the
 * given Semi theme. It then registers five deferred entries that ButtonThemeBuilders creates on
 * first lookup, and adds LinkButton and DangerFillButton, both based on AppButtonBase. When a
 * deferred builder runs, CreateContext gives it a service provider whose parent stack is _owner,
 * then Application.Current. Because _owner is static, a second call to AddButtonThemes makes every
 * deferred builder resolve through the newer dictionary.
 */
#pragma warning disable 1591

namespace CompiledAvaloniaXaml {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media;
    using Avalonia.Styling;

    /// <summary>
    /// The service provider the button theme builders resolve their resources through. Its parent
    /// stack lets StaticResource find the BasedOn themes: first the dictionary that holds the button
    /// themes, then the application.
    /// </summary>
    internal static class XamlIlContext {
        /// <summary>
        /// Answers requests for the parent-stack service with itself and hands every other service
        /// type to _parent, so a null parent yields null for those.
        /// </summary>
        internal sealed class Context<TTarget> : IServiceProvider, IAvaloniaXamlIlParentStackProvider {
            private readonly IServiceProvider? _parent;
            /// <summary>
            /// Kept in the order given, nearest first, which is the order a resource lookup walks.
            /// </summary>
            private readonly object[] _parents;

            public Context(IServiceProvider? parent, params object[] parents) {
                _parent = parent;
                _parents = parents;
            }

            public IEnumerable<object> Parents => _parents;

            public object? GetService(Type serviceType) =>
                serviceType == typeof(IAvaloniaXamlIlParentStackProvider) ? this : _parent?.GetService(serviceType);
        }
    }

    public partial class ButtonThemes {
        /// <summary>
        /// Written by AddButtonThemes before any deferred entry is added, and read by CreateContext
        /// only later, when an entry is first looked up.
        /// </summary>
        private static ResourceDictionary? _owner;

        /// <summary>
        /// Adds the button themes to <paramref name="dictionary"/>: AppButtonBase on Semi's
        /// <paramref name="semiButton"/>, the themes built by ButtonThemeBuilders under the keys the views
        /// use (the one based on SecondaryButton without setters of its own is the implicit Button
        /// theme), and LinkButton and DangerFillButton.
        /// </summary>
        internal static void AddButtonThemes(ResourceDictionary dictionary, ControlTheme semiButton) {
            _owner = dictionary;
            // Every other theme here ends in this chain, so a setter added here changes them all
            // unless a derived theme sets the same property.
            var appButtonBase = new ControlTheme(typeof(Button)) { BasedOn = semiButton };
            appButtonBase.Add(new Setter(Layoutable.MinHeightProperty, 32d));
            appButtonBase.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)));
            appButtonBase.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
            appButtonBase.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            appButtonBase.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
            appButtonBase.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
            // A dynamic resource keeps the foreground tracking TextPrimaryBrush if that resource
            // is replaced later, for example by a theme variant switch.
            appButtonBase.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")));
            appButtonBase.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal));
            // Disabled buttons keep their own colours, faded; Semi would grey the text on top.
            var disabled = new Style(x => x.Nesting().Class(":disabled"));
            disabled.Add(new Setter(Visual.OpacityProperty, 0.5));
            appButtonBase.Add(disabled);
            var disabledPresenter = new Style(x => x.Nesting().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            // While disabled, the presenter's foreground is bound to the button's own Foreground,
            // so an inherited disabled foreground brush does not replace it.
            disabledPresenter.Add(new Setter(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty)));
            appButtonBase.Add(disabledPresenter);
            dictionary.Add("AppButtonBase", appButtonBase);

            // The factory runs only when the key is first resolved; sp is the lookup's service
            // provider, and the ! assumes one is always passed.
            dictionary.AddDeferred("PrimaryButton", sp => ButtonThemeBuilders.BuildPrimaryButton(sp!));
            dictionary.AddDeferred("SecondaryButton", sp => ButtonThemeBuilders.BuildSecondaryButton(sp!));
            // Keyed by the Button type rather than a string, so this theme applies to every Button
            // that sets no theme of its own.
            dictionary.AddDeferred(typeof(Button), sp => ButtonThemeBuilders.BuildDefaultButton(sp!));
            dictionary.AddDeferred("SubtleButton", sp => ButtonThemeBuilders.BuildSubtleButton(sp!));
            dictionary.AddDeferred("IconButton", sp => ButtonThemeBuilders.BuildIconButton(sp!));

            var link = new ControlTheme(typeof(Button)) { BasedOn = appButtonBase };
            link.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            link.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2)));
            link.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            link.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SemiColorLink")));
            link.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            // The null key makes the presenter background transparent, so hovering a link only
            // recolours its text and paints no fill.
            link.Add(PresenterState(":pointerover", ContentPresenter.ForegroundProperty, "SemiColorLinkPointerover", ContentPresenter.BackgroundProperty, null));
            link.Add(PresenterState(":pressed", ContentPresenter.ForegroundProperty, "SemiColorLinkActive", ContentPresenter.BackgroundProperty, null));
            dictionary.Add("LinkButton", link);

            var dangerFill = new ControlTheme(typeof(Button)) { BasedOn = appButtonBase };
            dangerFill.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DangerFillBrush")));
            dangerFill.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DangerFillBrush")));
            dangerFill.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("OnAccentBrush")));
            dangerFill.Add(PresenterState(":pointerover", ContentPresenter.BackgroundProperty, "DangerFillPointerOverBrush", ContentPresenter.BorderBrushProperty, "DangerFillPointerOverBrush"));
            // Pressed reuses the pointer-over brush, so a pressed danger button looks the same as
            // a hovered one.
            dangerFill.Add(PresenterState(":pressed", ContentPresenter.BackgroundProperty, "DangerFillPointerOverBrush", ContentPresenter.BorderBrushProperty, "DangerFillPointerOverBrush"));
            dictionary.Add("DangerFillButton", dangerFill);
        }

        /// <summary>
        /// A state of the button's content presenter, like the states of the ButtonThemeBuilders themes:
        /// two properties set, each to a resource or, with a null key, to transparent.
        /// </summary>
        private static Style PresenterState(string pseudoClass, AvaloniaProperty first, string? firstKey, AvaloniaProperty second, string? secondKey) {
            // Nesting ties the style to the button the theme is applied to; the selector then
            // enters its template and matches only the presenter named PART_ContentPresenter.
            var style = new Style(x => x.Nesting().Class(pseudoClass).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            // The object cast gives both branches of the conditional one type, a brush or a
            // dynamic resource.
            style.Add(new Setter(first, firstKey is null ? (object)Brushes.Transparent : new DynamicResourceExtension(firstKey)));
            style.Add(new Setter(second, secondKey is null ? (object)Brushes.Transparent : new DynamicResourceExtension(secondKey)));
            return style;
        }

        private partial class ButtonThemeBuilders {
            /// <summary>
            /// The ! operators assume AddButtonThemes has already run and an application exists by
            /// the time a deferred theme is built.
            /// </summary>
            private static XamlIlContext.Context<ResourceDictionary> CreateContext(IServiceProvider? serviceProvider) =>
                new(serviceProvider, _owner!, Application.Current!);
        }
    }
}
#pragma warning restore 1591
