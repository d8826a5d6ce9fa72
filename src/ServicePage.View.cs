/*
 * Builds the whole page in code, stacking header, trip figures, client panel, stop list, a hidden
 * zone-turn panel, action buttons and a map, and wiring their click handlers.
 */
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;

namespace LantaNia;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ServicePage : ContentPage
{
    public ListView listTripStops = new ListView();
    private ImageButton btnOnOff;
    private Image imgMapNav;
    /// <summary>
    /// Has no image and a transparent background, and shares cell 0,0 with imgMapNav, so taps on
    /// the GPS icon raise OnBtnMapNavClicked.
    /// </summary>
    private ImageButton btnMapNav;
    private ImageButton btnStatus;
    private ImageButton btnCancel;
    private Grid gridTripData;
    private Label lblPrice;
    private Label lblKm;
    private Label lblCronoMeter;
    private Grid frmUser;
    private ImageButton ImgUserFace;
    private Label lblClientName;
    private Grid GridTurno;
    private Label lblTurnoZona;
    private Label lblTurnoNum;
    private Grid gridBtnActions;
    private ImageButton btnLeft;
    private ImageButton btnCenter;
    private ImageButton btnRight;
    private Microsoft.Maui.Controls.Maps.Map map;

    /// <summary>
    /// Every field stays null until this runs; listTripStops is replaced here.
    /// </summary>
    private void InitializeComponent()
    {
        var headerColor = Color.FromArgb("#EABE3F");
        var panelColor = Color.FromArgb("#E6FFEA");
        var darkBlue = Color.FromArgb("#24195D");
        var turnoYellow = Color.FromArgb("#FDC300");
        var actionsColor = Color.FromArgb("#FCF7E8");

        BackgroundColor = Color.FromArgb("#FEFEFE");
        Shell.SetBackgroundColor(this, Color.FromArgb("#FEFEFE"));
        Shell.SetForegroundColor(this, darkBlue);
        Shell.SetTitleColor(this, darkBlue);

        // Barra de titulo con el boton de disponibilidad
        btnOnOff = new ImageButton
        {
            HeightRequest = 40,
            Aspect = Aspect.AspectFit,
            Source = "button_off.png"
        };
        btnOnOff.Clicked += TurnOnOff;
        var titleView = new Grid();
        titleView.Children.Add(btnOnOff);
        Shell.SetTitleView(this, titleView);


        // Barra de estado superior
        var statusGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Star)
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(4, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            BackgroundColor = headerColor,
            HeightRequest = 60,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        imgMapNav = new Image
        {
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 40,
            Margin = new Thickness(5, 0, 0, 0),
            Source = "gps_icon.png",
            BackgroundColor = headerColor
        };
        statusGrid.Add(imgMapNav, 0, 0);

        btnMapNav = new ImageButton
        {
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 40,
            Margin = new Thickness(5, 0, 0, 0),
            BackgroundColor = Colors.Transparent
        };
        btnMapNav.Clicked += OnBtnMapNavClicked;
        statusGrid.Add(btnMapNav, 0, 0);

        btnStatus = new ImageButton
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = headerColor,
            Source = "btn_offline.png"
        };
        statusGrid.Add(btnStatus, 1, 0);

        btnCancel = new ImageButton
        {
            BackgroundColor = headerColor,
            BorderWidth = 2,
            CornerRadius = 20,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Margin = new Thickness(2, 2, 2, 2),
            IsVisible = false,
            Source = "cancelred"
        };
        btnCancel.Clicked += ActionBtnCancel;
        statusGrid.Add(btnCancel, 2, 0);

