/*
 * Builds in code the resources that FirmwareView uses: two FlyoutPresenter control themes, a
 * text-only look for a button, an item template for drives, and six solid brushes for checked
 * check boxes. The factory methods share no state, and each call returns newly created objects.
 * Only the button template reads one of its arguments, the name scope; the rest ignore theirs.
 */
using Avalonia.Controls;
using System;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using cydetra.ViewModels;

namespace cydetra;

public partial class FirmwareView : UserControl
{
    /// <summary>
    /// Min and max height are both 320, so the flyout is always 320 high, and its width may range
    /// from 500 to 800. Vertical scrolling is automatic for taller content. Horizontal scrolling is
    /// disabled, so content is measured to the presenter's width. The top margin of 10 leaves a gap
    /// above the border.
    /// </summary>
    private static object CreateWideFlyoutPresenterTheme(IServiceProvider serviceProvider)
    {
        var theme = new ControlTheme { TargetType = typeof(FlyoutPresenter) };
        theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF424245)));
        theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF5A5A5A)));
        theme.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
        theme.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3, 3, 3, 3)));
        theme.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)));
        theme.Add(new Setter(Layoutable.MinWidthProperty, 500d));
        theme.Add(new Setter(Layoutable.MaxWidthProperty, 800d));
        theme.Add(new Setter(Layoutable.MinHeightProperty, 320d));
        theme.Add(new Setter(Layoutable.MaxHeightProperty, 320d));
        theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
        theme.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        theme.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
        return theme;
    }

    /// <summary>
    /// Uses the same colours, border, radius and top gap as the wide theme, but sizes to content:
    /// width from 250 to 400 and height from 0 to 200, with 10 of padding on every side. Both
    /// scroll bars are disabled, so content taller than 200 cannot be scrolled into view.
    /// </summary>
    private static object CreateConfirmationFlyoutPresenterTheme(IServiceProvider serviceProvider)
    {
        var theme = new ControlTheme { TargetType = typeof(FlyoutPresenter) };
        theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF424245)));
        theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF5A5A5A)));
        theme.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
        theme.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3, 3, 3, 3)));
        theme.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)));
        theme.Add(new Setter(Layoutable.MinWidthProperty, 250d));
        theme.Add(new Setter(Layoutable.MaxWidthProperty, 400d));
        theme.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        theme.Add(new Setter(Layoutable.MaxHeightProperty, 200d));
        theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 10, 10, 10)));
        theme.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        theme.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        return theme;
    }

    /// <summary>
    /// The Border takes its background, brush, thickness, radius and padding from the button. It
    /// holds a TextBlock, so only text is shown: there is no ContentPresenter, and a control set as
    /// Content is not hosted.
    /// </summary>
    private static Control CreateFlashButtonTemplate(Button button, INameScope? nameScope)
    {
        var border = new Border { Name = "PART_ButtonBorder" };
        // Registering the border lets code and styles find PART_ButtonBorder by name. When
        // nameScope is null, registration is skipped but the border still keeps its Name.
        nameScope?.Register("PART_ButtonBorder", border);

        BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
        BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
        BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
        BindToTemplate(border, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
        BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

        var textBlock = new TextBlock();
        border.Child = textBlock;
        BindToTemplate(textBlock, TextBlock.TextProperty, ContentControl.ContentProperty);
        BindToTemplate(textBlock, TextBlock.ForegroundProperty, TemplatedControl.ForegroundProperty);
        BindToTemplate(textBlock, Layoutable.HorizontalAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
        BindToTemplate(textBlock, Layoutable.VerticalAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
        // Set at Template priority rather than as a local value, so centring ranks as a value
        // supplied by the template.
        textBlock.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center, BindingPriority.Template);

        return border;
    }

    /// <summary>
    /// TemplateBinding reads the property from the templated parent. It only resolves on controls
    /// built inside a template that has such a parent.
    /// </summary>
    private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty templateProperty)
    {
        IBinding binding = new TemplateBinding(templateProperty);
        target.Bind(property, binding);
    }

    /// <summary>
    /// Both parameters are ignored; the bindings resolve against the DataContext of the created
    /// TextBlock. The tooltip repeats the text, so a name cut off by the ellipsis can still be read
    /// in full on hover.
    /// </summary>
    private static Control CreateDriveItemTemplate(DriveInfoViewModel? drive, INameScope nameScope)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, CreateDriveDisplayTextBinding());
        textBlock.Bind(ToolTip.TipProperty, CreateDriveDisplayTextBinding());
        textBlock.Padding = new Thickness(2, 2, 2, 2);
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        return textBlock;
    }

    private static IBinding CreateDriveDisplayTextBinding()
    {
        // A path of one property whose accessor listens for INotifyPropertyChanged. The text
        // therefore updates when the view model raises PropertyChanged for that property.
        var path = new CompiledBindingPathBuilder(1)
            .Property(XamlIlHelpers.DriveDisplayTextInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build();
        return new CompiledBindingExtension(path);
    }

    /// <summary>
    /// Checked fill for the resting state; the next two cover pointer-over and pressed.
    /// </summary>
    private static object CreateCheckBoxCheckBackgroundFillChecked(IServiceProvider serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF63AB1D) };
    }

    private static object CreateCheckBoxCheckBackgroundFillCheckedPointerOver(IServiceProvider serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF74C424) };
    }

    private static object CreateCheckBoxCheckBackgroundFillCheckedPressed(IServiceProvider serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF559417) };
    }

    /// <summary>
    /// The three stroke brushes repeat the colours of the three fill brushes in the same order;
    /// change both members of each pair together.
    /// </summary>
    private static object CreateCheckBoxCheckBackgroundStrokeChecked(IServiceProvider serviceProvider)
    {
        // Matches its fill brush, so a checked box shows no separate border colour.
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF63AB1D) };
    }

    private static object CreateCheckBoxCheckBackgroundStrokeCheckedPointerOver(IServiceProvider serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF74C424) };
    }

    /// <summary>
    /// Pairs with the pressed fill brush above.
    /// </summary>
    private static object CreateCheckBoxCheckBackgroundStrokeCheckedPressed(IServiceProvider serviceProvider)
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF559417) };
    }
}
