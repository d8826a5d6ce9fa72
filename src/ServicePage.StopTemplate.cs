/*
 * Builds the view for one list item: a light-green two-row grid with the stop's address and
 * details on the left and an icon button spanning both rows on the right. Text and icon bind to
 * the item, while the button's command is taken from the page-level context of listTripStops and
 * receives the item itself as its parameter.
 */
namespace LantaNia
{
    public partial class ServicePage : ContentPage
    {
        /// <summary>
        /// Each call creates a new cell with its own views. The only outside state it reads is
        /// listTripStops, used by the command binding.
        /// </summary>
        private object LoadDataTemplate() {
            // Inicializa un Grid de 2 filas y 2 columnas
            var grid = new Grid
            {
                RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Star },
                        new RowDefinition { Height = GridLength.Star }
                    },
                ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Auto }
                    },
                BackgroundColor = Color.FromArgb("#E6FFEA")
            };
            // Inicializa un Label con binding a Address
            var addressLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.FromArgb("#24195D"),
                FontSize = 18.0,
                FontAutoScalingEnabled = false,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(addressLabel, 0);
            Grid.SetColumn(addressLabel, 0);
            // The path is nested: it reads StartLocation on the item, then Address on that object.
            addressLabel.SetBinding(Label.TextProperty, new Binding(path: "StartLocation.Address"));
            grid.Children.Add(addressLabel);
            // Inicializa un Label con binding a Details
            var detailsLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.FromArgb("#24195D"),
                FontSize = 15.0,
                FontAutoScalingEnabled = false,
                FontAttributes = FontAttributes.Italic,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(detailsLabel, 1);
            Grid.SetColumn(detailsLabel, 0);
            detailsLabel.SetBinding(Label.TextProperty, new Binding(path: "Details"));
            grid.Children.Add(detailsLabel);
            // Inicializa un ImageButton con binding a IconUrl y comandos
            var imageButton = new ImageButton
            {
                Aspect = Aspect.AspectFill,
                HeightRequest = 40.0,
                WidthRequest = 40.0,
                Margin = new Thickness(left: 0.0, top: 0.0, right: 10.0, bottom: 0.0)
            };
            Grid.SetRow(imageButton, 0);
            Grid.SetColumn(imageButton, 1);
            // Column 1 is Auto, so its width comes from this button: 40 wide plus a 10 right
            // margin gives 50. Column 0 takes the rest, where long text is cut at the tail.
            Grid.SetRowSpan(imageButton, 2);
            imageButton.SetBinding(ImageButton.SourceProperty, new Binding(path: "IconUrl"));
            // The item's own context holds no ShowAddress, so the source is listTripStops, whose
            // BindingContext does. listTripStops must already be assigned, because its value is
            // captured when this Binding is created.
            imageButton.SetBinding(ImageButton.CommandProperty, new Binding(path: "BindingContext.ShowAddress", source: listTripStops));
            // Path "." passes the whole bound item to the command, not one of its properties.
            imageButton.SetBinding(ImageButton.CommandParameterProperty, new Binding(path: "."));
            grid.Children.Add(imageButton);
            // Establece la Grid como la vista de la ViewCell
            var viewCell = new ViewCell { View = grid };
            return viewCell;
        }
    }
}
