// Stands for CommunityToolkit.Maui: toasts, popups shown as modal pages, the popup service and its builder hook.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration
    {
        Short,
        Long
    }

    public interface IToast
    {
        string Text { get; }
        ToastDuration Duration { get; }
        double TextSize { get; }
        Task Show(CancellationToken token = default);
    }

    public interface IPopupResult
    {
    }

    public interface IPopupResult<out T> : IPopupResult
    {
        T Result { get; }
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    /// <summary>
    /// A short message; showing it writes one line "[toast] text" to standard output.
    /// </summary>
    public class Toast : IToast
    {
        public string Text { get; private init; }
        public ToastDuration Duration { get; private init; }
        public double TextSize { get; private init; }

        public static IToast Make(string text, ToastDuration duration = ToastDuration.Short, double textSize = 14)
        {
            return new Toast { Text = text, Duration = duration, TextSize = textSize };
        }

        public Task Show(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            Console.WriteLine($"[toast] {Text}");
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui
{
    public class PopupOptions
    {
        public object Shape { get; set; }
    }

    /// <summary>
    /// The popup service pages take from the app's services; the app shows its popups through the
    /// page extensions.
    /// </summary>
    public interface IPopupService
    {
    }

    /// <summary>
    /// Empty in this stub; the toolkit's popup service has methods to show and close popups.
    /// </summary>
    public class PopupService : IPopupService
    {
    }

    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            // Only the popup service is registered here; the toolkit's method also registers its
            // handlers and other services.
            builder.Services.AddSingleton<IPopupService, PopupService>();
            return builder;
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>
    /// A view shown as the content of a modal page; CloseAsync pops that page and hands the result
    /// to whoever awaits the popup.
    /// </summary>
    public class Popup : ContentView
    {
        INavigation navigation;
        ContentPage host;
        Task pushed = Task.CompletedTask;
        TaskCompletionSource<object> closed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task<object> Open(Page page, CancellationToken token)
        {
            closed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            navigation = page.Navigation;
            host = new ContentPage { Content = this };
            pushed = navigation.PushModalAsync(host);
            token.Register(() => closed.TrySetCanceled(token));
            return OpenedAndClosed();
        }

        async Task<object> OpenedAndClosed()
        {
            await pushed;
            return await closed.Task;
        }

        public async Task CloseAsync(object result = null, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            await pushed;
            if (host != null && navigation.ModalStack.LastOrDefault() == host)
            {
                await navigation.PopModalAsync();
                host.Content = null;
                host = null;
            }
            closed.TrySetResult(result);
        }
    }

    class PopupResult<T> : IPopupResult<T>
    {
        public T Result { get; init; }
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class PopupExtensions
    {
        /// <summary>
        /// The options are ignored here, while the toolkit applies them to the popup it shows.
        /// </summary>
        public static void ShowPopup(this Page page, Popup popup, PopupOptions options = null)
        {
            _ = popup.Open(page, CancellationToken.None);
        }

        public static async Task<IPopupResult<T>> ShowPopupAsync<T>(this Page page, Popup popup, PopupOptions options = null, CancellationToken token = default)
        {
            object result = await popup.Open(page, token);
            return new PopupResult<T> { Result = result is T value ? value : default };
        }

        public static async Task<IPopupResult> ShowPopupAsync(this Page page, Popup popup, PopupOptions options = null, CancellationToken token = default)
        {
            return await page.ShowPopupAsync<object>(popup, options, token);
        }
    }
}
