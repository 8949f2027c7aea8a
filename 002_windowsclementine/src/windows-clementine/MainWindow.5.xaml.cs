using Microsoft.UI.Xaml;

namespace windows_clementine;

public sealed partial class MainWindow : Window
{
    private partial class MainWindow_obj224_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainWindow_Bindings
    {
        // Update methods for each path node used in binding steps.
        private void Update_WindowsIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if((phase & ((1 << 0) | (1 << 31))) != 0)
            {
                global::windows_clementine.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj236, obj);
            }
        }
        private void Update_AndroidIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if((phase & ((1 << 0) | (1 << 31))) != 0)
            {
                global::windows_clementine.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj237, obj);
            }
        }
        private void Update_IOSIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if((phase & ((1 << 0) | (1 << 31))) != 0)
            {
                global::windows_clementine.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj238, obj);
            }
        }
        private void Update_PlatformBadgeText(global::System.String obj, int phase)
        {
            if((phase & ((1 << 0) | (1 << 31))) != 0)
            {
                global::windows_clementine.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj239, obj, null);
            }
        }
        private void Update_UnknownIconVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if((phase & ((1 << 0) | (1 << 31))) != 0)
            {
                global::windows_clementine.MainWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj239, obj);
            }
        }
    }
}
