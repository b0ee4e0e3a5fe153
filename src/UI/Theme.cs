/*
 * Builds branded WPF elements in code: colour tokens, brushes made from them, a title header,
 * label and hint text blocks, and two button styles. Colours are parsed once into static fields.
 * Brushes, headers and text blocks are new objects on every call, while the two styles are parsed
 * from XAML strings on first access and then shared. The header gets its logo through
 * LoadEmbeddedImage, which returns null instead of throwing, so a missing resource only drops the
 * logo.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScanToTopo.UI
{
    /// <summary>
    /// Charte MelmeTra.
    /// Helpers pour construire des fenêtres UI brandées sans WPF compose lourd.
    /// 
    /// Tokens :
    ///   - Navy   #121C2E (primary)
    ///   - Cobalt #005CE6 (accent)
    ///   - Sky    #3CA5FF (highlight — bleu ciel)
    ///   - Ice    #AADCFF (light surface)
    ///   - BgLight #F5F7FA
    ///   - BorderGray #E1E5EA
    ///   - TextGray #5B6472
    /// </summary>
    public static class Theme
    {
        /// <summary>
        /// Parsed once at type initialisation; the XAML button styles repeat some of these values
        /// as literals, so changing a token here does not change the buttons.
        /// </summary>
        public static readonly System.Windows.Media.Color Navy     = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#121C2E");
        public static readonly System.Windows.Media.Color Cobalt   = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#005CE6");
        public static readonly System.Windows.Media.Color Sky      = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3CA5FF");
        public static readonly System.Windows.Media.Color Ice      = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AADCFF");
        public static readonly System.Windows.Media.Color BgLight  = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F5F7FA");
        public static readonly System.Windows.Media.Color BorderGray = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E1E5EA");
        public static readonly System.Windows.Media.Color TextGray = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#5B6472");

        /// <summary>
        /// Each access returns a new, unfrozen brush, so a caller may modify the one it gets
        /// without affecting other users.
        /// </summary>
        public static Brush NavyBrush    => new SolidColorBrush(Navy);
        public static Brush CobaltBrush  => new SolidColorBrush(Cobalt);
        public static Brush SkyBrush     => new SolidColorBrush(Sky);
        public static Brush BgLightBrush => new SolidColorBrush(BgLight);
        public static Brush BorderGrayBrush => new SolidColorBrush(BorderGray);
        public static Brush TextGrayBrush => new SolidColorBrush(TextGray);
        /// <summary>
        /// Unlike the others this returns the shared, frozen system brush, which cannot be
        /// modified.
        /// </summary>
        public static Brush WhiteBrush   => Brushes.White;

        /// <summary>
        /// Applique le style de base Segoe UI + fond charte à une Window.
        /// </summary>
        public static void ApplyWindowDefaults(Window window)
        {
            // FontFamily is an inherited WPF property, so child controls that set no font of their
            // own also use Segoe UI.
            window.FontFamily = new FontFamily("Segoe UI");
            window.Background = BgLightBrush;
        }

        /// <summary>
        /// Construit l'en-tête standard MelmeTra :
        ///   - Logo à gauche (depuis la ressource embarquée brand_icon_64.png, omis si absent)
        ///   - Bloc navy avec titre blanc + sous-titre bleu pâle
        /// 
        /// Retourne le Border à ajouter en Grid.Row=0 dans la fenêtre.
        /// </summary>
        public static Border BuildHeader(string title, string subtitle)
        {
            var grid = new Grid();
            // The margin pads the content inside the navy Border, which has no padding of its own.
            grid.Margin = new Thickness(20, 14, 20, 14);
            // The Auto first column collapses to zero width when no logo is added, so the text
            // then starts at the left margin.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Logo : depuis ressource embarquée brand_icon_64.png
            var logoImage = LoadEmbeddedImage("ScanToTopo.Resources.brand_icon_64.png");
            // Null means the resource is missing or failed to decode; the header is then built
            // without a logo.
            if (logoImage != null)
            {
                // The right margin separates the 40×40 logo from the text column.
                var img = new Image { Source = logoImage, Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0) };
                Grid.SetColumn(img, 0);
                grid.Children.Add(img);
            }

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = WhiteBrush
            });
            // A null or empty subtitle adds no second line, leaving the title alone in the stack.
            if (!string.IsNullOrEmpty(subtitle))
            {
                // Wrapping lets a long subtitle grow the header height instead of being cut off.
                textStack.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Ice),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // The background sits on the Border so the navy fills the whole header, the grid
            // margins included.
            return new Border
            {
                Background = NavyBrush,
                Child = grid
            };
        }

        /// <summary>Label bleu nuit semi-bold standard charte.</summary>
        public static TextBlock SectionLabel(string text)
        {
            // The bottom margin of 4 spaces the label from whatever is placed below it.
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = NavyBrush,
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>Texte d'hint gris charte.</summary>
        public static TextBlock HintText(string text)
        {
            // The top margin of 2 sets the hint just below the element it follows; wrapping keeps
            // long hints within the parent width.
            return new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = TextGrayBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
        }

        /// <summary>
        /// Style de bouton primaire charte (fond Cobalt + texte blanc + std padding).
        /// Hover bleu ciel, gris quand désactivé.
        /// </summary>
        private const string PrimaryButtonXaml = @"
<Style TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='FontWeight' Value='SemiBold'/>
    <Setter Property='Foreground' Value='White'/>
    <Setter Property='Background' Value='#005CE6'/>
    <Setter Property='BorderThickness' Value='0'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Padding' Value='16,9'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='Button'>
                <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='6' Padding='{TemplateBinding Padding}'>
                    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='bd' Property='Background' Value='#3CA5FF'/>
                    </Trigger>
                    <Trigger Property='IsEnabled' Value='False'>
                        <Setter TargetName='bd' Property='Background' Value='#B0BEC5'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

        /// <summary>
        /// Same template shape as the primary style but with a border and no IsEnabled trigger, so
        /// a disabled secondary button keeps its normal background.
        /// </summary>
        private const string SecondaryButtonXaml = @"
<Style TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='Foreground' Value='#121C2E'/>
    <Setter Property='Background' Value='#F5F7FA'/>
    <Setter Property='BorderBrush' Value='#E1E5EA'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Padding' Value='16,9'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='Button'>
                <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='6' Padding='{TemplateBinding Padding}'>
                    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='bd' Property='Background' Value='#E1E5EA'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

        // Caches des Style WPF compilés (chargés une fois, partagés)
        private static System.Windows.Style _primaryButtonStyle;
        /// <summary>
        /// Null until the matching property is first read; from then on each holds the parsed Style
        /// returned to every later caller.
        /// </summary>
        private static System.Windows.Style _secondaryButtonStyle;

        public static System.Windows.Style PrimaryButtonStyle
        {
            get
            {
                // XamlReader.Parse runs only on first access; the namespaces declared inside the
                // XAML string are what let it resolve Style, Button and x:Name.
                if (_primaryButtonStyle == null)
                    _primaryButtonStyle = (System.Windows.Style)XamlReader.Parse(PrimaryButtonXaml);
                return _primaryButtonStyle;
            }
        }
        public static System.Windows.Style SecondaryButtonStyle
        {
            get
            {
                if (_secondaryButtonStyle == null)
                    _secondaryButtonStyle = (System.Windows.Style)XamlReader.Parse(SecondaryButtonXaml);
                return _secondaryButtonStyle;
            }
        }

        /// <summary>
        /// Charge une image embarquée comme ressource (depuis le DLL) en WPF BitmapImage.
        /// Renvoie null si la ressource est introuvable.
        /// Usage : Theme.LoadEmbeddedImage("ScanToTopo.Resources.brand_icon_128.png")
        /// </summary>
        public static BitmapImage LoadEmbeddedImage(string resourceName)
        {
            try
            {
                // Resources are looked up in the assembly that contains this class, by the exact
                // manifest name passed in, such as the one BuildHeader uses.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    // An unknown resource name yields a null stream and so a null image, not an
                    // exception.
                    if (stream == null) return null;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = stream;
                    // OnLoad decodes the whole image during EndInit, which is needed because the
                    // stream is disposed when the using block ends.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch
            {
                // Any decode failure is reported as null, the same as a missing resource.
                return null;
            }
        }
    }
}