        var statusStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = headerColor
        };
        statusStack.Children.Add(statusGrid);

        // Datos del viaje
        gridTripData = new Grid
        {
            RowSpacing = 1,
            ColumnSpacing = 1,
            BackgroundColor = Color.FromArgb("#010101"),
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(new GridLength(40)),
                new RowDefinition(new GridLength(200))
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star))
            }
        };

        var tripValues = new Grid
        {
            BackgroundColor = panelColor,
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        Grid.SetColumnSpan(tripValues, 2);

        tripValues.Add(new BoxView { HorizontalOptions = LayoutOptions.End, WidthRequest = 1 }, 0, 0);
        tripValues.Add(new BoxView { HorizontalOptions = LayoutOptions.End, WidthRequest = 1 }, 1, 0);

        lblPrice = new Label
        {
            TextColor = Color.FromArgb("#E30022"),
            FontSize = 24,
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center,
            HeightRequest = 40,
            Text = "$15,000"
        };
        tripValues.Add(lblPrice, 0, 0);

        lblKm = new Label
        {
            TextColor = darkBlue,
            FontSize = 24,
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center,
            HeightRequest = 40,
            Text = "1,5 Km"
        };
        tripValues.Add(lblKm, 1, 0);

        lblCronoMeter = new Label
        {
            TextColor = darkBlue,
            FontSize = 24,
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center,
            HeightRequest = 40,
            Text = "00:00:00"
        };
        tripValues.Add(lblCronoMeter, 2, 0);

        gridTripData.Add(tripValues, 0, 0);

        // Datos del usuario
        frmUser = new Grid
        {
            Padding = new Thickness(1),
            HorizontalOptions = LayoutOptions.Fill,
            BackgroundColor = panelColor,
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(new GridLength(2, GridUnitType.Star)),
                new RowDefinition(new GridLength(3, GridUnitType.Star)),
                new RowDefinition(new GridLength(1, GridUnitType.Star))
            }
        };

        var btnMic = new ImageButton
        {
            Source = "mic_green.png",
            BackgroundColor = Colors.Transparent,
            HeightRequest = 40
        };
        btnMic.Clicked += OpenMicRecord;
        frmUser.Add(btnMic, 0, 0);

        ImgUserFace = new ImageButton
        {
            Source = "userneutral.png",
            BackgroundColor = panelColor,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Color.FromArgb("#333333")),
                Offset = new Point(5, 5),
                Radius = 5,
                Opacity = 0.8f
            }
        };
        frmUser.Add(ImgUserFace, 0, 1);

        lblClientName = new Label
        {
            FontSize = 18,
            FontAutoScalingEnabled = false,
            TextColor = Color.FromArgb("#010101"),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            Text = "USER"
        };
        frmUser.Add(lblClientName, 0, 2);

        gridTripData.Add(frmUser, 0, 1);

        // Lista de paradas
        var stopsStack = new StackLayout
        {
            Padding = new Thickness(2),
            BackgroundColor = panelColor
        };
        Grid.SetColumnSpan(stopsStack, 2);

        listTripStops = new ListView
        {
            SeparatorColor = panelColor,
            BackgroundColor = panelColor,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HasUnevenRows = false,
            RowHeight = 50,
            ItemTemplate = new DataTemplate(LoadDataTemplate)
        };
        stopsStack.Children.Add(listTripStops);

        gridTripData.Add(stopsStack, 1, 1);

        // Turno en zona
        GridTurno = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            IsVisible = false
        };

        var lblTurnoTitle = new Label
        {
            HeightRequest = 35,
            FontSize = 27,
            FontAutoScalingEnabled = false,
            BackgroundColor = Color.FromArgb("#888888"),
            TextColor = darkBlue,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            Padding = new Thickness(2, 0, 0, 0),
            Text = "TURNO EN ZONA"
        };
        Grid.SetColumnSpan(lblTurnoTitle, 2);
        GridTurno.Add(lblTurnoTitle, 0, 0);

        lblTurnoZona = new Label
        {
            HeightRequest = 40,
            FontSize = 27,
            FontAutoScalingEnabled = false,
            BackgroundColor = darkBlue,
            TextColor = turnoYellow,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            Padding = new Thickness(2, 0, 0, 0),
            Text = "ZONA"
        };
        GridTurno.Add(lblTurnoZona, 0, 1);

        lblTurnoNum = new Label
        {
            HeightRequest = 40,
            FontSize = 27,
            FontAutoScalingEnabled = false,
            BackgroundColor = darkBlue,
            TextColor = turnoYellow,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment = TextAlignment.Center,
            Padding = new Thickness(0, 0, 2, 0),
            Text = "TURNO 0"
        };
        GridTurno.Add(lblTurnoNum, 1, 1);

        // Botones de accion
        gridBtnActions = new Grid
        {
            BackgroundColor = actionsColor,
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(new GridLength(45))
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };

        btnLeft = new ImageButton
        {
            Source = "btn_yellow.png",
            BackgroundColor = actionsColor,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        btnLeft.Clicked += ActionBntLeft;
        gridBtnActions.Add(btnLeft, 0, 0);

        btnCenter = new ImageButton
        {
            Source = "phone_green.png",
            BackgroundColor = actionsColor,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        btnCenter.Clicked += OpenDialer;
        gridBtnActions.Add(btnCenter, 1, 0);

        btnRight = new ImageButton
        {
            Source = "btn_white.png",
            BackgroundColor = actionsColor,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        btnRight.Clicked += ActionBtnRight;
        gridBtnActions.Add(btnRight, 2, 0);

        // Mapa
        map = new Microsoft.Maui.Controls.Maps.Map
        {
            MapType = MapType.Street,
            IsZoomEnabled = true,
            IsShowingUser = true,
            IsTrafficEnabled = true,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        map.MapClicked += OnMapClicked;

        var root = new StackLayout();
        root.Children.Add(statusStack);
        root.Children.Add(gridTripData);
        root.Children.Add(GridTurno);
        root.Children.Add(gridBtnActions);
        root.Children.Add(map);

        Content = root;
    }

}
