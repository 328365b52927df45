#pragma warning disable 1591

namespace CompiledAvaloniaXaml {
    public partial class ButtonThemes
    {
        private partial class ButtonThemeBuilders
        {
public static object BuildPrimaryButton(global::System.IServiceProvider serviceProvider)
{
XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
theme.TargetType = typeof(global::Avalonia.Controls.Button);
theme.BasedOn = (global::Avalonia.Styling.ControlTheme)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("AppButtonBase").ProvideValue(context);
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentStrongBrush").ProvideValue(context)));
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentStrongBrush").ProvideValue(context)));
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("OnAccentBrush").ProvideValue(context)));
global::Avalonia.Styling.Style pointerOver = new global::Avalonia.Styling.Style();
pointerOver.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
pointerOver.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentStrongPointerOverBrush").ProvideValue(context)));
pointerOver.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentStrongPointerOverBrush").ProvideValue(context)));
theme.Add(pointerOver);
global::Avalonia.Styling.Style pressed = new global::Avalonia.Styling.Style();
pressed.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pressed")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
pressed.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentStrongPressedBrush").ProvideValue(context)));
pressed.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentStrongPressedBrush").ProvideValue(context)));
theme.Add(pressed);
global::Avalonia.Styling.Style focusVisible = new global::Avalonia.Styling.Style();
focusVisible.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":focus-visible")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
focusVisible.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FocusBrush").ProvideValue(context)));
theme.Add(focusVisible);
return theme;
}
public static object BuildSecondaryButton(global::System.IServiceProvider serviceProvider)
{
XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
theme.TargetType = typeof(global::Avalonia.Controls.Button);
theme.BasedOn = (global::Avalonia.Styling.ControlTheme)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("AppButtonBase").ProvideValue(context);
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SurfaceBrush").ProvideValue(context)));
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LineStrongBrush").ProvideValue(context)));
global::Avalonia.Styling.Style pointerOver = new global::Avalonia.Styling.Style();
pointerOver.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
pointerOver.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InsetBrush").ProvideValue(context)));
theme.Add(pointerOver);
global::Avalonia.Styling.Style pressed = new global::Avalonia.Styling.Style();
pressed.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pressed")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
pressed.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DividerBrush").ProvideValue(context)));
theme.Add(pressed);
global::Avalonia.Styling.Style isChecked = new global::Avalonia.Styling.Style();
isChecked.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":checked")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
isChecked.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentSubtleBrush").ProvideValue(context)));
isChecked.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush").ProvideValue(context)));
isChecked.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentOnSubtleBrush").ProvideValue(context)));
theme.Add(isChecked);
return theme;
}
public static object BuildDefaultButton(global::System.IServiceProvider serviceProvider)
{
XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
theme.TargetType = typeof(global::Avalonia.Controls.Button);
theme.BasedOn = (global::Avalonia.Styling.ControlTheme)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("SecondaryButton").ProvideValue(context);
return theme;
}
public static object BuildSubtleButton(global::System.IServiceProvider serviceProvider)
{
XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
theme.TargetType = typeof(global::Avalonia.Controls.Button);
theme.BasedOn = (global::Avalonia.Styling.ControlTheme)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("AppButtonBase").ProvideValue(context);
global::Avalonia.Styling.Style pointerOver = new global::Avalonia.Styling.Style();
pointerOver.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
pointerOver.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("InsetBrush").ProvideValue(context)));
theme.Add(pointerOver);
global::Avalonia.Styling.Style pressed = new global::Avalonia.Styling.Style();
pressed.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pressed")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
pressed.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DividerBrush").ProvideValue(context)));
theme.Add(pressed);
return theme;
}
public static object BuildIconButton(global::System.IServiceProvider serviceProvider)
{
XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(serviceProvider);
global::Avalonia.Styling.ControlTheme theme = new global::Avalonia.Styling.ControlTheme();
theme.TargetType = typeof(global::Avalonia.Controls.Button);
theme.BasedOn = (global::Avalonia.Styling.ControlTheme)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("SubtleButton").ProvideValue(context);
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Layout.Layoutable.WidthProperty, 32d));
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Layout.Layoutable.HeightProperty, 32d));
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Layout.Layoutable.MinHeightProperty, 0d));
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new global::Avalonia.Thickness(0d, 0d, 0d, 0d)));
theme.Add(new global::Avalonia.Styling.Setter(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextSecondaryBrush").ProvideValue(context)));
return theme;
}
        }
    }
}
#pragma warning restore 1591
