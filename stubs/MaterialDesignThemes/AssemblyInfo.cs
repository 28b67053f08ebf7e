// Stand-in for MaterialDesignThemes (not served here): maps the package's XAML namespace to these
// types and points WPF at Themes/Generic.xaml for the default looks of Card and PackIcon.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
