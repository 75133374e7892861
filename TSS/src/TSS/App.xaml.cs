/*
 * Makes sure a WPF Application object exists, then merges four XAML resource dictionaries into its
 * application-wide resources so that controls created afterwards can resolve them.
 */
using System.Windows;

namespace TSS
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public static void LoadResources()
        {
            // Constructing an Application sets Current, which the merges below dereference.
            if (Current == null)
                new Application();
            
			// Each call appends dictionaries, so calling LoadResources twice merges duplicates.
			Current.Resources.MergedDictionaries.Add(LoadComponent(new System.Uri("Resource/ResourceDictionary.xaml", System.UriKind.Relative)) as ResourceDictionary);
			Current.Resources.MergedDictionaries.Add(LoadComponent(new System.Uri("Resource/ResourceScrollBar.xaml", System.UriKind.Relative)) as ResourceDictionary);
            Current.Resources.MergedDictionaries.Add(LoadComponent(new System.Uri("Resource/ResourceListBoxMenu.xaml", System.UriKind.Relative)) as ResourceDictionary);
            Current.Resources.MergedDictionaries.Add(LoadComponent(new System.Uri("Resource/ResourceComboBox.xaml", System.UriKind.Relative)) as ResourceDictionary);
        }
    }
}
