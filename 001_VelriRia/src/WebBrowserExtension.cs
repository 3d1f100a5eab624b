/*
 * Lets a WebBrowser's navigation target be set from a bindable string, because WebBrowser.Source
 * is not itself a dependency property.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelriRia {
    public class WebBrowserExtension {
        public static readonly DependencyProperty BindableSourceProperty =
            DependencyProperty.RegisterAttached(name: "BindableSource", propertyType: typeof(string), ownerType: typeof(WebBrowserExtension), defaultMetadata: new UIPropertyMetadata(defaultValue: null, propertyChangedCallback: BindableSourcePropertyChanged));

        #region getters-setters
        public static string GetBindableSource(DependencyObject obj) {
            return (string)obj.GetValue(BindableSourceProperty);
        }

        public static void SetBindableSource(DependencyObject obj, string value) {
            obj.SetValue(BindableSourceProperty, value);
        }
        #endregion
         
         public static void BindableSourcePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            if (o is WebBrowser browser) {
                // Each new value navigates: null or empty clears Source, and anything else goes
                // through new Uri(string), which throws UriFormatException for a relative or
                // malformed address.
                string uri = e.NewValue as string;
                browser.Source = !String.IsNullOrEmpty(uri) ? new Uri(uri) : null;
            }
        }
    }
}
