using System.Windows;

// The default styles of SettingRow, SettingCard and SettingGroup live in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
