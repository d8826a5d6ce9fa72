/*
 * Shows a driver's activation status and eight document photos kept on the server, and lets the
 * driver photograph and upload each document or ask for a review. Refresh selects the server for
 * the driver's office, fills the status label, and then points every image at its server URL with
 * caching turned off. TakePhoto works out a name suffix from the tapped button, fixes the photo's
 * orientation, uploads it through UploadPhoto, and reloads only the matching image. The wasLoading
 * flag is shared by the handlers: Refresh and OnImageTapped set it, and the next OnAppearing
 * clears it and skips one refresh.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;

using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Xaml;
using LantaNia.AppModel;
using LantaNia.AppViews;
using LantaNia.AppServices;
using System.Net.NetworkInformation;

namespace LantaNia
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class DriverDocsPage : ContentPage
  {

    /// <summary>
    /// One-shot flag. When it is true, OnAppearing resets it and returns without refreshing. It is
    /// set in the finally blocks of Refresh and OnImageTapped, so it is set even when they fail.
    /// </summary>
    bool wasLoading = false;

    /// <summary>
    /// Each URL must match the name the server stores: UploadPhoto sends "{Id}{target}.jpg" and the
    /// suffixes here must equal the target values in TakePhoto, e.g. Id 42 with "LIC" gives
    /// ...42LIC.jpg. The strings are built when the page is created, so they keep the Gbl.User.Id
    /// of that moment.
    /// </summary>
    string imgUrlSelfie = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}FACE.jpg";
    string imgUrlIDFront = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}IDFront.jpg";
    string imgUrlIDBack = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}IDBack.jpg";
    string imgUrlLic = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}LIC.jpg";
    string imgUrlPro = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}PRO.jpg";
    string imgUrlTec = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}TEC.jpg";
    string imgUrlSoat = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}SOAT.jpg";
    string imgUrlTaxiGrant = $"{AppConfigModel.UrlPhotosDrivers}{Gbl.User.Id}TAXIGRANT.jpg";
    
    public DriverDocsPage()
    {
      InitializeComponent();
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();
      try
      {
        // Only the first OnAppearing after a flag-setting call is skipped. The one after that
        // refreshes as usual.
        if (wasLoading)
        {
          wasLoading = false;
          return;
        }
        // Refresh does not read its sender or arguments, so passing null is fine here.
        Refresh(null, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        Gbl.LogErrorHttp("DriverDocsPage.OnAppearing:" + ex.Message);
      }
    }

    /// <summary>
    /// An async void event handler, so any exception must be caught inside it. The catch logs the
    /// error and the finally closes the spinner.
    /// </summary>
    public async void TakePhoto(object sender, EventArgs e)
    {
      // The popup is created before the try so that the finally can close it on every path. This
      // includes paths where it was never shown: capture not supported, or the user cancelled.
      SpinnerPopup loadingPopup = new SpinnerPopup(string.Empty);
      try
      {

        var button = (ImageButton)sender;
        string target = "";

        // On devices that can't capture a photo, the handler does nothing visible.
        if (MediaPicker.Default.IsCaptureSupported)
        {
          FileResult photo = await MediaPicker.Default.CapturePhotoAsync();

          // A cancelled capture returns null, which skips the upload and the image reload.
          if (photo != null)
          {
            this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });
            var filePath = Path.Combine(FileSystem.CacheDirectory, photo.FileName);

            // If the sender is none of these buttons, target stays empty and the upload is named
            // "{Id}.jpg". No image is reloaded afterwards.
            if (button == btnSelfie)
            {
              target = "FACE";
            }
            else if (button == btnIDFront)
            {
              target = "IDFront";
            }
            else if (button == btnIDBack)
            {
              target = "IDBack";
            }
            else if (button == btnLic)
            {
              target = "LIC";
            }
            else if (button == btnPro)
            {
              target = "PRO";
            }
            else if (button == btnTec)
            {
              target = "TEC";
            }
            else if (button == btnSoat)
            {
              target = "SOAT";
            }
            else if (button == btnTaxiGrant)
            {
              target = "TAXIGRANT";
            }

            // The orientation service gives back its own stream. Both streams are disposed once
            // the upload and the reload finish.
            using (Stream sourceStream = await photo.OpenReadAsync())
            using (var destStream = await ImageOrientationService.FixForWebAsync(sourceStream))
            {
              // UploadPhoto catches its own errors and shows an alert, so the matching image is
              // reloaded even after a failed upload.
              await UploadPhoto(destStream, target);

              // Caching is off, so the image is fetched again from the server. Each return still
              // runs the finally that closes the spinner.
              if (button == btnSelfie)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlSelfie),
                  CachingEnabled = false
                };
                imgSelfie.Source = uriImg;
                return;
              }
              if (button == btnIDFront)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlIDFront),
                  CachingEnabled = false
                };
                imgIDFront.Source = uriImg;
                return;
              }
              if (button == btnIDBack)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlIDBack),
                  CachingEnabled = false
                };
                imgIDBack.Source = uriImg;
                return;
              }
              if (button == btnLic)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlLic),
                  CachingEnabled = false
                };
                imgLic.Source = uriImg;
                return;
              }
              if (button == btnPro)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlPro),
                  CachingEnabled = false
                };
                imgPro.Source = uriImg;
                return;
              }
              if (button == btnTec)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlTec),
                  CachingEnabled = false
                };
                imgTec.Source = uriImg;
                return;
              }
              if (button == btnSoat)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlSoat),
                  CachingEnabled = false
                };
                imgSoat.Source = uriImg;
                return;
              }
              if (button == btnTaxiGrant)
              {
                UriImageSource uriImg = new UriImageSource
                {
                  Uri = new Uri(imgUrlTaxiGrant),
                  CachingEnabled = false
                };
                imgTaxiGrant.Source = uriImg;
                return;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Gbl.LogErrorHttp("DriverDocsPage.TakePhoto:" + ex.Message);
      }
      finally
      {
        loadingPopup.ClosePopup();
      }
    }

    public async void AskReview(object sender, EventArgs e)
    {
      SpinnerPopup loadingPopup = new SpinnerPopup(string.Empty);
      // The default text contains no "OK". If the request throws, the finally therefore takes the
      // error branch and shows the error alert.
      string resp = "Fail...";
      try
      {
        this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });
        // The server for the driver's office is selected before the activation request is sent.
        MauiProgram.SetServer(Gbl.User.OfficeId);
        resp = await Gbl.User_.AskForActivation();
      }
      catch (Exception ex)
      {
        Gbl.LogErrorHttp("DriverDocsPage.Refresh:" + ex.Message);
      }
      finally
      {
        loadingPopup.ClosePopup();
        // The status is reloaded after the spinner closes, whether or not the request succeeded,
        // so the label shows any change in the review flag.
        await LoadStatus();
        // Any reply that contains "OK" anywhere counts as success. Other replies are logged with
        // their text.
        if (resp.Contains("OK"))
        {
          await DisplayAlert("LantaNia", "Solicitud de revisión registrada.", "OK");
        }
        else
        {
          Gbl.LogErrorHttp("DriverDocsPage.AskReview.ServerResponse:" + resp);
          await DisplayAlert("LantaNia", "Ha ocurrido un error, intente mas tarde o comunique a soporte.", "OK");
        }
      }
    }

    public async void Refresh(object sender, EventArgs e)
    {
      SpinnerPopup loadingPopup = new SpinnerPopup(string.Empty);
      try
      {
        this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });
        // The server must be set before LoadStatus and LoadPhotos make their requests.
        MauiProgram.SetServer(Gbl.User.OfficeId);
        // The status is loaded first and the photos second. Each catches its own errors, so a
        // status failure does not stop the photos from loading.
        await LoadStatus();
        await LoadPhotos();
      }
      catch (Exception ex)
      {
        Gbl.LogErrorHttp("DriverDocsPage.Refresh:" + ex.Message);
      }
      finally
      {
        loadingPopup.ClosePopup();
        // This is set on every exit, so the next OnAppearing skips its refresh.
        wasLoading = true;
      }
    }



    /// <summary>
    /// Errors are logged and the driver is told, as is a reply without "OK". The token travels as
    /// a form field named "Token", and the file as "pFile".
    /// </summary>
    public async Task UploadPhoto(Stream fs, string target)
    {
      try
      {
        string Token = await Gbl.GetCurToken();

        string URL = AppConfigModel.UrlApi + "Driver/UploadPhoto";

        // The token is sent as a plain-text form part. The driver's Id is not sent separately; it
        // is only in the file name.
        var content = new StringContent(Token);

        using (var httpClient = new HttpClient())
        {
          using (var form = new MultipartFormDataContent())
          {
            var streamContent = new StreamContent(fs);
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            form.Add(content, "Token");
            // This file name decides the stored name that the page's URL fields later request.
            // Example: Id 42 with target "SOAT" gives 42SOAT.jpg.
            form.Add(streamContent, "pFile", $"{Gbl.User.Id}{target}.jpg");

            var response = await httpClient.PostAsync(URL, form);
            string resp = await response.Content.ReadAsStringAsync();
            // The call succeeds only with both a success status code and a body that contains
            // "OK". Otherwise the body text becomes the exception message that is logged.
            if (!response.IsSuccessStatusCode || !resp.Contains("OK"))
              throw new Exception(resp);
          }
        }
      }
      catch (Exception ex)
      {
        Gbl.LogErrorHttp("DriverDocsPage.UploadPhoto:" + ex.Message);
        await DisplayAlert("LantaNia", "Ha ocurrido un error, intente mas tarde o comunique a soporte.", "OK");
      }
    }

    public async Task LoadStatus()
    {
      try
      {
        string status = "";

        // The IsActive and IsDocsForReview flags below are read only after this call completes.
        await Gbl.User_.GetActivationStatus();

        if (Gbl.User.IsActive)
        {
          status = "ACTIVO";
          lblStatus.TextColor = Colors.Green;
        }
        else
        {
          status = "INACTIVO";
          lblStatus.TextColor = Colors.Red;
        }

        // Example: an inactive driver whose documents are pending shows "INACTIVO, EN REVISION" in
        // red.
        if (Gbl.User.IsDocsForReview)
        {
          status += ", EN REVISION";
        }
        lblStatus.Text = status;

        await Task.Run(() =>
        {
          return true; ;
        });


      }
      catch (Exception ex)
      {
        Gbl.LogErrorHttp("ProfilePage.LoadUser:" + ex.Message);
      }

    }
    /// <summary>
    /// Each image gets a fresh UriImageSource with caching disabled, so every refresh fetches the
    /// current server copy rather than a stored one.
    /// </summary>
    public async Task LoadPhotos()
    {
      try
      {
        // If building a Uri throws, the images after that point keep their old sources. The catch
        // only logs the error.
        UriImageSource uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlSelfie),
          CachingEnabled = false
        };
        imgSelfie.Source = uriImg;

        uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlIDFront),
          CachingEnabled = false
        };
        imgIDFront.Source = uriImg;

        uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlIDBack),
          CachingEnabled = false
        };
        imgIDBack.Source = uriImg;

        uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlLic),
          CachingEnabled = false
        };
        imgLic.Source = uriImg;

        uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlPro),
          CachingEnabled = false
        };
        imgPro.Source = uriImg;

        uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlTec),
          CachingEnabled = false
        };
        imgTec.Source = uriImg;

        uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlSoat),
          CachingEnabled = false
        };
        imgSoat.Source = uriImg;

        uriImg = new UriImageSource
        {
          Uri = new Uri(imgUrlTaxiGrant),
          CachingEnabled = false
        };
        imgTaxiGrant.Source = uriImg;

        await Task.Run(() =>
        {
          return true; ;
        });
      }
      catch (Exception ex)
      {
        Gbl.LogErrorHttp("DriverDocsPage.LoadPhotos:" + ex.Message);
      }
    }

    private void OnImageTapped(object sender, TappedEventArgs e)
    {
      try
      {
        // The cast assumes this handler is attached only to Image elements. Any other sender
        // throws, and the catch writes the error to the console.
        Image tappedImage = (Image)sender;
        // The popup reuses the tapped image's source, so it shows the same server URL.
        ImagePopup popup = new ImagePopup(tappedImage.Source);
        // The match works on the source's text. Sources whose text contains FACE or TAXIGRANT get
        // a portrait 360×480 popup (3:4), and all others get a landscape 360×270 popup (4:3).
        if (tappedImage.Source.ToString().Contains("FACE") || tappedImage.Source.ToString().Contains("TAXIGRANT"))
        {
          popup.WidthRequest = 360;
          popup.HeightRequest = 480;
        }
        else
        {
          popup.WidthRequest = 360;
          popup.HeightRequest = 270;
        }
        this.ShowPopup(popup, new PopupOptions { Shape = null });
      }
      catch (Exception ex)
      {
        Console.WriteLine("Error displaying image popup: " + ex.Message);
      }
      finally
      {
        // Set even when showing the popup fails, so the next OnAppearing does not reload the
        // status and photos.
        wasLoading = true;
      }
    }
  }
  }
