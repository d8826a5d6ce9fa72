/*
 * Exercises the Home, Documentos, Acerca De and Mensajes pages by tapping their controls and
 * reading their labels. Along the way it checks what the office server received and what the local
 * SQLite database holds. Open always reaches a page by way of another page, and database reads go
 * through Env.OnMain. Jpeg builds a two-colour test photo with a chosen EXIF orientation, and
 * Reddish and Bluish judge its pixels after rotation and lossy re-encoding. Tests that change
 * shared data, such as the driver's office record or Gbl.User, put it back in finally blocks.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;
using LantaNia;
using LantaNia.AppData;
using LantaNia.AppModel;
using LantaNia.AppServices;
using Microsoft.Maui.Controls;
using Phone;
using SkiaSharp;
using Xunit;

namespace DriverApp.Tests;

/// <summary>The jobs of Home, Documentos, Acerca De and Mensajes, through the pages' own controls.</summary>
public class PagesTests
{
    /// <summary>Opens a flyout page after another one, so that it appears (Home is built again each time).</summary>
    static Page Open(string route)
    {
        // MainPage is reached from AboutPage and any other route from MainPage, so the target is
        // always navigated to from a different page.
        PhoneDevice.Go(route == "MainPage" ? "AboutPage" : "MainPage");
        PhoneDevice.Go(route);
        Env.WaitFor(() => PhoneDevice.CurrentPage.GetType().Name == route, route);
        PhoneDevice.WaitIdle();
        return PhoneDevice.CurrentPage;
    }

    /// <summary>A JPEG, red on its left half and blue on its right, with an EXIF orientation tag.</summary>
    static byte[] Jpeg(int width, int height, ushort orientation)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.DrawRect(0, 0, width / 2, height, new SKPaint { Color = SKColors.Red });
            // DrawRect takes x, y, width and height. The right half is width - width / 2 wide, so
            // odd widths are covered too: 41 gives 20 and 21.
            canvas.DrawRect(width / 2, 0, width - width / 2, height, new SKPaint { Color = SKColors.Blue });
        }
        byte[] jpeg = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
        // APP1: "Exif\0\0", a big-endian TIFF header and one IFD0 entry, Orientation (0x0112) SHORT = orientation.
        byte[] app1 =
        [
            0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8,
            0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, (byte)(orientation >> 8), (byte)orientation, 0, 0,
            0, 0, 0, 0,
        ];
        // The APP1 segment goes right after the first two bytes, the JPEG start marker, ahead of
        // the encoder's own segments.
        return [.. jpeg[..2], .. app1, .. jpeg[2..]];
    }

    /// <summary>
    /// Thresholds are used rather than exact colours, because JPEG compression shifts pixel values.
    /// </summary>
    static bool Reddish(SKColor c) => c.Red > 200 && c.Blue < 60;
    static bool Bluish(SKColor c) => c.Blue > 200 && c.Red < 60;

    /// <summary>
    /// The table name is written into the SQL text, so only fixed names are passed here.
    /// </summary>
    static int Count(string table) =>
        Env.OnMain(() => new SQLiteHelper().db.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {table}"));

    [Fact]
    public void HomeShowsOfficeAndDriverAndContactWritesTheTime()
    {
        Env.LogIn(Env.Email, Env.Password);
        // A permission check that fails (it always does here) is reported, and the app goes on.
        Assert.DoesNotContain("[crash]", Env.Printed(() => Open("MainPage"), "MainPage.CheckPermissions"));
        Assert.Equal("LANTANIA-BAQ", Env.Text("lblMessage"));
        Assert.Equal(AppConfigModel.OfficeFlag, ((FileImageSource)((Image)PhoneDevice.Control("imgFlag")).Source).File);
        Assert.Equal("CARLOS PEREZ", Env.Text("lblMessage2"));
        Assert.Equal("Hola...!", Env.Text("lblMessage1"));

        PhoneDevice.Tap("CounterBtn");
        Env.WaitPopup("TextViewPopup");
        Assert.Contains("contacto@", Env.Text("LblMsg"));
        PhoneDevice.Tap("btnOk");
        Env.WaitNoPopup();
        // After the popup closes, the greeting label is replaced by a time in HH:mm:ss form.
        Env.WaitFor(() => Regex.IsMatch(Env.Text("lblMessage1"), @"^\d\d:\d\d:\d\d$"), "the time written");
    }

    [Fact]
    public void DocumentsShowTheStatusTakeAReviewRequestAndOpenAPhoto()
    {
        Env.LogIn(Env.Email, Env.Password);
        var carlos = Env.Server.Drivers[Env.DriverId];
        Open("DriverDocsPage");
        try
        {
            // The office has not activated him yet (as maria, driver 2, in its data).
            carlos["IsActive"] = false;
            // Refrescar reads the driver record again, so the inactive flag set just above shows
            // up.
            PhoneDevice.Tap("Refrescar");
            Env.WaitFor(() => Env.Text("lblStatus") == "INACTIVO", "the inactive status");
            Env.WaitNoPopup();

            PhoneDevice.Tap("Solicitar Revisión");
            Env.Answer("Solicitud de revisión registrada.", "OK");
            Env.WaitFor(() => Env.Text("lblStatus") == "INACTIVO, EN REVISION", "the review shown");
            // The driver's office record must now carry the review flag.
            Assert.True((bool)carlos["IsDocsForReview"], "the stand-in marked the review");
            Env.WaitNoPopup();
        }
        finally
        {
            // Both flags are restored even on failure, so other tests see an active driver with no
            // pending review.
            carlos["IsActive"] = true;
            carlos["IsDocsForReview"] = false;
        }
        PhoneDevice.Tap("Refrescar");
        Env.WaitFor(() => Env.Text("lblStatus") == "ACTIVO", "the active status");
        Env.WaitNoPopup();

        PhoneDevice.Tap("imgSelfie");
        Env.WaitPopup("ImagePopup");
        var popup = (Popup)((ContentPage)PhoneDevice.CurrentPage).Content;
        Assert.Equal("ImagePopup", popup.GetType().Name);
        // The selfie opens in a 360 × 480 ImagePopup.
        Assert.Equal((360, 480), (popup.WidthRequest, popup.HeightRequest));
        PhoneDevice.Tap("btnClose");
        Env.WaitNoPopup();
    }

    [Fact]
    public void APhotoIsTurnedByItsOrientationAndUploaded()
    {
        Env.LogIn(Env.Email, Env.Password);
        var page = (DriverDocsPage)Open("DriverDocsPage");
        // An earlier upload is removed, so the check below can only pass on this test's upload.
        Env.Server.Photos.TryRemove("drivers/1FACE.jpg", out _);

        // Turned; the resize step cannot decode here, so the turned photo comes back as it is.
        var turned = Env.OnMain(() => ImageOrientationService.FixForWebAsync(new MemoryStream(Jpeg(40, 20, 6))));
        // Orientation 6 turns the 40 × 20 image into 20 × 40 and brings the red left half to the
        // top. So pixel (10, 5) must be red and pixel (10, 35) blue.
        using (var bitmap = SKBitmap.Decode(new MemoryStream(((MemoryStream)turned).ToArray())))
        {
            Assert.Equal((20, 40), (bitmap.Width, bitmap.Height));
            Assert.True(Reddish(bitmap.GetPixel(10, 5)) && Bluish(bitmap.GetPixel(10, 35)), "the left half turned to the top");
        }

        // The server must receive the photo with the turned size, 20 × 40.
        Env.OnMain(() => page.UploadPhoto(turned, "FACE"));
        Assert.True(Env.Server.Photos.TryGetValue("drivers/1FACE.jpg", out var received), "the stand-in got drivers/1FACE.jpg");
        using var stored = SKBitmap.Decode(received);
        Assert.Equal((20, 40), (stored.Width, stored.Height));

        // An upload the office refuses is told to the driver.
        Gbl.User = new AppUserModel { Email = "nadie@lantania.test" };
        try
        {
            // An email the office does not know makes it refuse the upload. The upload is started
            // without waiting, so this thread can answer the error alert before it waits on the
            // result.
            var upload = PhoneDevice.RunOnMain(() => page.UploadPhoto(new MemoryStream(Jpeg(40, 20, 1)), "FACE"));
            Env.Answer("Ha ocurrido un error", "OK");
            upload.GetAwaiter().GetResult();
        }
        finally
        {
            // Logging in again restores Gbl.User for later tests.
            Env.LogIn(Env.Email, Env.Password);
        }
    }

    [Fact]
    public void AboutShowsVersionAndDeviceOpensTheIconsLinkAndClearsDataAfterThreePresses()
    {
        Env.LogIn(Env.Email, Env.Password);
        Open("AboutPage");
        Assert.Equal("VERSION: 1.0 (1)", Env.Text("lblVerSys"));
        // The OS-ID label shows the device's Android id.
        Assert.Equal("OS-ID: " + Android.Provider.Settings.Secure.DeviceId, Env.Text("lblOSId"));
        PhoneDevice.Tap("btnTime");
        Env.WaitFor(() => PhoneDevice.LastBrowserUri == "https://iconos8.es/", "the icons link in the browser");

        Env.OnMain(async () =>
        {
            var db = new SQLiteHelper().db;
            // One message and one trip are added, so the clearing has something to remove.
            await db.InsertAsync(new AppMessageModel { id = -7, Message = "antes de borrar", DateTime = "2025-01-01 08:00:00" });
            await db.InsertAsync(new AppTripModel { idInDriver = "CLEAR-" + DateTime.Now.Ticks, Status = "FINISH" });
        });
        Assert.True(Count("Messages") > 0 && Count("Trips") > 0);

        // The first two presses only count down with a toast; the third press clears the data.
        Assert.Contains("[toast] Press 2 more times to clear data...", Env.Printed(() => PhoneDevice.Tap("CLEAR DATA"), "Press 2 more"));
        Assert.Contains("[toast] Press 1 more times to clear data...", Env.Printed(() => PhoneDevice.Tap("CLEAR DATA"), "Press 1 more"));
        Assert.True(Count("Messages") > 0, "nothing cleared before the third press");
        PhoneDevice.Tap("CLEAR DATA");
        // Reads can fail while the tables are being cleared, so an exception counts as not yet.
        Env.WaitFor(() => { try { return Count("Messages") == 0 && Count("Trips") == 0; } catch (Exception) { return false; } }, "the tables emptied");
        Env.WaitNoPopup();
        // The driver's user row survives the clearing.
        Assert.Equal(Env.DriverId, Env.OnMain(() => new AppUserData().Read()).Id);
    }

    [Fact]
    public void MessagesListTheStoredOnesAndRefreshWhenOneArrives()
    {
        Env.OnLine();
        Open("MsgPage");
        IEnumerable<AppMessageModel> Listed() => (IEnumerable<AppMessageModel>)((CollectionView)PhoneDevice.Control("lstMessages")).ItemsSource;
        // The page may still show an earlier load: wait until it lists what is stored now.
        int before = Count("Messages");
        // The count is taken first, and both the label and the list must match it, so a list
        // loaded earlier cannot pass the wait.
        Env.WaitFor(() => Env.Text("lblCount") == $"{before} Mensajes" && Listed()?.Count() == before, "the stored messages listed");

        string text = "Recoja al pasajero en la puerta 3 " + DateTime.Now.Ticks;
        // The new message must raise the count by one and appear under the id the server gave it.
        long id = Env.Server.SendMessage(Env.DriverId, text);
        Env.WaitFor(() => Env.Text("lblCount") == $"{before + 1} Mensajes", "the list refreshed");
        Assert.Contains(Listed(), m => m.id == id && m.Message == text);
        Env.WaitFor(() => Env.Server.MessagesAcked.Contains(id), "the message acknowledged");
    }
}
