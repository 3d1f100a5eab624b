/*
 * Keeps an inspector panel's axis-indicator settings in step with Structure.Axes of the active
 * selection. When a selection becomes active, the handler copies each axes setting into bindable
 * properties with its own change listener detached. After that, any notified property change other
 * than IsExpanded writes all the settings back and asks for a replot and preview update. The font
 * is picked through a font dialog on the navigation service, and four commands set the three axis
 * colours to presets. The position is one enum value shown as five mutually exclusive bool
 * properties plus a text label, so changing it raises notices for all of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using MelteVan;
using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using VelriRia;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;

namespace AlreDor.ViewModel
{
	public class VMAxes : VMInspectorPanelBase
	{
		#region Constructors
		/// <summary>
		/// Defaults go through the public setters and raise change notices, but nothing is written
		/// to Structure.Axes yet, because VMAxes_PropertyChanged is attached only in
		/// OnActiveSelectionEventHandler.
		/// </summary>
		public VMAxes()
			: base("Axes")
		{
			ImagePath = "GroupAxes";

			// In design mode the container is not queried, so NavigationService stays null; only
			// OnFontCommand uses it.
			if (!DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
			{
				NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
			}

			PreferencesRegion = "Axes";

			#region Initialize Properties
			// These values hold until a selection is activated: an XYZ indicator at bottom left,
			// disabled, with unit shaft and width factors and no inset.
			AxialVectorType = CMAxialVectorType.kAxialVectorTypeXYZ;
			AxialVectorPosition = CMAxialVectorPosition.kAxialVectorPositionBottomLeft;
			IsEnabled = false;
			ColorX = new CMColor();
			ColorY = new CMColor();
			ColorZ = new CMColor();
			ShowCones = true;
			ShowLabels = true;
			FitSnugly = false;
			InsetAmount = 0.0;
			ShaftLengthFactor = 1.0;
			WidthFactor = 1.0;
			FontFamily = "Verdana";
			FontSize = 14;
			FontStyle = CMFontStyle.Default();
			FontCommand = new DelegateCommand(OnFontCommand);
			SetAxesColorsWhiteCommand = new DelegateCommand(OnSetAxesColorsWhiteCommand);
			SetAxesColorsBlackCommand = new DelegateCommand(OnSetAxesColorsBlackCommand);
			SetAxesColorsGreyCommand = new DelegateCommand(OnSetAxesColorsGreyCommand);
			SetAxesColorsRGBCommand = new DelegateCommand(OnSetAxesColorsRGBCommand);
			#endregion
		}
		#endregion

		#region Event Handlers
		protected override void OnActiveSelectionEventHandler()
		{
			// Detaching first stops each assignment below from writing half-updated values back to
			// Structure.Axes and replotting once per property. Removing a handler that is not
			// attached does nothing, so running this again on each new selection never stacks
			// subscriptions.
			PropertyChanged -= VMAxes_PropertyChanged;

			IsEnabled = Structure.Axes.Show;
			AxialVectorType = Structure.Axes.Type;
			AxialVectorPosition = Structure.Axes.Position;
			ColorX = Structure.Axes.XColor;
			ColorY = Structure.Axes.YColor;
			ColorZ = Structure.Axes.ZColor;
			ShowCones = Structure.Axes.ShowCones;
			ShowLabels = Structure.Axes.ShowLabels;
			FitSnugly = Structure.Axes.FitSnugly;
			InsetAmount = Structure.Axes.InsetAmount;
			ShaftLengthFactor = Structure.Axes.ShaftLengthFactor;
			WidthFactor = Structure.Axes.WidthFactor;
			FontSize = Structure.Axes.FontSize;
			FontFamily = Structure.Axes.FontName;
			FontStyle = Structure.Axes.FontStyle;

			// Reattaching only at the end means that only later edits are pushed back to the
			// model.
			PropertyChanged += VMAxes_PropertyChanged;
		}

		private void VMAxes_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// IsExpanded is panel layout state, not an axes setting, so expanding or collapsing
			// the panel does not replot.
			if (e.PropertyName == StaticReflection.GetMemberName(this, s => s.IsExpanded))
				return;

			// Every setting is written back, not only the one that changed, so one handler covers
			// all properties. It runs once per notice: a position change raises seven notices and
			// so runs this body seven times.
			var axes = Structure.Axes;
			axes.Show = IsEnabled;
			axes.Type = AxialVectorType;
			axes.Position = AxialVectorPosition;
			axes.XColor = ColorX;
			axes.YColor = ColorY;
			axes.ZColor = ColorZ;
			axes.ShowCones = ShowCones;
			axes.ShowLabels = ShowLabels;
			axes.FitSnugly = FitSnugly;
			axes.InsetAmount = InsetAmount;
			axes.ShaftLengthFactor = ShaftLengthFactor;
			axes.WidthFactor = WidthFactor;
			axes.FontSize = FontSize;
			axes.FontName = FontFamily;
			axes.FontStyle = FontStyle;

			ReplotAndUpdatePreview(null);
		}

		/// <summary>
		/// The current font goes to the dialog under key "Font" in one parameter set. The dialog
		/// returns its choice under the same key in the other set.
		/// </summary>
		private void OnFontCommand()
		{
			var pNavigationParameters = new NavigationParameters();
			var pAppearanceParameters = new NavigationParameters();
			var pCMFont = new CMFont(FontFamily)
			{
				Size = FontSize,
				FamilyTypeface = FontUtils.GetTypeface(FontFamily, FontStyle.Weight, FontStyle.Style.ToString(), FontStyle.Stretch),
			};
			pAppearanceParameters.Add("Font", pCMFont);
			var showSelection = NavigationService.ShowFonts(pAppearanceParameters, pNavigationParameters);
			// Only a result equal to true applies the choice. Each of the three setters below
			// raises its own notice, so an accepted choice can cause up to three write-backs.
			if (showSelection == true)
			{
				pCMFont = pNavigationParameters["Font"] as CMFont;
				FontStyle = CMFontStyle.FromTypeface(pCMFont.Typeface);
				FontFamily = pCMFont.FamilyName;
				FontSize = pCMFont.Size;
			}
		}

		/// <summary>
		/// Each preset replaces all three axis colours with the same opaque value, given as 0–1
		/// channel doubles.
		/// </summary>
		private void OnSetAxesColorsWhiteCommand()
		{
			ColorX = new CMColor(1.0, 1.0, 1.0, 1.0);
			ColorY = new CMColor(1.0, 1.0, 1.0, 1.0);
			ColorZ = new CMColor(1.0, 1.0, 1.0, 1.0);
		}

		private void OnSetAxesColorsBlackCommand()
		{
			ColorX = new CMColor(0.0, 0.0, 0.0, 1.0);
			ColorY = new CMColor(0.0, 0.0, 0.0, 1.0);
			ColorZ = new CMColor(0.0, 0.0, 0.0, 1.0);
		}

		private void OnSetAxesColorsGreyCommand()
		{
			// Grey is built from WPF's Colors.Gray channels in the 0–255 range with alpha 255,
			// unlike the other presets. Clone gives each axis its own instance.
			var cmgrey = new CMColor(System.Windows.Media.Colors.Gray.R, System.Windows.Media.Colors.Gray.G, System.Windows.Media.Colors.Gray.B, 255);
			ColorX = cmgrey.Clone();
			ColorY = cmgrey.Clone();
			ColorZ = cmgrey.Clone();
		}

		private void OnSetAxesColorsRGBCommand()
		{
			// Maps X, Y and Z to pure red, green and blue at full opacity.
			ColorX = new CMColor(1.0, 0.0, 0.0, 1.0);
			ColorY = new CMColor(0.0, 1.0, 0.0, 1.0);
			ColorZ = new CMColor(0.0, 0.0, 1.0, 1.0);
		}
		#endregion

		#region Internal Properties
		/// <summary>
		/// Resolved from the container only outside design mode.
		/// </summary>
		private INavigationService NavigationService;
		private CMAxialVectorType axt;
		private CMAxialVectorPosition axp;
		private bool enabled;
		/// <summary>
		/// colx, cole and colg back ColorX, ColorY and ColorZ in that order.
		/// </summary>
		private CMColor colx;
		private CMColor cole;
		private CMColor colg;
		private bool cones;
		private bool labels;
		private bool snug;
		private double inset;
		private double facshaft;
		private double facwidth;
		private string fontfamily;
		private double fontsize;
		private CMFontStyle fontstyle;
		private ICommand fontcmd;
		private ICommand axesWhiteCmd;
		private ICommand axesBlackCmd;
		private ICommand axesGreyCmd;
		private ICommand axesRGBCmd;
		#endregion

		#region Public Properties
		public CMAxialVectorType AxialVectorType
		{
			get { return axt; }
			set
			{
				if (axt == value)
					return;

				axt = value;
				OnPropertyChanged(nameof(AxialVectorType));
			}
		}

		public CMAxialVectorPosition AxialVectorPosition
		{
			get { return axp; }
			// The five Position flags and PositionText are computed from this value, so they are
			// notified here for bound controls to refresh.
			private set
			{
				if (axp == value)
					return;

				axp = value;
				OnPropertyChanged("PositionTopLeft");
				OnPropertyChanged("PositionTopRight");
				OnPropertyChanged("PositionCentre");
				OnPropertyChanged("PositionBottomLeft");
				OnPropertyChanged("PositionBottomRight");
				OnPropertyChanged("PositionText");
				OnPropertyChanged(nameof(AxialVectorPosition));
			}
		}

		public bool IsEnabled
		{
			get { return enabled; }
			set
			{
				if (enabled == value)
					return;

				enabled = value;
				OnPropertyChanged("IsEnabled");
			}
		}

		/// <summary>
		/// Assigning false never clears a selection. If this option is already selected, false
		/// passes the check and reselects the same value, which only raises PositionTopLeft again.
		/// If another option is selected, false equals the getter and returns at once.
		/// </summary>
		public bool PositionTopLeft
		{
			get { return AxialVectorPosition == CMAxialVectorPosition.kAxialVectorPositionTopLeft; }
			set
			{
				if (PositionTopLeft == value)
					return;

				AxialVectorPosition = CMAxialVectorPosition.kAxialVectorPositionTopLeft;
				OnPropertyChanged("PositionTopLeft");
			}
		}
		public bool PositionTopRight
		{
			get { return AxialVectorPosition == CMAxialVectorPosition.kAxialVectorPositionTopRight; }
			set
			{
				if (PositionTopRight == value)
					return;

				AxialVectorPosition = CMAxialVectorPosition.kAxialVectorPositionTopRight;
				OnPropertyChanged("PositionTopRight");
			}
		}
		public bool PositionCentre
		{
			get { return AxialVectorPosition == CMAxialVectorPosition.kAxialVectorPositionCentre; }
			set
			{
				if (PositionCentre == value)
					return;

				AxialVectorPosition = CMAxialVectorPosition.kAxialVectorPositionCentre;
				OnPropertyChanged("AxialVectorPosition");
				OnPropertyChanged("PositionTopLeft");
				OnPropertyChanged("PositionTopRight");
				OnPropertyChanged("PositionBottomLeft");
				OnPropertyChanged("PositionBottomRight");
				OnPropertyChanged("PositionText");
				OnPropertyChanged("PositionCentre");
			}
		}
		public bool PositionBottomLeft
		{
			get { return AxialVectorPosition == CMAxialVectorPosition.kAxialVectorPositionBottomLeft; }
			set
			{
				if (PositionBottomLeft == value)
					return;

				AxialVectorPosition = CMAxialVectorPosition.kAxialVectorPositionBottomLeft;
				OnPropertyChanged("PositionBottomLeft");
			}
		}
		public bool PositionBottomRight
		{
			get { return AxialVectorPosition == CMAxialVectorPosition.kAxialVectorPositionBottomRight; }
			set
			{
				if (PositionBottomRight == value)
					return;

				AxialVectorPosition = CMAxialVectorPosition.kAxialVectorPositionBottomRight;
				OnPropertyChanged("PositionBottomRight");
			}
		}
		/// <summary>
		/// Gives a short label for each of the five positions. Any other enum value yields "N/A".
		/// </summary>
		public string PositionText
		{
			get
			{
				switch (AxialVectorPosition)
				{
					case CMAxialVectorPosition.kAxialVectorPositionTopLeft:
						return "Top Left";
					case CMAxialVectorPosition.kAxialVectorPositionTopRight:
						return "Top Right";
					case CMAxialVectorPosition.kAxialVectorPositionBottomRight:
						return "Bot. Right";
					case CMAxialVectorPosition.kAxialVectorPositionBottomLeft:
						return "Bot. Left";
					case CMAxialVectorPosition.kAxialVectorPositionCentre:
						return "Centre";
				}
				return "N/A";
			}
		}

		public CMColor ColorX
		{
			get { return colx; }
			set
			{
				// Static Equals handles null on either side, so assigning null when the field is
				// already null raises nothing.
				if (Equals(colx, value))
					return;

				colx = value;
				OnPropertyChanged(nameof(ColorX));
			}
		}
		public CMColor ColorY
		{
			get { return cole; }
			set
			{
				if (Equals(cole, value))
					return;

				cole = value;
				OnPropertyChanged(nameof(ColorY));
			}
		}
		public CMColor ColorZ
		{
			get { return colg; }
			set
			{
				if (Equals(colg, value))
					return;

				colg = value;
				OnPropertyChanged(nameof(ColorZ));
			}
		}
		public bool ShowCones
		{
			get { return cones; }
			set
			{
				if (cones == value)
					return;

				cones = value;
				OnPropertyChanged(nameof(ShowCones));
			}
		}
		public bool ShowLabels
		{
			get { return labels; }
			set
			{
				if (labels == value)
					return;

				labels = value;
				OnPropertyChanged(nameof(ShowLabels));
			}
		}
		public bool FitSnugly
		{
			get { return snug; }
			set
			{
				if (snug == value)
					return;

				snug = value;
				OnPropertyChanged(nameof(FitSnugly));
			}
		}
		public double InsetAmount
		{
			get { return inset; }
			set
			{
				// The comparison is exact. Any differing double raises a notice and triggers a
				// write-back. NaN never equals itself, so assigning NaN always notifies.
				if (inset == value)
					return;

				inset = value;
				OnPropertyChanged(nameof(InsetAmount));
			}
		}
		public double ShaftLengthFactor
		{
			get { return facshaft; }
			set
			{
				if (facshaft == value)
					return;

				facshaft = value;
				OnPropertyChanged(nameof(ShaftLengthFactor));
			}
		}
		public double WidthFactor
		{
			get { return facwidth; }
			set
			{
				if (facwidth == value)
					return;

				facwidth = value;
				OnPropertyChanged(nameof(WidthFactor));
			}
		}
		public string FontFamily
		{
			get { return fontfamily; }
			set
			{
                // Ordinal comparison: "verdana" and "Verdana" count as different, so changing only
                // the case raises notices.
                if (string.Equals(fontfamily, value, StringComparison.Ordinal))
					return;

				fontfamily = value;
				// LabelFontDescription is computed from FontFamily and FontSize, so both setters
				// notify it. FontStyle does not feed it and notifies only itself.
				OnPropertyChanged("LabelFontDescription");
				OnPropertyChanged(nameof(FontFamily));
			}
		}
		public double FontSize
		{
			get { return fontsize; }
			set
			{
				if (fontsize == value)
					return;

				fontsize = value;
				OnPropertyChanged("LabelFontDescription");
				OnPropertyChanged(nameof(FontSize));
			}
		}
		public CMFontStyle FontStyle
		{
            get { return fontstyle; }
			set
			{
                // Uses CMFontStyle's own equality, so an equal style object raises no notice and
                // no write-back.
                if (EqualityComparer<CMFontStyle>.Default.Equals(fontstyle, value))
					return;

                fontstyle = value;
				OnPropertyChanged(nameof(FontStyle));
			}
		}

		public string LabelFontDescription
		{
			// Invariant culture keeps the decimal point fixed in any locale: a size of 10.5 always
			// gives "Verdana - 10.5", never "Verdana - 10,5".
			get { return string.Format(CultureInfo.InvariantCulture, "{0} - {1}", FontFamily, FontSize); }
		}
		/// <summary>
		/// The command setters are private and are assigned only in the constructor, before
		/// VMAxes_PropertyChanged can be attached.
		/// </summary>
		public ICommand FontCommand
		{
			get { return fontcmd; }
			private set
			{
				if (Equals(fontcmd, value))
					return;

				fontcmd = value;
				OnPropertyChanged(nameof(FontCommand));
			}
		}
		public ICommand SetAxesColorsWhiteCommand
		{
			get { return axesWhiteCmd; }
			private set
			{
				if (Equals(axesWhiteCmd, value))
					return;

				axesWhiteCmd = value;
				OnPropertyChanged(nameof(SetAxesColorsWhiteCommand));
			}
		}
		public ICommand SetAxesColorsBlackCommand
		{
			get { return axesBlackCmd; }
			private set
			{
				if (Equals(axesBlackCmd, value))
					return;

				axesBlackCmd = value;
				OnPropertyChanged(nameof(SetAxesColorsBlackCommand));
			}
		}
		public ICommand SetAxesColorsGreyCommand
		{
			get { return axesGreyCmd; }
			private set
			{
				if (Equals(axesGreyCmd, value))
					return;

				axesGreyCmd = value;
				OnPropertyChanged(nameof(SetAxesColorsGreyCommand));
			}
		}
		public ICommand SetAxesColorsRGBCommand
		{
			get { return axesRGBCmd; }
			private set
			{
				if (Equals(axesRGBCmd, value))
					return;

				axesRGBCmd = value;
				OnPropertyChanged(nameof(SetAxesColorsRGBCommand));
			}
		}
		#endregion
	}
}
