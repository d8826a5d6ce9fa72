// Stands for the Android phone host: its screen, read as text, and the user's taps and typing.
using System.Reflection;
using System.Text;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Phone;

public static partial class PhoneDevice
{
    /// <summary>The page the user sees (a popup's page when one is open).</summary>
    public static Page CurrentPage => OnMain(TopPage);

    /// <summary>A named control of the screen (see Describe), for reading it.</summary>
    public static object Control(string name) => OnMain(() => Find(name));

    /// <summary>The page on top: the newest modal page, else the Shell's current (pushed) page.</summary>
    static Page TopPage()
    {
        var modal = Window.Navigation.ModalStack.LastOrDefault();
        if (modal != null)
            return modal;
        return Window.Page is Shell shell ? shell.CurrentPage : Window.Page;
    }

    /// <summary>The element whose named controls the user sees: an open popup, else the top page.</summary>
    static Element Front()
    {
        var page = TopPage();
        return page is ContentPage { Content: Popup popup } ? popup : page;
    }

    // The named controls of a page or popup: its own fields that hold views (or toolbar items).
    static IEnumerable<(string Name, object Control)> Controls(object owner)
    {
        for (var type = owner.GetType(); type != null && type.Assembly != typeof(Element).Assembly; type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (!field.Name.Contains('<') && (typeof(View).IsAssignableFrom(field.FieldType) || typeof(ToolbarItem).IsAssignableFrom(field.FieldType)))
                    yield return (field.Name, field.GetValue(owner));
            }
        }
    }

    /// <summary>The current screen as text.</summary>
    public static string Describe() => OnMain(() =>
    {
        var text = new StringBuilder();
        var page = TopPage();
        var front = Front();
        var where = Window.Navigation.ModalStack.Count > 0 ? "modal" : Window.Page is Shell s && s.Navigation.NavigationStack.Count > 1 ? "pushed" : "shell";
        // A Shell page without a title of its own shows its flyout item's title.
        var title = string.IsNullOrEmpty(page?.Title) && page?.Parent is ShellContent content ? content.Title : page?.Title;
        text.AppendLine($"== {page?.GetType().Name} \"{title}\" ({where}) ==");
        if (front is Popup)
            text.AppendLine($"popup: {front.GetType().Name}");
        if (front != null)
        {
            var named = Controls(front).ToList();
            foreach (var (name, control) in named)
                text.AppendLine($"  {name,-22} {Show(control)}");
            // Radio buttons without a name are checked by their text or value.
            foreach (var radio in ((IVisualTreeElement)front).GetVisualTreeDescendants().OfType<RadioButton>().Where(r => !named.Any(c => c.Control == r)))
                text.AppendLine($"  {"(radio)",-22} {Show(radio)} value={radio.Value}");
            // Buttons without a name are tapped by their text.
            foreach (var button in ((IVisualTreeElement)front).GetVisualTreeDescendants().OfType<Button>().Where(b => !named.Any(c => c.Control == b)))
                text.AppendLine($"  {"(button)",-22} {Show(button)}");
        }
        if (Window.Page is Shell shell)
        {
            foreach (var (name, control) in Controls(shell))
            {
                if (control is ToolbarItem item)
                    text.AppendLine($"toolbar: {name} icon={Source(item.IconImageSource)}");
            }
        }
        foreach (var alert in Alerts)
            text.AppendLine($"open {alert.Short()}");
        return text.ToString().TrimEnd();
    });

    static string Source(ImageSource source) => source switch
    {
        null => "(none)",
        FileImageSource file => file.File,
        UriImageSource uri => uri.Uri?.ToString(),
        _ => source.GetType().Name,
    };

    static string Show(object control)
    {
        if (control == null)
            return "(none)";
        var text = new StringBuilder(control.GetType().Name);
        var value = control switch
        {
            Button b => b.Text,
            Label l => l.Text ?? string.Concat(l.FormattedText?.Spans.Select(sp => sp.Text) ?? []),
            InputView i => i.Text,
            RadioButton r => r.Content?.ToString(),
            _ => null,
        };
        if (value != null)
            text.Append($" \"{value.Replace("\n", "\\n")}\"");
        switch (control)
        {
            case Image image:
                text.Append($" src={Source(image.Source)}");
                break;
            case ImageButton imageButton:
                text.Append($" src={Source(imageButton.Source)}");
                break;
            case ToolbarItem item:
                text.Append($" icon={Source(item.IconImageSource)}");
                break;
        }
        if (control is VisualElement element)
        {
            if (!element.IsVisible)
                text.Append(" [hidden]");
            if (!element.IsEnabled)
                text.Append(" [disabled]");
        }
        if (control is Entry { IsPassword: true })
            text.Append(" [password]");
        if (control is CheckBox { IsChecked: true } or RadioButton { IsChecked: true } or Switch { IsToggled: true })
            text.Append(" [checked]");
        return text.ToString();
    }

    // A named control of the front popup or page, or of the Shell (its toolbar item).
    static object Find(string name)
    {
        var owners = new List<object> { Front(), TopPage(), Window.Page }.Where(o => o != null).Distinct();
        foreach (var owner in owners)
        {
            foreach (var (fieldName, control) in Controls(owner))
            {
                if (fieldName == name && control != null)
                    return control;
            }
        }
        var unnamed = ((IVisualTreeElement)Front()).GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Text == name);
        if (unnamed != null)
            return unnamed;
        throw new InvalidOperationException($"No control named '{name}' on this screen.");
    }

    /// <summary>Taps a named control (or a button without a name, by its text): a button, a toolbar item, a check box or switch, or a view with a tap gesture.</summary>
    public static void Tap(string name) => OnMain(() =>
    {
        var control = Find(name);
        switch (control)
        {
            case IButton button:
                button.Pressed();
                button.Released();
                button.Clicked();
                return;
            case MenuItem item:
                ((IMenuItemController)item).Activate();
                return;
            case CheckBox checkBox:
                checkBox.IsChecked = !checkBox.IsChecked;
                return;
            case Switch toggle:
                toggle.IsToggled = !toggle.IsToggled;
                return;
            case RadioButton radio:
                radio.IsChecked = true;
                return;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap:
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(tap, [view, null]);
                return;
        }
        throw new InvalidOperationException($"'{name}' ({control.GetType().Name}) cannot be tapped.");
    });

    /// <summary>Types text into a named entry (its whole text).</summary>
    public static void Type(string name, string text) => OnMain(() =>
    {
        if (Find(name) is not InputView input)
            throw new InvalidOperationException($"'{name}' is not a text entry.");
        input.Text = text;
    });

    /// <summary>Checks the radio button with this field name, content or value.</summary>
    public static void Check(string textOrValue) => OnMain(() =>
    {
        var radio = ((IVisualTreeElement)Front()).GetVisualTreeDescendants().OfType<RadioButton>()
            .FirstOrDefault(r => r.Content?.ToString() == textOrValue || r.Value?.ToString() == textOrValue)
            ?? Controls(Front()).Where(c => c.Name == textOrValue).Select(c => c.Control).OfType<RadioButton>().FirstOrDefault()
            ?? throw new InvalidOperationException($"No radio button '{textOrValue}' on this screen.");
        radio.IsChecked = true;
    });

    /// <summary>Opens a page of the flyout by its route.</summary>
    public static void Go(string route) => InvokeOnMain(async () =>
    {
        var shell = (Shell)Window.Page;
        shell.FlyoutIsPresented = false;
        await shell.GoToAsync("//" + route);
        ShowShellContent(shell);
        return true;
    }).GetAwaiter().GetResult();

    /// <summary>The phone's back button; false when the app did not take it (the phone would leave the app).</summary>
    public static bool Back() => OnMain(() => ((IWindow)Window).BackButtonClicked());
}
