/*
 * View model for a colour menu. It offers a shared preset list and a select command that either
 * stores a preset directly or opens a free colour picker whose choice flows back into
 * SelectedColor. The PropertyChanged attribute makes property setters raise change notifications,
 * which the picker binding and the bound views rely on.
 */
using System.Collections.Generic;
using System.Windows.Input;
using PropertyChanged;
using Prism.Commands;
using CMUtils;
using Xceed.Wpf.Toolkit;
using System.Windows;
using VelriRia;
using System.Windows.Data;
using MelteVan.Converters;

namespace MelteVan
{
  [AddINotifyPropertyChangedInterface]
  class VMColorPopup
  {
    public class CMColorPopup
    {
      public CMColor Color { get; set; }
      public string Description { get; set; }
    }

    /// <summary>
    /// A single static list shared by every instance. Its last entry has a null Color, and the
    /// select command treats null as the request to open the custom picker.
    /// </summary>
    static public List<CMColorPopup> ColorPresets = new List<CMColorPopup>
    {
      new CMColorPopup { Color = new CMColor(255,0,0), Description = "Red" },
      new CMColorPopup { Color = new CMColor(255,128,0), Description = "Orange" },
      new CMColorPopup { Color = new CMColor(255,255,0), Description = "Yellow" },
      new CMColorPopup { Color = new CMColor(0,255,0), Description = "Green" },
      new CMColorPopup { Color = new CMColor(0,255,255), Description = "Cyan" },
      new CMColorPopup { Color = new CMColor(0,0,255), Description = "Blue" },      
      new CMColorPopup { Color = new CMColor(255,0,255), Description = "Magenta" },

      new CMColorPopup { Color = new CMColor(243, 151, 124), Description = "Pastel Red" },
      new CMColorPopup { Color = new CMColor(251, 197, 142), Description = "Pastel Orange" },
      new CMColorPopup { Color = new CMColor(255, 245, 159), Description = "Pastel Yellow" },
      new CMColorPopup { Color = new CMColor(135, 200, 158), Description = "Pastel Green" },
      new CMColorPopup { Color = new CMColor(116, 208, 244), Description = "Pastel Cyan" },
      new CMColorPopup { Color = new CMColor(131, 149, 200), Description = "Pastel Blue" },      
      new CMColorPopup { Color = new CMColor(241, 156, 193), Description = "Pastel Magenta" },

      new CMColorPopup { Color = new CMColor(128,0,0), Description = "Dark Red" },
      new CMColorPopup { Color = new CMColor(128,64,0), Description = "Brown" },
      new CMColorPopup { Color = new CMColor(192,128,64), Description = "Light Brown" },
      new CMColorPopup { Color = new CMColor(0,98,0), Description = "Dark Green" },
      new CMColorPopup { Color = new CMColor(0,128,128), Description = "Dark Cyan" },
      new CMColorPopup { Color = new CMColor(0,0,128), Description = "Dark Blue" },
      new CMColorPopup { Color = new CMColor(128,0,128), Description = "Dark Magenta" },

      new CMColorPopup { Color = new CMColor(255,255,255), Description = "White" },
      new CMColorPopup { Color = new CMColor(221,221,221), Description = "Very-Light Grey" },
      new CMColorPopup { Color = new CMColor(191, 191, 191), Description = "Light Grey" },
      new CMColorPopup { Color = new CMColor(128, 128, 128), Description = "Medium Grey" },
      new CMColorPopup { Color = new CMColor(64,64,64), Description = "Dark Grey" },
      new CMColorPopup { Color = new CMColor(0,0,0), Description = "Black" },

      new CMColorPopup{ Color = null, Description = "Choose colour..."}
    };
    /// <summary>
    /// Exposes the shared static list as an instance property so bindings can reach it.
    /// </summary>
    public List<CMColorPopup> Presets => ColorPresets;
    public ICommand SelectColorCommand { get; private set; }
    public ICommand ClickCommand { get; private set; }

    public CMColor SelectedColor { get; set; }

    public VMColorPopup()
    {
      SelectColorCommand = new DelegateCommand<CMColor>(c =>
      {
        // Any open popups are closed first, for both the preset and the custom path.
        WindowsUtil.CloseOpenPopups();
        // A null colour comes from the final "Choose colour..." entry.
        if (c == null)
        {
          var window = new Window() { SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen, WindowStyle = WindowStyle.SingleBorderWindow, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false };
          var colorPicker = new ColorCanvas() { UsingAlphaChannel = false, DataContext = this };
          // The two-way binding, through CMColorToColorConverter, writes each colour chosen in the
          // canvas straight into SelectedColor.
          var binding = new Binding(nameof(SelectedColor)) { Mode = BindingMode.TwoWay, Converter = new CMColorToColorConverter() };
          colorPicker.SetBinding(ColorCanvas.SelectedColorProperty, binding);
          window.Content = colorPicker;
          // Show returns at once, so the picker window stays open next to the rest of the UI and
          // updates SelectedColor while it is open.
          window.Show();
        }
        else
          SelectedColor = c;
      });

      ClickCommand = new DelegateCommand(() =>
      {
        var shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
      });
    }
  }
}
